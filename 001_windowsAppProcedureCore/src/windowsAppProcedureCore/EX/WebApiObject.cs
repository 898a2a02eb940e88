/*
 * Bridge object that the page calls as myApi. Each method turns the page's arguments, often JSON
 * text deserialized with Newtonsoft, into calls on the owning window, FileUtil, AppMenu or the App
 * maps, and list results go back as JSON text. Widget windows are created here and tracked in
 * App.windowMap by entity id. Net widget registrations fill App's lookup maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Newtonsoft.Json;
using windowsAppProcedure.util;
using windowsAppProcedureCore.entity;
using windowsAppProcedureCore.util;

namespace windowsAppProcedureCore.EX
{
    /// <summary>
    /// 以 myApi 注入页面的桥接对象，每个成员转调所属窗口或工具类。
    /// WebView2 在 .NET 上要求宿主对象对 COM 可见。
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class WebApiObject
    {
        /// <summary>
        /// The window this bridge was created for. Window calls go to it, not to App.mainWindow, so
        /// each widget controls only itself.
        /// </summary>
        private readonly MainWindow window;

        public WebApiObject(MainWindow window)
        {
            this.window = window;
        }

        // ===== 窗口

        /// <summary>页面加载完成，收起加载动画并显示页面。</summary>
        public void mainLoadNewSuccess() => window.mainLoadNewSuccess(window == App.mainWindow);

        public void QueueSystemDrag() => window.QueueSystemDrag();

        public void setTopmostValue(bool value, bool force) => window.setTopmostValue(value, force);

        public void ApplyDesktopZOrder() => window.ApplyDesktopZOrder();

        /// <summary>
        /// Only sets the flag. WidgetDesktopBehavior reads it when the window's handle is created,
        /// to decide whether to turn on edge auto-hide.
        /// </summary>
        public void stopAutoHide(bool stop) => window.stopAutoHide = stop;

        public void setBlur() => window.setBlur();

        public void setNoBlur() => window.setNoBlur();

        public void setRadius(bool isRadius) => window.setRadius(isRadius);

        public void ChangeWindowCornerRadius(double newRadius) => window.ChangeWindowCornerRadius(newRadius);

        public void setBorder(double value) => window.setBorder(value);

        public void setLock(bool isLock) => window.setLock(isLock);

        public void shakeDialog(int change, int duration) => window.shakeDialog(change, duration);

        public void UpdateProgress(double value) => window.UpdateProgress(value);

        public void reloadUrl() => window.reloadUrl();

        public void clearCacheAsync() => window.clearCacheAsync();

        /// <summary>
        /// 页面上报内容高度，小组件据此自适应窗口高度；玩家本次运行手动改过高度后不再调整。
        /// </summary>
        public void setContentHeight(double contentHeight)
        {
            // A null dialogEntity means this is not a widget window, so its height is never
            // adjusted.
            if (window.dialogEntity == null || window.AutoHeightDisabledForSession)
            {
                return;
            }
            // Adds the non-content height around the WebView. For example, content 300 plus chrome
            // 40 gives a window height of 340.
            window.Height = contentHeight + window.GetWebViewVerticalChromeHeight();
        }

        // ===== 小组件

        /// <summary>按 WidgetDialogEntity 打开小组件窗口，已打开的只激活。</summary>
        public void openWidget(string entityJson, string url)
        {
            var entity = JsonConvert.DeserializeObject<WidgetDialogEntity>(entityJson);
            // The id is the only key. A second request for an open id just activates it and
            // ignores the new url and bounds.
            if (App.windowMap.TryGetValue(entity.id, out var opened))
            {
                opened.Activate();
                return;
            }

            var widget = new MainWindow(false, false, url) { dialogEntity = entity };
            // Without content_bounds the window keeps WPF's default startup placement and size.
            if (entity.content_bounds is { } bounds)
            {
                widget.WindowStartupLocation = WindowStartupLocation.Manual;
                widget.Left = bounds.x;
                widget.Top = bounds.y;
                widget.Width = bounds.width;
                widget.Height = bounds.height;
            }
            // Recorded before Show, so the map already holds the window while it opens. The same
            // id cannot be opened twice.
            App.windowMap[entity.id] = widget;
            widget.Show();
        }

        public void closeWidget(string id)
        {
            // Unknown ids are ignored.
            if (App.windowMap.TryGetValue(id, out var widget))
            {
                widget.CloseForRemoval();
            }
        }

        // ===== 快捷键

        /// <summary>注册快捷键，id 传 -1 自动分配。</summary>
        public void registerKeyWord(string entityJson, int id)
        {
            // Passes id through unchanged. -1 asks for automatic assignment.
            var entity = JsonConvert.DeserializeObject<RegisterKeyWordEntity>(entityJson);
            // modifiers 缺省时为 null
            window.RegisterKeyWord(entity.modifiers ?? Array.Empty<int>(), entity.key, entity.actionName, id);
        }

        public void unRegisterKeyWord(int id) => window.unRegisterKeyWord(id);

        // ===== 菜单

        /// <summary>在光标处弹出菜单，点击后把该项的 noticeAction 和 noticeId 通知页面。</summary>
        public void ShowAtCursor(string menuListJson)
        {
            // Each menu item's closure captures its own MenuEntity. A click sends a "notice" whose
            // key is that item's noticeAction and whose data carries its noticeId.
            var menus = JsonConvert.DeserializeObject<List<MenuEntity>>(menuListJson);
            AppMenu.ShowAtCursor(menus.Select(menu => AppMenuItem.Of(menu.title, () =>
                window.SendMessageToJavaScript("notice", MainWindow.generalNotice(menu.noticeAction, new
                {
                    noticeId = menu.noticeId
                })))).ToArray());
        }

        // ===== 文件

        public string ReadTextFile(string filePath) => FileUtil.ReadTextFile(filePath);

        /// <summary>
        /// Serialized to JSON text, which the page parses.
        /// </summary>
        public string getFileInformation(string directoryPath, string endName) =>
            JsonConvert.SerializeObject(FileUtil.getFileInformation(directoryPath, endName));

        public string GetMarkdownFilePaths(string directoryPath, string endName) =>
            JsonConvert.SerializeObject(FileUtil.GetMarkdownFilePaths(directoryPath, endName));

        public string getVirtualMdImgDir(bool create) => FileUtil.getVirtualMdImgDir(create);

        public void CopyImageFiles(string dir1, string dir2) => FileUtil.CopyImageFiles(dir1, dir2);

        public string getDirectoriesAndFiles(string folderPath) =>
            JsonConvert.SerializeObject(FileUtil.getDirectoriesAndFiles(folderPath));

        public bool MoveToRecycleBin(string path) => FileUtil.MoveToRecycleBin(path);

        public void DeleteFileOrFolder(string path) => FileUtil.DeleteFileOrFolder(path);

        public void PasteFilesToDestination(string destinationPath) => FileUtil.PasteFilesToDestination(destinationPath);

        // ===== 网络组件

        /// <summary>登记网络组件：frameName 供 iframe 注册 myApi，iframeSrc 供 iframe 跳转放行。</summary>
        public void registerNetWidget(string entityJson, string frameName, string iframeSrc)
        {
            var entity = JsonConvert.DeserializeObject<NetWidgetEntity>(entityJson);
            // The same entity is stored under two keys. Registering the same frameName or
            // iframeSrc again replaces the earlier entry.
            App.netWidgetEntityMap[frameName] = entity;
            App.iframeIpWidgetEntityMap[iframeSrc] = entity;
            LogUtil.i("登记网络组件" + entity.widgetId + " frame=" + frameName);
        }

        /// <summary>登记网络组件资源，按请求地址（matchingRule）映射。</summary>
        public void registerNetWidgetResources(string resourceListJson)
        {
            // If several resources share a matchingRule, the last one in the list wins.
            foreach (var resource in JsonConvert.DeserializeObject<List<NetWidgetResource>>(resourceListJson))
            {
                App.netWidgetResourcesMap[resource.matchingRule] = resource;
            }
        }
    }
}
