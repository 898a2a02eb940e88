/*
 * Tracks registered native windows and orders them relative to the desktop icons window while
 * watching whether the desktop is exposed. The first Attach starts shared machinery: two hidden
 * zero-size windows of a private class (a probe kept at the bottom and a helper used as an
 * anchor), a foreground-change event hook and a dispatcher timer. The last Detach tears all of
 * this down. Both the timer tick and the foreground hook call CheckDesktopState. That method flips
 * IsShowDesktop when the probe's position relative to the icons host changes, repositions the
 * helper, reapplies every registration's z-order and raises ShowDesktopChanged.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace RainmeterWpfDesktop
{
    /// <summary>
    /// Handle is fixed for the registration's life and is what Find matches on. Mode is mutable so
    /// DesktopLayer can change it before calling ApplyZOrder.
    /// </summary>
    internal sealed class DesktopWindowRegistration
    {
        public DesktopWindowRegistration(IntPtr handle, ZOrderMode mode)
        {
            Handle = handle;
            Mode = mode;
        }

        public IntPtr Handle { get; }
        public ZOrderMode Mode { get; set; }
    }

    internal static class DesktopLayerHost
    {
        private const string ClassName = "RainmeterWpfDesktopHost";
        private const string ProbeWindowTitle = "System";
        private const string HelperWindowTitle = "PositioningHelper";
        /// <summary>
        /// The timer checks every 250 ms while the desktop is hidden and every 100 ms while it is
        /// shown, because the foreground hook only reports the change toward shown.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan RestoreInterval = TimeSpan.FromMilliseconds(100);
        private static readonly List<DesktopWindowRegistration> s_windows = new();
        /// <summary>
        /// These delegates are held in static fields so they stay reachable while native code holds
        /// function pointers to them, through the window class and the event hook.
        /// </summary>
        private static readonly NativeMethods.WndProc s_wndProc = StaticWndProc;
        private static readonly NativeMethods.WinEventDelegate s_winEventProc = OnWinEvent;

        /// <summary>
        /// s_timer doubles as the started flag: EnsureStarted does nothing while it is non-null,
        /// and Stop sets it back to null.
        /// </summary>
        private static DispatcherTimer? s_timer;
        private static IntPtr s_probeWindow;
        private static IntPtr s_helperWindow;
        private static IntPtr s_winEventHook;

        public static bool IsShowDesktop { get; private set; }
        public static IntPtr HelperWindow => s_helperWindow;

        public static event Action<bool>? ShowDesktopChanged;

        public static DesktopWindowRegistration Attach(IntPtr hwnd, ZOrderMode mode)
        {
            // Attaching a handle that is already registered updates its mode and returns the same
            // object, so each handle has at most one registration.
            var registration = Find(hwnd) ?? new DesktopWindowRegistration(hwnd, mode);
            registration.Mode = mode;
            if (!s_windows.Contains(registration))
                s_windows.Add(registration);
            EnsureStarted();
            return registration;
        }

        public static void Detach(DesktopWindowRegistration registration)
        {
            s_windows.Remove(registration);
            // An empty list stops the host, even when the given registration was not in the list.
            if (s_windows.Count == 0)
                Stop();
        }

        public static DesktopWindowRegistration? Find(IntPtr hwnd)
        {
            return s_windows.FirstOrDefault(w => w.Handle == hwnd);
        }

        public static void ApplyZOrder(DesktopWindowRegistration registration)
        {
            // Topmost always maps to HWND_TOPMOST. While the desktop is shown, Bottom goes
            // directly under the helper window and Normal goes directly under the window from
            // GetBackmostTopWindow. While it is hidden, both go to HWND_BOTTOM. SWP_NOSENDCHANGING
            // skips WM_WINDOWPOSCHANGING, so DesktopLayer's hook cannot rewrite this move.
            var insertAfter = registration.Mode switch
            {
                ZOrderMode.Bottom => IsShowDesktop ? s_helperWindow : NativeMethods.HWND_BOTTOM,
                ZOrderMode.Topmost => NativeMethods.HWND_TOPMOST,
                _ => IsShowDesktop ? GetBackmostTopWindow() : NativeMethods.HWND_BOTTOM
            };

            NativeMethods.SetWindowPos(
                registration.Handle,
                insertAfter,
                0,
                0,
                0,
                0,
                NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOOWNERZORDER | NativeMethods.SWP_NOSENDCHANGING);
        }

        /// <summary>
        /// Walks upward from the helper through GW_HWNDPREV, skipping registered windows whose mode
        /// is not Topmost, and returns the first window that is unregistered or Topmost. Example,
        /// top to bottom: T (foreign), A (registered Normal), helper. The walk passes A and stops
        /// at T, so a window inserted after T lands above A. Reaching the top returns zero, which
        /// SetWindowPos treats as HWND_TOP.
        /// </summary>
        public static IntPtr GetBackmostTopWindow()
        {
            var prev = s_helperWindow;
            while ((prev = NativeMethods.GetWindow(prev, NativeMethods.GW_HWNDPREV)) != IntPtr.Zero)
            {
                var registration = Find(prev);
                if (registration is null || registration.Mode == ZOrderMode.Topmost)
                    break;
            }
            return prev;
        }

        private static void EnsureStarted()
        {
            if (s_timer is not null)
                return;

            // The helper windows must exist before PrepareHelperWindow positions them and before
            // the hook or timer can call CheckDesktopState.
            CreateHelperWindows();
            PrepareHelperWindow(GetDesktopIconsHostWindow());
            // Only foreground changes are hooked, out of context and skipping events raised by
            // this process. Out-of-context callbacks are delivered on this thread through its
            // message loop, the same thread as the timer ticks.
            s_winEventHook = NativeMethods.SetWinEventHook(
                NativeMethods.EVENT_SYSTEM_FOREGROUND,
                NativeMethods.EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero,
                s_winEventProc,
                0,
                0,
                NativeMethods.WINEVENT_OUTOFCONTEXT | NativeMethods.WINEVENT_SKIPOWNPROCESS);
            s_timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = PollInterval };
            s_timer.Tick += (_, _) => CheckDesktopState(GetDesktopIconsHostWindow());
            s_timer.Start();
        }

        private static void Stop()
        {
            s_timer?.Stop();
            s_timer = null;
            if (s_winEventHook != IntPtr.Zero)
            {
                NativeMethods.UnhookWinEvent(s_winEventHook);
                s_winEventHook = IntPtr.Zero;
            }
            if (s_helperWindow != IntPtr.Zero)
            {
                NativeMethods.DestroyWindow(s_helperWindow);
                s_helperWindow = IntPtr.Zero;
            }
            if (s_probeWindow != IntPtr.Zero)
            {
                NativeMethods.DestroyWindow(s_probeWindow);
                s_probeWindow = IntPtr.Zero;
            }
            // Cleared so that a later restart begins in the hidden state, matching the probe's
            // fresh bottom placement.
            IsShowDesktop = false;
        }

        private static void CreateHelperWindows()
        {
            // Both helper windows share this class and its procedure. They differ only in title,
            // which CheckDesktopState uses to find the probe.
            var wc = new NativeMethods.WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<NativeMethods.WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(s_wndProc),
                hInstance = NativeMethods.GetModuleHandle(null),
                lpszClassName = ClassName,
            };
            NativeMethods.RegisterClassEx(ref wc);
            s_probeWindow = NativeMethods.CreateWindowEx(
                NativeMethods.WS_EX_TOOLWINDOW,
                ClassName,
                ProbeWindowTitle,
                NativeMethods.WS_POPUP | NativeMethods.WS_DISABLED,
                0,
                0,
                0,
                0,
                IntPtr.Zero,
                IntPtr.Zero,
                wc.hInstance,
                IntPtr.Zero);
            s_helperWindow = NativeMethods.CreateWindowEx(
                NativeMethods.WS_EX_TOOLWINDOW,
                ClassName,
                HelperWindowTitle,
                NativeMethods.WS_POPUP | NativeMethods.WS_DISABLED,
                0,
                0,
                0,
                0,
                IntPtr.Zero,
                IntPtr.Zero,
                wc.hInstance,
                IntPtr.Zero);
            // Both windows start at the bottom of the z-order; the probe's resting place there is
            // what CheckDesktopState measures against.
            NativeMethods.SetWindowPos(s_probeWindow, NativeMethods.HWND_BOTTOM, 0, 0, 0, 0, NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOOWNERZORDER | NativeMethods.SWP_NOSENDCHANGING);
            NativeMethods.SetWindowPos(s_helperWindow, NativeMethods.HWND_BOTTOM, 0, 0, 0, 0, NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOOWNERZORDER | NativeMethods.SWP_NOSENDCHANGING);
        }

        /// <summary>
        /// Adds SWP_NOZORDER to every WM_WINDOWPOSCHANGING these windows receive, so only the
        /// host's own SWP_NOSENDCHANGING calls can reorder them. For the helper that message then
        /// returns zero without DefWindowProc, while the probe's copy and all other messages go to
        /// DefWindowProc.
        /// </summary>
        private static IntPtr StaticWndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == NativeMethods.WM_WINDOWPOSCHANGING)
            {
                var pos = Marshal.PtrToStructure<NativeMethods.WINDOWPOS>(lParam);
                pos.flags |= NativeMethods.SWP_NOZORDER;
                Marshal.StructureToPtr(pos, lParam, false);
                if (hWnd != s_probeWindow)
                    return IntPtr.Zero;
            }
            return NativeMethods.DefWindowProc(hWnd, msg, wParam, lParam);
        }

        private static void OnWinEvent(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
        {
            // Only transitions to shown are detected here. The return to hidden is left to the
            // timer, whose interval is shorter while the desktop is shown.
            if (eventType != NativeMethods.EVENT_SYSTEM_FOREGROUND || IsShowDesktop)
                return;

            // In shell-host mode only Progman becoming the foreground window triggers a check.
            if (ShouldUseShellWindowAsDesktopIconsHost())
            {
                if (hwnd == GetDefaultShellWindow())
                    RetryCheckDesktopState(hwnd);
                return;
            }

            // A 32-character buffer is enough to compare against "WorkerW". Longer class names are
            // truncated and simply fail to match.
            var sb = new StringBuilder(32);
            if (NativeMethods.GetClassName(hwnd, sb, sb.Capacity) > 0 &&
                sb.ToString() == "WorkerW" &&
                BelongToSameProcess(GetDefaultShellWindow(), hwnd))
            {
                // Waits up to five 2 ms sleeps for a SHELLDLL_DefView child to appear under this
                // WorkerW, then checks either way.
                for (var i = 0; i < 5 && NativeMethods.FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", "") == IntPtr.Zero; i++)
                    Thread.Sleep(2);
                RetryCheckDesktopState(hwnd);
            }
        }

        private static void RetryCheckDesktopState(IntPtr desktopIconsHostWindow)
        {
            // Makes up to five attempts 2 ms apart and stops at the first that changes state, so
            // the calling thread blocks for at most about 10 ms plus the checks.
            for (var i = 0; i < 5 && !CheckDesktopState(desktopIconsHostWindow); i++)
                Thread.Sleep(2);
        }

        /// <summary>
        /// Returns true only when it flips IsShowDesktop. When the icons host is visible,
        /// FindWindowEx searches the top-level windows that follow the host in z-order for the
        /// probe. Finding the probe means the host sits above it, and that is read as the desktop
        /// being shown. A missing or invisible host counts as hidden.
        /// </summary>
        private static bool CheckDesktopState(IntPtr desktopIconsHostWindow)
        {
            var helperUnderTheTopmostIcons = IntPtr.Zero;
            if (desktopIconsHostWindow != IntPtr.Zero && NativeMethods.IsWindowVisible(desktopIconsHostWindow))
                helperUnderTheTopmostIcons = NativeMethods.FindWindowEx(IntPtr.Zero, desktopIconsHostWindow, ClassName, ProbeWindowTitle);
            // Parsed as (probe not found) == (not shown). Nothing changes when the probe is found
            // and the state is already shown, or not found and already hidden. Example: hidden
            // with the probe found gives false == true, so the flag flips to shown.
            if (helperUnderTheTopmostIcons == IntPtr.Zero == !IsShowDesktop)
                return false;

            IsShowDesktop = !IsShowDesktop;
            PrepareHelperWindow(desktopIconsHostWindow);
            // Minimized registered windows are restored without activation before each window is
            // reordered for the new state.
            foreach (var registration in s_windows.ToArray())
            {
                if (NativeMethods.IsIconic(registration.Handle))
                    NativeMethods.ShowWindow(registration.Handle, NativeMethods.SW_SHOWNOACTIVATE);
                ApplyZOrder(registration);
            }

            // Handlers run after every window and the helper have been repositioned, and they
            // receive the new value.
            ShowDesktopChanged?.Invoke(IsShowDesktop);
            if (s_timer is not null)
                s_timer.Interval = IsShowDesktop ? RestoreInterval : PollInterval;
            return true;
        }

        /// <summary>
        /// Always puts the probe back at the bottom. While shown, the helper is first made topmost.
        /// The walk then climbs from the icons host and inserts the helper just below the first
        /// topmost window for which SetWindowPos succeeds, which is the bottom of the topmost band
        /// above the icons. With no such window the helper stays at the top of the band. When
        /// hidden or without a host, the helper goes to the bottom.
        /// </summary>
        private static void PrepareHelperWindow(IntPtr desktopIconsHostWindow)
        {
            NativeMethods.SetWindowPos(s_probeWindow, NativeMethods.HWND_BOTTOM, 0, 0, 0, 0, NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOOWNERZORDER | NativeMethods.SWP_NOSENDCHANGING);
            if (IsShowDesktop && desktopIconsHostWindow != IntPtr.Zero)
            {
                NativeMethods.SetWindowPos(s_helperWindow, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0, NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOOWNERZORDER | NativeMethods.SWP_NOSENDCHANGING);
                var prev = desktopIconsHostWindow;
                while ((prev = NativeMethods.GetWindow(prev, NativeMethods.GW_HWNDPREV)) != IntPtr.Zero)
                {
                    var exStyle = NativeMethods.GetWindowLongPtr(prev, NativeMethods.GWL_EXSTYLE).ToInt64();
                    if ((exStyle & NativeMethods.WS_EX_TOPMOST) != 0 &&
                        NativeMethods.SetWindowPos(s_helperWindow, prev, 0, 0, 0, 0, NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOOWNERZORDER | NativeMethods.SWP_NOSENDCHANGING))
                    {
                        break;
                    }
                }
            }
            else
            {
                NativeMethods.SetWindowPos(s_helperWindow, NativeMethods.HWND_BOTTOM, 0, 0, 0, 0, NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOOWNERZORDER | NativeMethods.SWP_NOSENDCHANGING);
            }
        }

        /// <summary>
        /// Returns the shell window only when its class is Progman. Any other shell window, or
        /// none, gives zero, and then both icons host lookups also return zero.
        /// </summary>
        private static IntPtr GetDefaultShellWindow()
        {
            var shell = NativeMethods.GetShellWindow();
            if (shell == IntPtr.Zero)
                return IntPtr.Zero;
            var sb = new StringBuilder(32);
            return NativeMethods.GetClassName(shell, sb, sb.Capacity) > 0 && sb.ToString() == "Progman" ? shell : IntPtr.Zero;
        }

        /// <summary>
        /// Null until first queried. After that it caches whether user32 exports
        /// GetCurrentMonitorTopologyId, which selects how the icons host is found.
        /// </summary>
        private static bool? s_shellWindowHostsIcons;

        private static bool ShouldUseShellWindowAsDesktopIconsHost()
        {
            // Looked up once: the answer never changes, and every load adds a reference to user32.
            return s_shellWindowHostsIcons ??= NativeLibrary.TryLoad("user32.dll", out var user32)
                && NativeLibrary.TryGetExport(user32, "GetCurrentMonitorTopologyId", out _);
        }

        /// <summary>
        /// In shell-host mode the host is Progman itself, provided it has a SHELLDLL_DefView child.
        /// Otherwise, if Progman has that child the result is zero. If not, top-level WorkerW
        /// windows are scanned for a visible one in Progman's process containing SHELLDLL_DefView,
        /// and zero is returned when the scan finds none.
        /// </summary>
        private static IntPtr GetDesktopIconsHostWindow()
        {
            var shell = GetDefaultShellWindow();
            if (shell == IntPtr.Zero)
                return IntPtr.Zero;
            if (ShouldUseShellWindowAsDesktopIconsHost())
            {
                return NativeMethods.FindWindowEx(shell, IntPtr.Zero, "SHELLDLL_DefView", "") != IntPtr.Zero
                    ? shell
                    : IntPtr.Zero;
            }

            var workerW = IntPtr.Zero;
            if (NativeMethods.FindWindowEx(shell, IntPtr.Zero, "SHELLDLL_DefView", "") == IntPtr.Zero)
            {
                while ((workerW = NativeMethods.FindWindowEx(IntPtr.Zero, workerW, "WorkerW", "")) != IntPtr.Zero)
                {
                    if (NativeMethods.IsWindowVisible(workerW) &&
                        BelongToSameProcess(shell, workerW) &&
                        NativeMethods.FindWindowEx(workerW, IntPtr.Zero, "SHELLDLL_DefView", "") != IntPtr.Zero)
                    {
                        break;
                    }
                }
            }
            return workerW;
        }

        private static bool BelongToSameProcess(IntPtr a, IntPtr b)
        {
            if (a == IntPtr.Zero || b == IntPtr.Zero)
                return false;
            NativeMethods.GetWindowThreadProcessId(a, out var pa);
            NativeMethods.GetWindowThreadProcessId(b, out var pb);
            // A zero process id means the lookup failed, so two failed lookups do not count as a
            // match.
            return pa != 0 && pa == pb;
        }
    }
}
