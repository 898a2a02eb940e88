/*
 * Turns a tree of AppMenuItem data into a WPF ContextMenu and opens it in one of three ways: at
 * the mouse cursor, below a control, or at a point given in physical screen pixels. Build and
 * CreateItem do the conversion recursively. Separators become Separator objects, and every other
 * entry becomes a MenuItem that carries its glyph, shortcut and danger flag as attached
 * properties. Each show method shifts the menu back by ShadowMargin so the visible card, not its
 * transparent margin, lands on the target point, then passes it to Open.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using MediaColor = System.Windows.Media.Color;
using MenuItem = System.Windows.Controls.MenuItem;
using Separator = System.Windows.Controls.Separator;

namespace windowsAppProcedureCore.util
{ 
    // =====================
    // 程序化菜单构建 + 弹出（对应 Android 的弹出菜单）
    // 菜单样式统一定义在 style.xaml，这里只负责把数据转成实例并显示
    // =====================
    public static class AppMenu
    {
        // 菜单 XAML 画了这么大的透明外边距来容纳模糊阴影；弹出时向反方向偏移，
        // 让可见卡片本身紧贴光标 / 落在目标控件正下方
        public const double ShadowMargin = 12;

        #region 附加属性（图标 / 快捷键）

        // 慎用非ascii字符，容易乱码

        // WPF 的 MenuItem 没有图标/快捷键位，用附加属性挂在 MenuItem 上

        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(AppMenu));

        public static string GetGlyph(DependencyObject element) => (string)element.GetValue(GlyphProperty);
        public static void SetGlyph(DependencyObject element, string value) => element.SetValue(GlyphProperty, value);

        public static readonly DependencyProperty ShortcutProperty =
            DependencyProperty.RegisterAttached("Shortcut", typeof(string), typeof(AppMenu));

        public static string GetShortcut(DependencyObject element) => (string)element.GetValue(ShortcutProperty);
        public static void SetShortcut(DependencyObject element, string value) => element.SetValue(ShortcutProperty, value);

        public static readonly DependencyProperty IsDangerProperty =
            DependencyProperty.RegisterAttached("IsDanger", typeof(bool), typeof(AppMenu), new PropertyMetadata(false));

        public static bool GetIsDanger(DependencyObject element) => (bool)element.GetValue(IsDangerProperty);
        public static void SetIsDanger(DependencyObject element, bool value) => element.SetValue(IsDangerProperty, value);

        #endregion

        // ---- 构建 ----

        public static ContextMenu Build(IEnumerable<AppMenuItem> items)
        {
            // Items are enumerated once and added in order. The menu comes back closed, so a
            // caller using Build alone must open it, for example through Open.
            var menu = new ContextMenu();
            foreach (var item in items)
                menu.Items.Add(CreateItem(item));
            return menu;
        }

        // 弹路径：菜单跟随鼠标光标出现（右键菜单用这个）
        public static ContextMenu ShowAtCursor(params AppMenuItem[] items)
        {
            var menu = Build(items);
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            // 把不可见的外边距扣掉，让卡片本身贴着光标
            menu.HorizontalOffset = -ShadowMargin;
            menu.VerticalOffset = -ShadowMargin;
            Open(menu, forceForeground: true);
            return menu;
        }

        // 弹路径：紧贴某个控件正下方（对应 Android 的 PopupMenu.showAsDropDown）
        public static ContextMenu ShowAt(UIElement placementTarget, params AppMenuItem[] items)
        {
            var menu = Build(items);
            menu.PlacementTarget = placementTarget;
            // Bottom puts the menu's top-left corner under the target's bottom-left corner. The
            // negative offsets then pull it up and left by the margin so the visible card meets
            // the control's edge.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.HorizontalOffset = -ShadowMargin;
            menu.VerticalOffset = -ShadowMargin;
            Open(menu);
            return menu;
        }

        // 按“系统/屏幕物理像素”坐标弹出菜单。
        // 借助参考元素所在窗口的 TransformFromDevice 把物理坐标换算成 DIP。
        public static ContextMenu ShowAtPhysicalPoint(Visual? reference, double x, double y, IEnumerable<AppMenuItem> items)
        {
            var menu = Build(items);
            var point = ToDip(reference, x, y);
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
            // With AbsolutePoint the offsets are the screen position itself, so the converted DIP
            // point minus the margin is the whole placement: DIP (200, 100) gives offsets (188,
            // 88).
            menu.HorizontalOffset = point.X - ShadowMargin;
            menu.VerticalOffset = point.Y - ShadowMargin;
            Open(menu);
            return menu;
        }

        private static Point ToDip(Visual? reference, double x, double y)
        {
            // With no reference, or one not attached to a window, there is no transform and the
            // physical coordinates are used unchanged as DIPs. At 150% scaling TransformFromDevice
            // divides by 1.5, so physical (300, 150) becomes (200, 100).
            var source = reference == null ? null : PresentationSource.FromVisual(reference);
            var transform = source?.CompositionTarget?.TransformFromDevice;
            return transform == null ? new Point(x, y) : transform.Value.Transform(new Point(x, y));
        }

        // 需要时把菜单所在的窗口设为前台窗口
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public static void Open(ContextMenu menu, bool forceForeground = false)
        {
            // The window handle is looked up only after IsOpen is set. If the menu has no
            // HwndSource, or its handle is zero, the foreground request is skipped silently.
            menu.IsOpen = true;
            if (!forceForeground)
                return;

            if (PresentationSource.FromVisual(menu) is HwndSource source && source.Handle != IntPtr.Zero)
                SetForegroundWindow(source.Handle);
        }

        // ---- 项的创建 ----

        private static object CreateItem(AppMenuItem item)
        {
            if (item.IsSeparator)
                return new Separator();  //分割线

            var menuItem = new MenuItem
            {
                Header = item.Header,
                IsEnabled = item.IsEnabled
            };
            SetGlyph(menuItem, item.Glyph);
            SetShortcut(menuItem, item.Shortcut);
            SetIsDanger(menuItem, item.IsDanger);

            // Click is copied into a local, so the handler runs the action held at build time. An
            // item without an action still renders but does nothing when clicked.
            var click = item.Click;
            if (click != null)
                menuItem.Click += (_, _) => click();  //点击菜单项的事件

            // Recursion follows the data tree, so nested Children become nested submenus to any
            // depth, and an empty Children list leaves a plain item.
            foreach (var child in item.Children)
                menuItem.Items.Add(CreateItem(child));  //子菜单

            return menuItem;
        }
    }
}
