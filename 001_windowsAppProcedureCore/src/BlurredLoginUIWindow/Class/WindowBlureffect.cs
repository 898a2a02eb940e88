/*
 * Applies a fixed accent state plus an adjustable blur opacity to one WPF window through the
 * undocumented user32 SetWindowCompositionAttribute call. The constructor applies it at once if
 * the window already has a handle, or else waits for SourceInitialized. Each later BlurOpacity
 * assignment builds a fresh AccentPolicy and pushes it again.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BlurredLoginUIWindow.Class
{
    /// <summary>
    /// 通过 SetWindowCompositionAttribute 给窗口设置 AccentPolicy（模糊/关闭模糊）。
    /// 句柄已存在时立即生效，否则在 SourceInitialized 时生效。
    /// </summary>
    internal class WindowBlureffect
    {
        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        private readonly Window _window;
        private readonly AccentState _accentState;
        /// <summary>
        /// Holds the value even while there is no handle, so an opacity set before
        /// SourceInitialized is used when the deferred EnableBlur runs.
        /// </summary>
        private uint _blurOpacity;

        /// <summary>模糊层不透明度，0-100。</summary>
        public uint BlurOpacity
        {
            get => _blurOpacity;
            set
            {
                _blurOpacity = value;
                EnableBlur();
            }
        }

        public WindowBlureffect(Window window, AccentState accentState)
        {
            _window = window;
            _accentState = accentState;
            if (new WindowInteropHelper(window).Handle == IntPtr.Zero)
            {
                window.SourceInitialized += (sender, e) => EnableBlur();
            }
            else
            {
                EnableBlur();
            }
        }

        private void EnableBlur()
        {
            var hwnd = new WindowInteropHelper(_window).Handle;
            // With no handle the call does nothing. The constructor's SourceInitialized hook
            // applies the policy later.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            // Opacity goes into the top (alpha) byte and RGB stays zero. For example, 50 gives
            // 50*255/100 = 127, which is 0x7F000000, and anything above 100 is clamped to 255.
            var accent = new AccentPolicy
            {
                AccentState = _accentState,
                GradientColor = (Math.Min(_blurOpacity, 100u) * 255 / 100) << 24
            };
            var accentSize = Marshal.SizeOf(accent);
            var accentPtr = Marshal.AllocHGlobal(accentSize);
            try
            {
                Marshal.StructureToPtr(accent, accentPtr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
                    SizeOfData = accentSize,
                    Data = accentPtr
                };
                SetWindowCompositionAttribute(hwnd, ref data);
            }
            finally
            {
                // The unmanaged buffer is freed in finally, whether or not the call succeeds.
                Marshal.FreeHGlobal(accentPtr);
            }
        }
    }
}
