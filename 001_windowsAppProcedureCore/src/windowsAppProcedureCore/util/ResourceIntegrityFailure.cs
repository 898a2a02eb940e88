/*
 * Handles resource integrity failure once per process. The first caller, from any thread, flips a
 * flag and logs, then on the UI thread stops every MainWindow's WebView, loads about:blank, hides
 * it, and shows the error message with the code filled in. Every later call returns at once.
 */
using System;
using System.Threading;
using System.Windows;
using WebView2Extension;
using windowsAppProcedure.util;

namespace windowsAppProcedureCore.util
{
    /// <summary>
    /// 资源完整性失败的统一出口（失败即关闭）：任意线程可调用，只处理第一次失败。
    /// </summary>
    public static class ResourceIntegrityFailure
    {
        private static int _failed;

        public static bool HasFailed => Volatile.Read(ref _failed) == 1;

        public static void FailClosed(string detail, string errorCode)
        {
            // Exchange returns the previous value, so only the call that changes 0 to 1 continues.
            if (Interlocked.Exchange(ref _failed, 1) == 1)
            {
                return;
            }

            LogUtil.w("资源完整性校验失败[" + errorCode + "]：" + detail);
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (Window window in Application.Current.Windows)
                {
                    // Windows whose WebView has not finished initializing are skipped.
                    if (window is MainWindow mainWindow && mainWindow.webview.CoreWebView2 != null)
                    {
                        mainWindow.webview.CoreWebView2.Stop();
                        mainWindow.webview.CoreWebView2.Navigate("about:blank");
                        mainWindow.webview.Visibility = Visibility.Hidden;
                    }
                }
                MessageBox.Show(WebView2Extensions.Error_Resource_Msg.Replace("{code}", errorCode));
            }));
        }
    }
}
