/*
 * Starts the program and keeps state shared by every window. On startup it records the start time
 * and the autostart flag. It then tries to pass the command line over the named pipe to an
 * instance that is already listening, and exits if that works. Otherwise it detects MSIX
 * packaging, prewarms WebView2, and shows the main window on assets/index.html. The static maps
 * are filled by the page bridge and keyed by widget id, request address, iframe name and iframe
 * address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using WebView2Extension;
using windowsAppProcedure.util;
using windowsAppProcedureCore.entity;
using windowsAppProcedureCore.util;

namespace windowsAppProcedureCore
{
    /// <summary>
    /// 程序入口与全局状态。
    /// </summary>
    public partial class App : Application
    {
        // ===== 运行开关：本地页面（assets）加载，并开启资源完整性校验
        public static bool isDebug = false;
        public static bool CHANGE_2024_12_25 = true;
        public static bool AsyncEnable = true;
        public static bool isProjectStart = false;
        public static bool isCheckJsFile = true;
        public static bool isCheckRepetitionFile = true;
        public static bool isLocalWeb = true;
        public static bool isLocalHostWeb = false;
        public static bool isLocalHostWebDebug = false;
        public static bool is_127_0_0_1 = false;
        public static bool useScriptLoader = false;
        public static bool isLocalPackage = false;
        public static string default_Local_Package_dir = AppDomain.CurrentDomain.BaseDirectory;
        public static int dragMode = 1;

        /// <summary>随程序发布的页面资源目录（exe 旁的 assets）。</summary>
        public static readonly string ASSETS_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");

        public static bool windowsSizeOrLocationChange;
        public static MainWindow mainWindow;
        public static long appStartTime;
        public static bool isAutoStart;
        /// <summary>
        /// Null until OnStartup sets it to true or false.
        /// </summary>
        public static bool? IsMsix;

        /// <summary>小组件 id -> 窗口。</summary>
        public static Dictionary<string, MainWindow> windowMap = new Dictionary<string, MainWindow>();

        /// <summary>请求地址 -> 网络组件资源。</summary>
        public static Dictionary<string, NetWidgetResource> netWidgetResourcesMap = new Dictionary<string, NetWidgetResource>();

        /// <summary>iframe 名称 -> 网络组件。</summary>
        public static Dictionary<string, NetWidgetEntity> netWidgetEntityMap = new Dictionary<string, NetWidgetEntity>();

        /// <summary>iframe 地址 -> 网络组件。</summary>
        public static Dictionary<string, NetWidgetEntity> iframeIpWidgetEntityMap = new Dictionary<string, NetWidgetEntity>();

        /// <summary>用户数据目录（WebView2 配置与 virtualDir），不存在时创建。</summary>
        public static string getTargetDir()
        {
            // Returns the same LocalApplicationData subfolder on every call. CreateDirectory does
            // nothing when the folder already exists.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "windowsAppProcedureCore");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void SendMessageToJavaScript(string key, object data)
        {
            // Before OnStartup has created the main window the message is dropped.
            mainWindow?.SendMessageToJavaScript(key, data);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            appStartTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Matches a whole argument, ignoring case, so "--AutoStart" counts but "--autostart=1"
            // does not.
            isAutoStart = e.Args.Contains("--autostart", StringComparer.OrdinalIgnoreCase);
            LogUtil.Mark("App 启动 isAutoStart=" + isAutoStart);

            // 已有实例在监听命名管道时，把本次命令行交给它后退出；以管理员重启的新实例不交
            if (!e.Args.Contains(GlobalUtil.RestartedArg) && HandToRunningInstance(string.Join(" ", e.Args)))
            {
                // Returns before base.OnStartup, so a handed-off launch never creates a window.
                Shutdown();
                return;
            }

            try
            {
                // Package.Current throws InvalidOperationException when the process has no package
                // identity, which is treated as not MSIX.
                IsMsix = global::Windows.ApplicationModel.Package.Current != null;
            }
            catch (InvalidOperationException)
            {
                IsMsix = false;
            }

            base.OnStartup(e);
            WebView2Extensions.PrewarmResourceIntegrityCheck();
            WebView2Extensions.PrewarmWebView2Environment();
            // Assigned before Show, so SendMessageToJavaScript can reach it from then on.
            mainWindow = new MainWindow(true, false, Path.Combine(ASSETS_PATH, "index.html"));
            mainWindow.Show();
        }

        private static bool HandToRunningInstance(string commandLine)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", GlobalUtil.PipeName, PipeDirection.Out);
                // Waits at most 200 ms. If no server is listening this throws TimeoutException,
                // and the launch continues normally.
                client.Connect(200);
                // Declared after client, so it is disposed first and flushes the text into the
                // still-open pipe.
                using var writer = new StreamWriter(client);
                writer.Write(commandLine);
                LogUtil.i("已交给运行中的实例：" + commandLine);
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                // No listener, or the pipe broke: there is nothing to hand to, so this instance
                // starts itself.
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                // 管道被拒绝写入：已有实例（如以管理员运行）在运行，本次启动同样退出
                LogUtil.w("已有实例在运行，命名管道拒绝访问：" + ex.Message);
                return true;
            }
        }
    }
}
