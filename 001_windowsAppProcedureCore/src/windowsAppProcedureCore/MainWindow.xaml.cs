/*
 * Drives one WPF window that is either the main application window or a desktop widget, chosen by
 * the constructor's isMainDialog flag, and hosts a WebView2 page in both cases. The main window
 * gets shell theming, minimum size, taskbar info, a background listener thread, a once-a-minute
 * date check and a loading spinner. Widgets get WidgetDesktopBehavior, a debounce timer that
 * reports finished moves or resizes, and an Alt+F4 guard. A Win32 message hook blocks the
 * caption's right-click menu and tracks drag and resize so that a widget whose height the user
 * changes stops auto-sizing. Messages reach the page through SendMessageToJavaScript as {key,
 * dataParams} JSON, and OnClosed detaches every subscription and disposes the WebView only once.
 */
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using windowsAppProcedure.util;
using windowsAppProcedureCore.util;
using windowsAppProcedureCore.EX;
using static System.Net.WebRequestMethods;
using File = System.IO.File;
using WebView2Extension;
using WindowExtensionExtension;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace windowsAppProcedureCore
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Raw user32 message and hit-test codes that WndProc and BeginSystemDrag compare against
        /// incoming window messages, so they must keep their Win32 values.
        /// </summary>
        private const int WM_NCRBUTTONDOWN = 164;
        private const int WM_NCRBUTTONUP = 165;
        private const int WM_NCLBUTTONDOWN = 161;
        private const int WM_SYSCOMMAND = 274;
        private const int HTCAPTION = 2;
        private const int SC_MOUSEMENU = 61584;
        private const int WM_PARENTNOTIFY = 528;
        private const int WM_ENTERSIZEMOVE = 561;
        private const int WM_EXITSIZEMOVE = 562;

        /// <summary>
        /// ReleaseCapture followed by SendMessage(WM_NCLBUTTONDOWN, HTCAPTION) makes Windows treat
        /// the current mouse press as a press on the title bar, which starts its own move loop.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "FindWindowEx", SetLastError = true)]
        public static extern IntPtr FindWindowEx(IntPtr hP, IntPtr hC, string sC, string sW);

        /// <summary>
        /// Height recorded at WM_ENTERSIZEMOVE and compared at WM_EXITSIZEMOVE to tell a height
        /// change apart from a plain move.
        /// </summary>
        private double _heightBeforeMoveOrResize;

        /// <summary>
        /// Holds the exact delegate that was added to the static SystemEvents.SessionSwitch event,
        /// so OnClosed can remove that same instance; a static event would otherwise keep the
        /// closed window referenced.
        /// </summary>
        private SessionSwitchEventHandler _sessionSwitchHandler;
        /// <summary>
        /// Set in OnClosed before the WebView is disposed; the queued unlock callback checks it so
        /// it never uses a disposed control.
        /// </summary>
        private bool _webViewDisposed;

        /// <summary>
        /// Static, so every window shares it: WM_PARENTNOTIFY sets it and WM_EXITSIZEMOVE clears
        /// it, and OnWindowResizeComplete sends no resize notice while it is true.
        /// </summary>
        public static bool isDownState = false;

        /// <summary>
        /// Does not call InitializeComponent, so none of the XAML elements the other members use
        /// exist on an instance built with this constructor.
        /// </summary>
        public MainWindow()
        {
        }

        /// <summary>
        /// Reads CoreWebView2, so the WebView must finish initializing before this is called.
        /// </summary>
        public async void clearCacheAsync()
        {
            webview.CoreWebView2.Profile.ClearBrowsingDataAsync();
        }





        /// <summary>
        /// The address given to initDefaultConfig in the constructor and reused by reloadUrl.
        /// </summary>
        public string url { get; set; }
        public bool widgetEnabelTopmost { get; set; }

        /// <summary>本次运行被玩家用鼠标改过高度的小组件 ID 集合（不持久化，重启恢复自适应）。</summary>
        private static readonly System.Collections.Generic.HashSet<string> AutoHeightDisabledDialogIds
            = new System.Collections.Generic.HashSet<string>();

        /// <summary>当前小组件被玩家手动调整过大小后，本次运行内不再自动算 webView 配置区高度。</summary>
        public bool AutoHeightDisabledForSession =>
            dialogEntity?.id != null && AutoHeightDisabledDialogIds.Contains(dialogEntity.id);

        /// <summary>
        /// 计算窗口非 WebView 区（外边距 + WebView2 边框等竖向装饰）总高度，
        /// 供桌面小组件配置型自适应高度时使用。
        /// 优先用"窗口实际高度 - WebView 可视高度"，与 Grid.Margin 各种取值解耦；
        /// 取不到时回退 Top+Bottom。
        /// </summary>
        public double GetWebViewVerticalChromeHeight()
        {
            // Uses the measured difference once layout has run, because ActualHeight is 0 before
            // that; for example a 300-high window with a 270-high WebView gives 30.
            if (webview != null && webview.ActualHeight > 0 && ActualHeight > 0)
            {
                return Math.Max(0, ActualHeight - webview.ActualHeight);
            }
            // Fallback before layout: with the 2-pixel margin set by setLock(false) this returns 2
            // + 2 = 4.
            var m = webview_grid.Margin;
            return Math.Max(0, m.Top + m.Bottom);
        }

        public bool isObsModel { get; set; }
        public bool set_bottom_ed { get; set; }

        /// <summary>
        /// 小组件的配置实体（id、样式配置等）。
        /// 未设置时为 null。
        /// </summary>
        public windowsAppProcedureCore.entity.WidgetDialogEntity dialogEntity { get; set; }

        /// <summary>
        /// 暂停小组件的自动隐藏，仅对非主窗口生效。
        /// </summary>
        public bool stopAutoHide {
            get => _stopAutoHide;
            set
            {
                // Repeated assignments of the same value return early, and only widgets forward
                // the change to WidgetDesktopBehavior; the main window just stores it.
                if (_stopAutoHide == value) return;
                _stopAutoHide = value;
                if (!isMain)
                {
                    WidgetDesktopBehavior.SetAutoHideSuspended(this, value);
                }
            }
        }
        private bool _stopAutoHide;

        public void reloadUrl()
        {
            // Passes SetWebViewRes as the result callback, so a failed reload shows the same error
            // panel as a failed first load.
            webview.reloadUrl(url, SetWebViewRes);
        }


        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
            LogUtil.d("鼠标焦点变化");
        }


        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only raises the shared App flag; the debounced widget handlers
            // MainWindow_SizeChanged and MainWindow_LocationChanged are attached separately in the
            // constructor.
            App.windowsSizeOrLocationChange = true;
            LogUtil.d("尺寸变化" + Width.ToString() + "," + Height.ToString());
        }

        /// <summary>
        /// 请求以系统拖动方式移动窗口。
        /// 真正的进入放到调度器任务里，
        /// 避免在 WebView 消息处理链路里同步驱动 Win32 拖动循环。
        /// </summary>
        public void QueueSystemDrag()
        {
            // Queued at Input priority so the current call, such as a page message handler,
            // returns before the modal Win32 move loop begins.
            Dispatcher.BeginInvoke(new Action(BeginSystemDrag), DispatcherPriority.Input);
        }

        private void BeginSystemDrag()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero until the HWND exists, and sending the drag message then would do
            // nothing useful, so the drag is skipped.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            ReleaseCapture();
            SendMessage(hwnd, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        }

        /// <summary>
        /// The hook is added here because the HwndSource exists only after the native window has
        /// been created.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // 添加消息钩子
            var source = PresentationSource.FromVisual(this) as HwndSource;
            source?.AddHook(WndProc);
        }



        /// <summary>
        /// 监听拖动事件
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Always returns IntPtr.Zero; setting handled to true is what stops the default window
            // procedure from seeing a message.
            switch (msg)
            {
                case WM_NCRBUTTONDOWN:
                case WM_NCRBUTTONUP:
                    // The low word of wParam carries the hit-test code, so a right-button press or
                    // release with code 2 (HTCAPTION) on the caption is swallowed and no system
                    // menu appears.
                    if ((wParam.ToInt64() & 0xffff) == HTCAPTION)
                    {
                        handled = true;
                    }

                    break;

                case WM_SYSCOMMAND:
                    // The low four bits of a WM_SYSCOMMAND wParam are used by the system, so they
                    // are masked off before comparing with SC_MOUSEMENU.
                    if ((wParam.ToInt32() & 0xFFF0) == SC_MOUSEMENU)
                    {
                        handled = true;
                    }

                    break;


                case WM_ENTERSIZEMOVE:
                    _heightBeforeMoveOrResize = Height;
                    break;
                case WM_PARENTNOTIFY:
                    // Any WM_PARENTNOTIFY counts as the start of a drag here; the flag stays set
                    // until the next WM_EXITSIZEMOVE.
                    isDownState = true;
                    LogUtil.d("开始拖动");
                    break;
                case WM_EXITSIZEMOVE:
                    LogUtil.d("结束拖动");
                    isDownState = false;
                    // A tolerance of 0.5 keeps rounding noise from a plain move from counting: 400
                    // to 400.3 is ignored, while 400 to 420 adds the widget id to
                    // AutoHeightDisabledDialogIds.
                    if (dialogEntity?.id is { } heightDialogId && Math.Abs(Height - _heightBeforeMoveOrResize) > 0.5)
                    {
                        AutoHeightDisabledDialogIds.Add(heightDialogId);
                        LogUtil.i("小组件[" + heightDialogId + "] 已手动调整高度，本次运行不再自动调整高度");
                    }

                    break;
            }

            return IntPtr.Zero;
        }

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            LogUtil.i("鼠标按下");

        }


        private void Window_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LogUtil.i("鼠标抬起");

        }






        private void Window_LocationChanged(object sender, EventArgs e)
        {

            App.windowsSizeOrLocationChange = true;
        }

        public void ChangeWindowCornerRadius(double newRadius)
        {
            // 获取 WindowChrome 对象
            var windowChrome = System.Windows.Shell.WindowChrome.GetWindowChrome(this);

            // 如果 WindowChrome 不为空，则可以设置圆角
            if (windowChrome != null)
            {
                windowChrome.CornerRadius = new CornerRadius(newRadius);
            }
        }

        public void setBorder(double value)
        {
            // Writes the same Margin that setLock sets, and that GetWebViewVerticalChromeHeight
            // reads when layout has not run yet.
            webview_grid.Margin = new Thickness(value);
        }



        // DWMWINDOWATTRIBUTE 枚举
        public enum DWMWINDOWATTRIBUTE
        {
            DWMWA_WINDOW_CORNER_PREFERENCE = 33
        }



        // DWM_WINDOW_CORNER_PREFERENCE 枚举
        public enum DWM_WINDOW_CORNER_PREFERENCE
        {
            DWMWCP_DEFAULT = 0,
            DWMWCP_DONOTROUND = 1,
            DWMWCP_ROUND = 2,
            DWMWCP_ROUNDSMALL = 3
        }
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern int DwmSetWindowAttribute(IntPtr hwnd,
        DWMWINDOWATTRIBUTE attribute,
        ref DWM_WINDOW_CORNER_PREFERENCE pvAttribute,
        uint cbAttribute);

        /// <summary>
        /// Asks DWM for rounded or square corners; the HRESULT is only logged, and a non-zero value
        /// means the preference was not applied.
        /// </summary>
        public void setRadius(bool isRadius)
        {

            // EnsureHandle creates the HWND if it does not exist yet, so this also works before
            // the window is shown.
            var windowHandle = new WindowInteropHelper(Window.GetWindow(this)).EnsureHandle();

            var cornerPreference = DWMWINDOWATTRIBUTE.DWMWA_WINDOW_CORNER_PREFERENCE;
            var preference = isRadius ? DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_ROUND : DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_DONOTROUND;

            // sizeof(uint) is passed as the size because the enum's underlying type is a 4-byte
            // int.
            int returnCode = DwmSetWindowAttribute(windowHandle,
                cornerPreference,
                ref preference,
                sizeof(uint));

            LogUtil.i("设置效果返回值" + returnCode.ToString());
        }

        /// <summary>
        /// Today's date as last seen by Timer_Tick, which sends date_change when the current date
        /// no longer matches it.
        /// </summary>
        private DateTime _lastCheckedDate;

        /// <summary>
        /// Debounce timer for widget windows; it is created only in the widget branch of the
        /// constructor and stays null on the main window.
        /// </summary>
        private DispatcherTimer _resizeTimer;
        private DateTime _lastSizeChangeTime;
        private DateTime _lastLocationChangeTime;

        private void InitializeResizeTimer()
        {
            _resizeTimer = new DispatcherTimer();
            // Checks once per second whether moving and resizing have settled.
            _resizeTimer.Interval = TimeSpan.FromSeconds(1);
            _resizeTimer.Tick += ResizeTimer_Tick;
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _lastSizeChangeTime = DateTime.Now;
            // Each size or location event refreshes its timestamp, and the timer is started only
            // when it is not already running.
            if (!_resizeTimer.IsEnabled)
            {
                _resizeTimer.Start();
            }
        }

        private async void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            _lastLocationChangeTime = DateTime.Now;
            if (!_resizeTimer.IsEnabled)
            {
                _resizeTimer.Start();
            }
        }

        private async void ResizeTimer_Tick(object sender, EventArgs e)
        {
            LogUtil.d("检查");
            // Both timestamps must be more than 500 ms old: after a change at 0.8 s the tick at
            // 1.0 s sees 0.2 s and keeps waiting, and the tick at 2.0 s stops the timer and
            // reports.
            if (DateTime.Now - _lastSizeChangeTime > TimeSpan.FromMilliseconds(500) &&
                DateTime.Now - _lastLocationChangeTime > TimeSpan.FromMilliseconds(500))
            {
                _resizeTimer.Stop();

                LogUtil.d($"Window Size: {Width} x {Height}");
                LogUtil.d($"Window Position: {Left}, {Top}");

                OnWindowResizeComplete();
            }
        }


        private async void OnWindowResizeComplete()
        {

            // Milliseconds since App.appStartTime; anything under 10 s is treated as initial
            // window placement and not reported.
            var offsetTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - App.appStartTime;
            LogUtil.i("启动时间差" + offsetTime.ToString());

            LogUtil.d("Window resize or move completed.");

            //避免初始化就保存原始状态尺寸
            if (offsetTime > 10 * 1000)
            {
                // Widgets with edge auto-hide move themselves, so their bounds are not reported
                // for saving.
                if (dialogEntity != null && dialogEntity.widgetStyleConfig != null
                    && dialogEntity.widgetStyleConfig.autoHideDialog)
                {
                    LogUtil.d("贴边隐藏不进行保存");
                    return;
                }


                if (!isDownState)
                {
                    // The notice goes to the main window's page through App.mainWindow, not to
                    // this widget's own page.
                    App.mainWindow.SendMessageToJavaScript("notice", generalNotice(
                        "notice_dialog_resize", new { }));
                }



            }
        }


        /// <summary>
        /// Field initializer, so it runs before the constructor body; the widget's Loaded log
        /// subtracts it to show the time from creation to first display.
        /// </summary>
        private readonly long _createdAtMs = LogUtil.ElapsedMs;

        public MainWindow(bool isMainDialog = false,bool hideDialog=false,string url="")
        {
            LogUtil.Mark((isMainDialog ? "主窗口" : "小组件") + " ctor 开始");
            this.url = url;
            this.isMain = isMainDialog;
            // Must run before any named element is used, which starts with the two alert text
            // blocks below.
            InitializeComponent();
            if (isMainDialog)
            {
                ApplySystemShellTheme();
                SubscribeSystemThemeChanges();
            }
            LogUtil.Mark("InitializeComponent 完成");
            webviewErrorAlertMsg2.Text = LocalizationUtility.GetString("ProgramStarting");
            webviewErrorAlertMsg3.Text = LocalizationUtility.GetString("RunAsAdministrator");
            // RemoveSystemMenu runs on Loaded for both kinds of window; only the main window fades
            // in.
            Loaded += (sender, e) =>
            {
                if (isMainDialog)
                {
                    LogUtil.Mark("主窗口已显示（Loaded）");
                }
                else
                {
                    LogUtil.i($"小组件[{dialogEntity?.id ?? "未命名"}] 显示（Loaded）创建到显示={LogUtil.ElapsedMs - _createdAtMs}ms 累计={LogUtil.ElapsedMs}ms");
                }

                if (isMainDialog)
                {
                    GlobalUtil.StartFadeIn(this);
                }
                WindowExtension.RemoveSystemMenu(this);
            };
            if (isMainDialog)
            {
                if (App.isDebug)
                {
                    System.Windows.MessageBox.Show("调试模式");
                }
                MinHeight = 600;
                MinWidth = 800;


                var taskBarInfo = new System.Windows.Shell.TaskbarItemInfo();
                this.TaskbarItemInfo = taskBarInfo;
                // The result is stored in a static on GlobalUtil, so it is computed once, by the
                // main window.
                GlobalUtil.supportRadiusAcrylic = GlobalUtil.checkSupportRadiusAcrylic();
                LogUtil.Mark("亚克力支持检测完成");

                if (App.CHANGE_2024_12_25)
                {
                    // A background thread does not keep the process alive when the application
                    // shuts down.
                    var thread = new Thread(GlobalUtil.StartListening)
                    {
                        IsBackground = true
                    };
                    thread.Start();
                }
                LogUtil.Mark("命名管道监听线程已启动");

                // When already elevated, the hint about running as administrator is hidden.
                if (IsAdministrator())
                {
                    webviewErrorAlertMsg3.Visibility = System.Windows.Visibility.Hidden;
                }



                _lastCheckedDate = DateTime.Today;

                // 设置定时器，定期检查日期变化（例如每分钟检查一次）
                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMinutes(1);
                timer.Tick += Timer_Tick;
                timer.Start();


                // Besides starting the spinner, this creates _globalHotKey on Loaded, so
                // RegisterKeyWord and unRegisterKeyWord do nothing on widgets, where it stays
                // null.
                startLoadingAnimation();


                LogUtil.Mark("主窗口 ctor 主流程完成");
            }
            else
            {
                MinWidth = 255;
                MinHeight = 80;
                // Minimum size for a widget, then its desktop-specific window behavior is set up.
                WidgetDesktopBehavior.Initialize(this);


            }



            // The page bridge object is built with this window and handed to initDefaultConfig.
            var ob = new WebApiObject(this);
            LogUtil.Mark("WebApiObject 创建完成");
            // With AsyncEnable the WebView starts only after Loaded and is awaited there;
            // otherwise initialization starts from the constructor and is not awaited.
            if (App.AsyncEnable)
            {
                Loaded += async (s, e) =>
                {
                    await webview.initDefaultConfig(isMainDialog, url, ob, SetWebViewRes);
                };
            }
            else
            {
                webview.initDefaultConfig(isMainDialog, url, ob, SetWebViewRes);
            }

            if (isMainDialog)
            {
                // Pack URI pointing at the logo compiled into the application's resources.
                var iconUri = new Uri("pack://application:,,,/img/logo.ico");
                Icon = BitmapFrame.Create(iconUri);
                Title = "zaltalor windows 版";
                LogUtil.Mark("图标与标题设置完成");
            }
            else
            {
                // Widget-only wiring: a debounced move and resize report, the Alt+F4 guard, and an
                // alert overlay that is fully transparent.
                InitializeResizeTimer();
                SizeChanged += MainWindow_SizeChanged;
                LocationChanged += MainWindow_LocationChanged;
                Closing += MainWindow_Closing;
                webView_alertMsgGridPanelBorder.Opacity = 0;
                webView_alertMsgStackPanel.Opacity = 0;
                // setEnableFalseMax needs the native window, so it waits for SourceInitialized.
                SourceInitialized += (sender, e) =>
                {
                    WindowExtension.setEnableFalseMax(this);
                };
            }

            if (hideDialog)
            {
                Visibility = Visibility.Hidden;
            }

            _sessionSwitchHandler = OnSessionSwitch;
            // Subscribed for both kinds of window; OnClosed removes it.
            SystemEvents.SessionSwitch += _sessionSwitchHandler;
            LogUtil.Mark((isMainDialog ? "主窗口" : "小组件") + " ctor 结束");
        }


        public void RegisterKeyWord(int[] modifiers, int key, String actionName,int id=-1)
        {
            LogUtil.i("注册快捷键:"+ string.Join(",", modifiers) + "key:"+ key + "actionName:"+ actionName);
            // Does nothing while _globalHotKey is null, which is before Loaded on the main window
            // and always on widgets.
            _globalHotKey?.AutoRegister(id, modifiers, key, actionName);
        }

        public void unRegisterKeyWord(int id)
        {
            LogUtil.i("移除快捷键:" + id);
            _globalHotKey?.Unregister(id);
        }


        private bool isAnimating = false;

        /// <summary>
        /// Moves Left to Left + change and back three times, so each cycle lasts 2 × duration; the
        /// defaults give 6 × 50 = 300 ms. FillBehavior.Stop returns Left to its value before the
        /// shake.
        /// </summary>
        public void shakeDialog(int change = 5, int duration = 50)
        {
            // Calls during a running shake are ignored, so a second shake cannot start from a
            // displaced Left.
            if (isAnimating) { return; }
            isAnimating = true;
            // 设置左右摆动的动画
            var shakeAnimation = new DoubleAnimation
            {
                From = Left,
                To = Left + change,
                Duration = TimeSpan.FromMilliseconds(duration),
                AutoReverse = true,
                RepeatBehavior = new RepeatBehavior(3),
                FillBehavior = FillBehavior.Stop
            };

            // 将动画应用于窗口的位置
            shakeAnimation.Completed += (s, e) =>
            {
                LogUtil.i("动画结束");
                isAnimating = false;
            };
            BeginAnimation(LeftProperty, shakeAnimation);
        }


        private GlobalHotKey _globalHotKey;

        public bool topmostValue = false;

        public void setTopmostValue(bool value, bool force)
        {
            // Skipped when the value equals topmostValue unless force is true.
            if (topmostValue == value && !force)
            {
                return;
            }
            LogUtil.i("设置置顶" + value.ToString());
            WidgetDesktopBehavior.SetTopmost(this, value);
        }


        /// <summary>
        /// 重新计算当前窗口的桌面挂载层级。
        /// </summary>
        public void ApplyDesktopZOrder()
        {
            WidgetDesktopBehavior.ApplyZOrder(this);
        }


        public void setLock(bool locak)
        {
            // Locked widgets lose their 2-pixel margin, which also changes the chrome height used
            // for automatic height.
            webview_grid.Margin = locak ? new Thickness(0) : new Thickness(2);
        }

        public void setNoBlur()
        {
            // Each call builds a new effect and puts it in DataContext, replacing whatever was
            // bound before.
            var effect = new BlurredLoginUIWindow.Class.WindowBlureffect(this, BlurredLoginUIWindow.Class.AccentState.ACCENT_DISABLED) { BlurOpacity = 100 };
            this.DataContext = effect;
        }

        public void setBlur()
        {
            var effect = new BlurredLoginUIWindow.Class.WindowBlureffect(this, BlurredLoginUIWindow.Class.AccentState.ACCENT_ENABLE_BLURBEHIND) { BlurOpacity = 100 };
            this.DataContext = effect;
        }

        private bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // True only when the current Windows token is in the built-in Administrators role.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        public void UpdateProgress(double value)
        {
            // 更新任务栏进度条
            TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
            TaskbarItemInfo.ProgressValue = value;
        }

        public async void mainLoadNewSuccess(bool isMain)
        {
            webView_alertMsgStackPanel.Visibility = Visibility.Hidden;
            webView_alertMsgGridPanel.Visibility = Visibility.Hidden;
            webviewErrorAlertMsg3.Visibility = Visibility.Hidden;
            webview.Visibility = Visibility.Visible;
            // && binds tighter than ||, so the delay applies when the app was auto-started rather
            // than started from the project, or when it runs as MSIX within a minute of boot; the
            // page then gets general_desktop_bg_img ten seconds later.
            if (!App.isProjectStart && App.isAutoStart
                    || (App.IsMsix ?? false) && GlobalUtil.IsWithinOneMinuteAfterBoot())
            {
                await Task.Delay(10000);
                SendMessageToJavaScript("notice", generalNotice(
               "general_desktop_bg_img", new
               {
                   value = App.isAutoStart
               }));
            }

        }

        private void SetWebViewRes(bool success, string msg)
        {
            LogUtil.Mark($"WebView2 初始化回调 success={success}（{(isMain ? "主窗口" : dialogEntity?.id ?? "小组件")}）");
            // On success only widgets switch to the loaded view here; the main window's success
            // path does not run mainLoadNewSuccess from this callback.
            if (success)
            {
                if (!isMain)
                {
                    mainLoadNewSuccess(false);
                }
            }
            else
            {
                // On failure the WebView is hidden and the error panel shows the contact text, the
                // failure message and the failure icon instead of the spinner.
                webview.Visibility = Visibility.Hidden;
                webView_alertMsgStackPanel.Visibility = Visibility.Visible;
                webviewErrorAlertMsg.Text = LocalizationUtility.GetString("ServiceEmail");
                webviewErrorAlertMsg2.Text = msg;
                loading_iv.Visibility = Visibility.Collapsed;
                load_fail_err_iv.Visibility = Visibility.Visible;
                webView_alertMsgGridPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 监听系统主题变化，实时刷新外壳颜色。
        /// </summary>
        private bool _systemThemeSubscribed;

        private void SubscribeSystemThemeChanges()
        {
            // Guards against adding the handler twice; OnClosed clears the flag after removing it.
            if (_systemThemeSubscribed) return;
            _systemThemeSubscribed = true;
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }

        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // 外壳颜色：Color/General/VisualStyle 变化时刷新。
            if (e.Category != UserPreferenceCategory.General &&
                e.Category != UserPreferenceCategory.Color &&
                e.Category != UserPreferenceCategory.VisualStyle)
            {
                return;
            }

            // Queued on this window's dispatcher because resources and brushes must be changed on
            // the UI thread.
            Dispatcher.BeginInvoke(new Action(ApplySystemShellTheme));
        }

        private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // 解锁后通知页面刷新。
            if (e.Reason != SessionSwitchReason.SessionUnlock)
            {
                return;
            }

            // Background priority lets pending UI work finish first, and the callback re-checks
            // disposal because the window may have closed since the unlock.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_webViewDisposed || webview?.CoreWebView2 == null)
                {
                    return;
                }

                SendMessageToJavaScript("notice", generalNotice("notice_unlock", new { }));
            }), DispatcherPriority.Background);
        }

        private void ApplySystemShellTheme()
        {
            var isDarkMode = SystemThemeHelper.IsDarkMode();

            // Replaces each shell brush in the window's resource dictionary with a frozen brush
            // for the current light or dark mode.
            Resources["AppShellSurfaceBrush"] = CreateBrush(isDarkMode ? "#FF17181C" : "#FFFFFFFF");
            Resources["AppShellTitleBarBrush"] = CreateBrush(isDarkMode ? "#FF202126" : "#FFF5F5F5");
            Resources["AppShellBorderBrush"] = CreateBrush(isDarkMode ? "#FF3A3D46" : "#FFFFFFFF");
            Resources["AppShellForegroundBrush"] = CreateBrush(isDarkMode ? "#FFF1F2F4" : "#FF000000");
            Resources["AppShellSecondaryForegroundBrush"] = CreateBrush(isDarkMode ? "#FFB3B7BF" : "#FF2F4F4F");
            Resources["AppShellCloseIconBrush"] = CreateBrush(isDarkMode ? "#FFFF7373" : "#FF442020");
            // These two geometries are given the new brushes directly, so they change along with
            // the resources.
            loadingSpinnerGeometry.Brush = (SolidColorBrush)Resources["AppShellSecondaryForegroundBrush"];
            closeIconGeometry.Brush = (SolidColorBrush)Resources["AppShellCloseIconBrush"];
        }

        private static SolidColorBrush CreateBrush(string color)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            // Freezing makes the brush immutable, which lets WPF share it without tracking
            // changes.
            brush.Freeze();
            return brush;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Removes the widget from App.windowMap by its id; the main window and widgets without
            // an id are not in the map under an id.
            if (!isMain)
            {
                if (!string.IsNullOrWhiteSpace(dialogEntity?.id))
                {
                    App.windowMap.Remove(dialogEntity.id);
                }
            }

            if (_systemThemeSubscribed)
            {
                SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
                _systemThemeSubscribed = false;
            }
            if (_sessionSwitchHandler != null)
            {
                SystemEvents.SessionSwitch -= _sessionSwitchHandler;
                _sessionSwitchHandler = null;
            }

            // Both checks are needed because only widgets create _resizeTimer, and detaching
            // events that were never attached does nothing.
            _resizeTimer?.Stop();
            if (_resizeTimer != null)
            {
                _resizeTimer.Tick -= ResizeTimer_Tick;
            }
            SizeChanged -= MainWindow_SizeChanged;
            LocationChanged -= MainWindow_LocationChanged;
            Closing -= MainWindow_Closing;
            _globalHotKey?.Dispose();
            _globalHotKey = null;

            // The flag makes disposal run once, and it is set before Dispose so the queued unlock
            // callback skips a WebView that is being disposed; any exception is logged rather than
            // raised.
            if (!_webViewDisposed)
            {
                _webViewDisposed = true;
                try
                {
                    webview?.Dispose();
                }
                catch (Exception ex)
                {
                    LogUtil.e("", ex);
                }
            }

            base.OnClosed(e);
            // WebView2 关闭、进程退出等操作通过窗口消息/异步清理完成，
            // 这里延后记录，保证健康日志反映实际关闭后的状态。
            var closedId = dialogEntity?.id;
            // Logged at Background priority so work queued by the close runs first and the health
            // log shows the state after it.
            Dispatcher.BeginInvoke(new Action(() =>
                LogUtil.Health((string.IsNullOrWhiteSpace(closedId) ? "窗口" : "小组件[" + closedId + "]") + "已关闭并释放 WebView2")),
                DispatcherPriority.Background);
        }


        private void startLoadingAnimation()
        {
            this.Loaded += (sender, e) =>
            {



                // The global hot-key helper is created on Loaded, after the window has a handle.
                _globalHotKey = new GlobalHotKey(this);


                // 创建 RotateTransform 对象
                var rotateTransform = new RotateTransform();

                // 将 RotateTransform 设置为图像 loading_iv 的 RenderTransform
                loading_iv.RenderTransformOrigin = new Point(0.5, 0.5);
                loading_iv.RenderTransform = rotateTransform;

                // 创建旋转动画，使用缓动函数
                var rotateAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = TimeSpan.FromSeconds(1),
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new PowerEase { EasingMode = EasingMode.EaseInOut }
                };

                // 将旋转动画应用至 RotateTransform
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);

            };
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // 检查日期是否发生变化
            if (_lastCheckedDate.Date != DateTime.Today.Date)
            {
                _lastCheckedDate = DateTime.Today;
                SendMessageToJavaScript("notice", generalNotice("date_change", new { }));
            }
        }
        /// <summary>
        /// Set only by CloseForRemoval, so closes started by code can get past the Alt+F4 guard.
        /// </summary>
        private bool _allowProgrammaticClose = false;

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // 阻止通过 Alt+F4 关闭
            if (!_allowProgrammaticClose && Keyboard.IsKeyDown(Key.F4) && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
            {
                e.Cancel = true;
            }
        }

        public void CloseForRemoval()
        {
            _allowProgrammaticClose = true;
            Close();
        }


        private bool isMain;

        private void exitAppClick(object sender, RoutedEventArgs e)
        {
            // 关闭应用程序
            Application.Current.Shutdown();
        }


        private void ReloadWebView2Cache(object sender, RoutedEventArgs e)
        {
            load_fail_err_iv.Visibility = Visibility.Collapsed;
            // Copies the window's own visibility to the spinner, so the spinner shows when the
            // window is visible.
            loading_iv.Visibility = this.Visibility;//加载图标出来
            webviewErrorAlertMsg2.Text = LocalizationUtility.GetString("Refreshing");

            // 检查 WebView2 是否已经初始化
            if (webview.CoreWebView2 != null)
            {
                // 执行刷新操作
                webview.CoreWebView2.Reload();
            }
        }

        private async void adminRun(object sender, RoutedEventArgs e)
        {
            GlobalUtil.RestartAsAdministrator(true);

        }

        public static object generalNotice(String action, object data)
        {
            // Builds {key, dataParams}, serializes it with Newtonsoft and parses it back into a
            // JSON object; generalNotice("date_change", new { }) gives
            // {"key":"date_change","dataParams":{}}.
            var bean = new
            {
                key = action,
                dataParams = data
            };

            var converter = new JsonConverter<object>();
            var jsonString = converter.ConvertToJsonString(bean);

            return JsonConvert.DeserializeObject(jsonString);

        }

        // 泛型 JSON 转换器类
        public class JsonConverter<T>
        {
            // 将对象转换为 JSON 字符串
            public string ConvertToJsonString(T obj)
            {
                return JsonConvert.SerializeObject(obj);
            }
        }

        public async void SendMessageToJavaScript<T>(string key, T dataParams)
        {
            // Returns without sending if the WebView has not initialized yet.
            if (webview.CoreWebView2 != null)
            {
                // generalNotice output is usually passed as dataParams, so the page receives
                // nesting such as
                // {"key":"notice","dataParams":{"key":"date_change","dataParams":{}}}.
                var bean = new
                {
                    key = key,
                    dataParams = dataParams
                };
                var converter = new JsonConverter<object>();
                var jsonString = converter.ConvertToJsonString(bean);

                LogUtil.i("发送消息$" + jsonString);
                // The JSON text is serialized a second time into a quoted JavaScript string
                // literal, so topAppNotice receives a string that it must parse itself, not an
                // object.
                await webview.CoreWebView2.ExecuteScriptAsync("topAppNotice(" + JsonConvert.SerializeObject(jsonString) + ")");
            }




        }
    }
}
