/*
 * Holds process-wide helpers. The single-instance pipe server loops forever, reading one message
 * per client connection and passing it to the page on the UI thread. RestartAsAdministrator
 * relaunches elevated and appends RestartedArg, which App checks so the new instance does not hand
 * off to the old one. The app script is loaded lazily once, with an optional hash check against
 * the integrity manifest. Small checks cover the OS build and time since boot, and a helper fades
 * a window in.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using windowsAppProcedure.util;

namespace windowsAppProcedureCore.util
{
    public static class GlobalUtil
    {
        /// <summary>单实例命名管道：后启动的实例把命令行发到这里后退出。</summary>
        public const string PipeName = "windowsAppProcedureCore_pipe";

        /// <summary>RestartAsAdministrator 启动的新实例带此参数：不把命令行交给正在退出的旧实例。</summary>
        public const string RestartedArg = "--restarted";

        /// <summary>
        /// Not set here. checkSupportRadiusAcrylic computes the value.
        /// </summary>
        public static bool supportRadiusAcrylic;

        /// <summary>圆角亚克力需要 Windows 11（build 22000）及以上。</summary>
        public static bool checkSupportRadiusAcrylic()
        {
            return Environment.OSVersion.Version.Build >= 22000;
        }

        public static void StartFadeIn(Window window)
        {
            // Always animates from 0 to 1 over 300 ms, whatever the current opacity.
            window.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)));
        }

        public static bool IsWithinOneMinuteAfterBoot()
        {
            // TickCount64 counts milliseconds since system start, so this is true for the first
            // 60000 ms.
            return Environment.TickCount64 < 60 * 1000;
        }

        /// <summary>
        /// 以管理员身份重新启动；exitCurrent 为 true 时启动成功后退出当前进程。
        /// </summary>
        public static void RestartAsAdministrator(bool exitCurrent)
        {
            // Skips element 0, the executable path. For example, the arguments "--autostart"
            // become "--autostart --restarted".
            var startInfo = new ProcessStartInfo(Environment.ProcessPath)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = string.Join(" ", Environment.GetCommandLineArgs()[1..]) + " " + RestartedArg
            };
            try
            {
                Process.Start(startInfo);
            }
            catch (Win32Exception ex)
            {
                LogUtil.e("以管理员身份启动失败", ex);
                return;
            }
            if (exitCurrent)
            {
                // Reached only after the elevated process has started.
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// 命名管道服务端，在后台线程运行；每收到一条消息就在 UI 线程以通知发给页面。
        /// </summary>
        public static void StartListening()
        {
            while (true)
            {
                try
                {
                    // A new server instance for each client. ReadToEnd returns when the client
                    // closes its end, so each connection carries exactly one message.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server);
                    var message = reader.ReadToEnd();
                    LogUtil.i("命名管道收到消息" + message);
                    // Marshalled to the UI thread with BeginInvoke. If there is no Application the
                    // message is dropped.
                    Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                        App.SendMessageToJavaScript("notice", MainWindow.generalNotice("notice_pipe_message", new
                        {
                            value = message
                        }))));
                }
                catch (Exception ex)
                {
                    LogUtil.e("命名管道监听异常", ex);
                    // The pause keeps a repeating failure, such as pipe creation failing, from
                    // spinning the loop.
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// ExecutionAndPublication runs LoadScriptCode at most once, even under concurrent calls. A
        /// null result is cached too, so a failed load is not retried.
        /// </summary>
        private static readonly Lazy<string> ScriptCode = new Lazy<string>(LoadScriptCode, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// 应用脚本 assets/app.js，只读取一次并缓存；读不到，或开启校验时哈希与清单不符，返回 null。
        /// </summary>
        public static string GetOrLoadScriptCode()
        {
            return ScriptCode.Value;
        }

        private static string LoadScriptCode()
        {
            try
            {
                var bytes = File.ReadAllBytes(Path.Combine(App.ASSETS_PATH, ResourceIntegrityManifest.AppScript));
                // With checking on, both a missing manifest entry and a mismatched hash reject the
                // script. With checking off, any readable file is accepted.
                if (App.isCheckJsFile
                    && (!ResourceIntegrityManifest.ExpectedHashes.TryGetValue(ResourceIntegrityManifest.AppScript, out var expected)
                        || !string.Equals(expected, FileIntegrityChecker.CalculateMD5(bytes), StringComparison.OrdinalIgnoreCase)))
                {
                    LogUtil.w("应用脚本哈希与清单不符");
                    return null;
                }
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex)
            {
                LogUtil.e("应用脚本读取失败", ex);
                return null;
            }
        }
    }
}
