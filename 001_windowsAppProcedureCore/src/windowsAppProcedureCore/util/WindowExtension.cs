using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace WindowExtensionExtension
{
    /// <summary>
    /// 修改窗口样式位：禁用最大化、去掉系统菜单。
    /// </summary>
    public static class WindowExtension
    {
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_SYSMENU = 0x00080000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public static void setEnableFalseMax(Window window)
        {
            RemoveStyle(window, WS_MAXIMIZEBOX);
        }

        public static void RemoveSystemMenu(Window window)
        {
            RemoveStyle(window, WS_SYSMENU);
        }

        private static void RemoveStyle(Window window, int style)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~style);
        }
    }
}
