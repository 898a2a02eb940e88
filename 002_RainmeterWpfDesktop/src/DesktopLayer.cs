/*
 * Keeps chosen WPF windows in a desktop z-order band by pairing each window with a private state
 * record and handing its native handle to DesktopLayerHost once WPF creates it. Attach only
 * records the options and subscribes to SourceInitialized and Closed. The handle-level work
 * happens in OnSourceInitialized, which can hide the window from the taskbar, installs a message
 * hook and registers the window with the host. Until that runs, Apply and ReapplyZOrder do nothing
 * because no registration exists yet. Closed or Detach remove the hook and registration and forget
 * the window, and the show-desktop flag and event are read straight from the host.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RainmeterWpfDesktop
{
    /// <summary>Shows or hides the desktop layer used by the widgets.</summary>
    public static class DesktopLayer
    {
        /// <summary>Gets whether desktop space is currently exposed.</summary>
        public static bool IsShowDesktop => DesktopLayerHost.IsShowDesktop;

        /// <summary>Occurs when desktop visibility changes.</summary>
        public static event Action<bool>? ShowDesktopChanged
        {
            add => DesktopLayerHost.ShowDesktopChanged += value;
            remove => DesktopLayerHost.ShowDesktopChanged -= value;
        }

        /// <summary>
        /// ConditionalWeakTable ties each state record's lifetime to its window, so a window that
        /// is never closed or detached is not kept alive by this table.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, WindowState> s_states = new();

        /// <summary>Attaches WPF-specific compatibility behavior to any window.</summary>
        public static void Attach(Window window, ZOrderMode mode = ZOrderMode.Normal, bool hideFromTaskbar = true)
        {
            ArgumentNullException.ThrowIfNull(window);
            var state = s_states.GetOrCreateValue(window);
            state.HideFromTaskbar = hideFromTaskbar;
            state.Mode = mode;
            // On a repeat call the new mode is applied at once. The taskbar option only matters
            // before SourceInitialized, because the style is set there and nowhere else.
            if (state.Attached)
            {
                Apply(state);
                return;
            }

            state.Attached = true;
            window.SourceInitialized += OnSourceInitialized;
            window.Closed += OnClosed;
        }

        /// <summary>Removes the WPF-specific compatibility behavior.</summary>
        public static void Detach(Window window)
        {
            ArgumentNullException.ThrowIfNull(window);
            if (!s_states.TryGetValue(window, out var state))
                return;
            window.SourceInitialized -= OnSourceInitialized;
            window.Closed -= OnClosed;
            Cleanup(window, state);
            s_states.Remove(window);
        }

        /// <summary>Gets whether the window has been attached.</summary>
        public static bool IsAttached(Window window)
        {
            return s_states.TryGetValue(window, out var state) && state.Attached;
        }

        /// <summary>Changes a window's desktop z-order mode.</summary>
        public static void SetZOrder(Window window, ZOrderMode mode)
        {
            ArgumentNullException.ThrowIfNull(window);
            if (!s_states.TryGetValue(window, out var state))
            {
                // An untracked window is attached with the requested mode and the default of
                // hiding it from the taskbar.
                Attach(window, mode);
                return;
            }

            state.Mode = mode;
            Apply(state);
        }

        /// <summary>Gets the current desktop z-order mode.</summary>
        public static ZOrderMode GetZOrder(Window window)
        {
            ArgumentNullException.ThrowIfNull(window);
            // Untracked windows report Normal, the same value Attach uses by default.
            return s_states.TryGetValue(window, out var state) ? state.Mode : ZOrderMode.Normal;
        }

        /// <summary>Returns whether the Win32 window is currently in the topmost band.</summary>
        public static bool IsInTopmostBand(Window window)
        {
            ArgumentNullException.ThrowIfNull(window);
            var hwnd = new WindowInteropHelper(window).Handle;
            // Before WPF creates the native window the handle is zero, so the answer is false.
            if (hwnd == IntPtr.Zero)
                return false;
            var ex = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
            return (ex & NativeMethods.WS_EX_TOPMOST) != 0;
        }

        /// <summary>Re-applies the current z-order mode using the shared host.</summary>
        public static void ReapplyZOrder(Window window)
        {
            ArgumentNullException.ThrowIfNull(window);
            if (s_states.TryGetValue(window, out var state))
                Apply(state);
        }

        private static void Apply(WindowState state)
        {
            // A registration exists only between SourceInitialized and cleanup. Before that the
            // mode is only stored, and it is passed to the host when the registration is created.
            if (state.Registration is not { } registration)
                return;
            registration.Mode = state.Mode;
            DesktopLayerHost.ApplyZOrder(registration);
        }

        private static void OnSourceInitialized(object? sender, EventArgs e)
        {
            var window = (Window)sender!;
            if (!s_states.TryGetValue(window, out var state))
                return;
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
                return;

            if (state.HideFromTaskbar)
            {
                var ex = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
                // WS_EX_TOOLWINDOW keeps the window off the taskbar. The style is only added here
                // and never removed, so Detach leaves it set.
                NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE, (IntPtr)(ex | NativeMethods.WS_EX_TOOLWINDOW));
            }

            state.Source = HwndSource.FromHwnd(hwnd);
            // The hook closes over this state object, so WindowProc sees later mode changes
            // without the hook being reinstalled.
            state.Hook = (IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) => WindowProc(state, msg, lParam, ref handled);
            state.Source?.AddHook(state.Hook);
            // Registering the first window makes the host create its helper windows, its
            // foreground event hook and its polling timer.
            state.Registration = DesktopLayerHost.Attach(hwnd, state.Mode);
            DesktopLayerHost.ApplyZOrder(state.Registration);
        }

        private static void OnClosed(object? sender, EventArgs e)
        {
            var window = (Window)sender!;
            if (!s_states.TryGetValue(window, out var state))
                return;
            Cleanup(window, state);
            s_states.Remove(window);
        }

        private static void Cleanup(Window window, WindowState state)
        {
            if (state.Hook is not null)
            {
                state.Source?.RemoveHook(state.Hook);
                state.Hook = null;
            }
            state.Source = null;
            // Removing the last registration makes the host stop its timer and hook and destroy
            // its helper windows.
            if (state.Registration is { } registration)
            {
                DesktopLayerHost.Detach(registration);
                state.Registration = null;
            }
            state.Attached = false;
        }

        /// <summary>
        /// Rewrites z-order moves that other code requests for this window. The host's own
        /// SetWindowPos calls pass SWP_NOSENDCHANGING, so they never reach this hook and are not
        /// blocked. handled is left false, so WPF still processes the message.
        /// </summary>
        private static IntPtr WindowProc(WindowState state, int msg, IntPtr lParam, ref bool handled)
        {
            if (msg != NativeMethods.WM_WINDOWPOSCHANGING)
                return IntPtr.Zero;

            var forceBottom = state.Mode == ZOrderMode.Bottom;
            var belowTopmostIcons = state.Mode == ZOrderMode.Normal && DesktopLayerHost.IsShowDesktop;
            if (!forceBottom && !belowTopmostIcons)
                return IntPtr.Zero;

            var pos = Marshal.PtrToStructure<NativeMethods.WINDOWPOS>(lParam);
            // Bottom mode cancels every requested z-order change. Normal mode while the desktop is
            // shown redirects a reorder so the window lands just below the window
            // GetBackmostTopWindow returns. Moves that already carry SWP_NOZORDER are left alone.
            if (forceBottom)
                pos.flags |= NativeMethods.SWP_NOZORDER;
            else if ((pos.flags & NativeMethods.SWP_NOZORDER) == 0)
                pos.hwndInsertAfter = DesktopLayerHost.GetBackmostTopWindow();
            // The edited structure is a managed copy, so it has to be written back into lParam for
            // the system to see the change.
            Marshal.StructureToPtr(pos, lParam, fDeleteOld: false);
            return IntPtr.Zero;
        }

        private sealed class WindowState
        {
            public bool Attached;
            public HwndSource? Source;
            public HwndSourceHook? Hook;
            public DesktopWindowRegistration? Registration;
            public bool HideFromTaskbar = true;
            public ZOrderMode Mode = ZOrderMode.Normal;
        }
    }
}
