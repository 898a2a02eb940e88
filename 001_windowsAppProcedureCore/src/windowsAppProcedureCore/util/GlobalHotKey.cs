/*
 * Registers system-wide hotkeys on one window's handle and turns each WM_HOTKEY message into a
 * page notice. A message hook on the window's HwndSource receives the hotkey messages. _actions
 * maps each registered id to its action name and is the only record of what is registered. Dispose
 * unregisters every id and removes the hook.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using windowsAppProcedure.util;

namespace windowsAppProcedureCore.util
{
    /// <summary>
    /// 系统级快捷键：注册在窗口句柄上，按下时把 actionName 作为通知发给页面。
    /// </summary>
    public class GlobalHotKey : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly MainWindow _window;
        private readonly IntPtr _handle;
        private readonly HwndSource _source;
        private readonly Dictionary<int, string> _actions = new Dictionary<int, string>();

        public GlobalHotKey(MainWindow window)
        {
            _window = window;
            // EnsureHandle creates the handle if needed, so this works before the window is shown.
            _handle = new WindowInteropHelper(window).EnsureHandle();
            _source = HwndSource.FromHwnd(_handle);
            _source?.AddHook(WndProc);
        }

        /// <summary>
        /// 注册快捷键，modifiers 按位或（Alt=1，Ctrl=2，Shift=4，Win=8），key 为虚拟键码。
        /// id 为 -1 时自动取一个未用的 id。返回注册成功的 id，失败返回 -1。
        /// </summary>
        public int AutoRegister(int id, int[] modifiers, int key, string actionName)
        {
            // Picks the lowest free id from 1 up. For example, with 1, 2 and 4 in use it picks 3.
            if (id == -1)
            {
                id = 1;
                while (_actions.ContainsKey(id))
                {
                    id++;
                }
            }
            else if (_actions.ContainsKey(id))
            {
                // An id already in use is released first, so registering it again replaces its
                // key.
                Unregister(id);
            }

            uint fsModifiers = 0;
            foreach (var modifier in modifiers)
            {
                // Flags are ORed. For example, [2, 4] gives 6 (Ctrl+Shift), and an empty array
                // means no modifier.
                fsModifiers |= (uint)modifier;
            }

            if (!RegisterHotKey(_handle, id, fsModifiers, (uint)key))
            {
                LogUtil.w("快捷键注册失败 id=" + id + " 错误码=" + Marshal.GetLastWin32Error());
                // A failed registration is not recorded in _actions.
                return -1;
            }
            _actions[id] = actionName;
            return id;
        }

        public void Unregister(int id)
        {
            if (_actions.Remove(id))
            {
                UnregisterHotKey(_handle, id);
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // wParam carries the hotkey id. Ids not in _actions are left unhandled.
            if (msg == WM_HOTKEY && _actions.TryGetValue(wParam.ToInt32(), out var actionName))
            {
                handled = true;
                _window.SendMessageToJavaScript("notice", MainWindow.generalNotice(actionName, new { }));
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            // Calls UnregisterHotKey directly rather than Unregister, because removing from
            // _actions while enumerating its keys would throw.
            foreach (var id in _actions.Keys)
            {
                UnregisterHotKey(_handle, id);
            }
            _actions.Clear();
            _source?.RemoveHook(WndProc);
        }
    }
}
