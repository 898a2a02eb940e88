/*
 * Writes each log line to the debug output and appends it to a per-day file under
 * LocalApplicationData\windowsAppProcedureCore\logs. Every level method funnels into Write, which
 * timestamps the line, serializes file writes within the process with a lock, and swallows write
 * failures.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace windowsAppProcedure.util
{
    /// <summary>
    /// 日志工具：写入用户目录下按天分文件的日志，不依赖 WPF 和 App。
    /// </summary>
    public static class LogUtil
    {
        private static readonly object LogLock = new object();
        /// <summary>
        /// Read once when the class initializes. ElapsedMs subtracts it from the current local
        /// time.
        /// </summary>
        private static readonly DateTime ProcessStartTime = Process.GetCurrentProcess().StartTime;

        private static readonly string LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "windowsAppProcedureCore", "logs");

        /// <summary>进程启动到现在的毫秒数。</summary>
        public static long ElapsedMs => (long)(DateTime.Now - ProcessStartTime).TotalMilliseconds;

        public static void d(string message) => Write("D", message);

        public static void i(string message) => Write("I", message);

        public static void w(string message) => Write("W", message);

        public static void e(string message, Exception ex) => Write("E", message + " " + ex);

        /// <summary>启动耗时打点。</summary>
        public static void Mark(string message) => Write("M", message + " 累计=" + ElapsedMs + "ms");

        /// <summary>健康日志：附带进程内存、线程与句柄数。</summary>
        public static void Health(string message)
        {
            using var process = Process.GetCurrentProcess();
            // Integer division truncates. For example, 157,286,400 bytes shows as 150MB.
            Write("H", $"{message} 内存={process.WorkingSet64 / 1024 / 1024}MB 线程={process.Threads.Count} 句柄={process.HandleCount}");
        }

        private static void Write(string level, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            Debug.WriteLine(line);
            try
            {
                // The lock only serializes threads in this process.
                lock (LogLock)
                {
                    Directory.CreateDirectory(LogDir);
                    // The file name uses the date at write time, so writes after midnight go to a
                    // new file.
                    File.AppendAllText(Path.Combine(LogDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                        line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("日志写入失败: " + ex.Message);
            }
        }
    }
}
