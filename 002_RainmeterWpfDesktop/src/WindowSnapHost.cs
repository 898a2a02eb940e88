/*
 * Keeps a static list of registered WPF windows and hooks each window's Win32 message procedure
 * once its handle exists, so edges and centers snap to monitor work-area lines and to other
 * registered windows. Enable works before or after the handle exists: the hook is attached at once
 * if a handle is available, otherwise from SourceInitialized. During a user drag, the proposed
 * WINDOWPOS is rewritten in place; with SnapOnRelease, the window is shifted once when the drag
 * ends instead. Position changes set pending flags and start one shared DispatcherTimer. Its tick
 * compares each window's rectangle with the last reported one and raises the per-window and global
 * Changed callbacks. The list is unsynchronized and the timer binds to the creating thread's
 * dispatcher, so calls are expected on the windows' UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace RainmeterWpfDesktop;

internal static class WindowSnapHost
{
    /// <summary>
    /// One entry per registered window, matched by reference in Find; it also supplies the
    /// other-window snap targets.
    /// </summary>
    private static readonly List<SnapWindowState> s_windows = new List<SnapWindowState>();

    /// <summary>
    /// Changes arriving while the timer is already running do not restart it, so everything within
    /// this span after the first change collapses into one report per window.
    /// </summary>
    private static readonly TimeSpan ReportDelay = TimeSpan.FromMilliseconds(150.0);

    /// <summary>
    /// Created lazily and shared by all windows; Disable drops it when the last window is removed.
    /// </summary>
    private static DispatcherTimer? s_reportTimer;

    private const int WM_WINDOWPOSCHANGED = 0x0047;

    /// <summary>
    /// Lower bound for both the snap distance and a resized window's width and height.
    /// </summary>
    private const int MinSize = 1;

    /// <summary>
    /// Raised for every report, after the window's own Options.Changed callback.
    /// </summary>
    public static event Action<WindowChangeInfo>? Changed;

    /// <summary>
    /// Repeat calls reuse the existing entry and replace options only when a non-null value is
    /// passed.
    /// </summary>
    public static void Enable(Window window, WindowSnapOptions? options)
    {
        SnapWindowState? snapWindowState = Find(window);
        if (snapWindowState == null)
        {
            snapWindowState = new SnapWindowState
            {
                Window = window
            };
            s_windows.Add(snapWindowState);
        }
        if (options != null)
        {
            snapWindowState.Options = options;
        }
        // Hooked guards against subscribing the same handlers twice when Enable is called again.
        if (!snapWindowState.Hooked)
        {
            snapWindowState.Hooked = true;
            window.SourceInitialized += OnSourceInitialized;
            window.Closed += OnClosed;
        }
        // The handle is zero before SourceInitialized; in that case OnSourceInitialized attaches
        // later. The Handle check keeps the hook from being added twice.
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd != IntPtr.Zero && snapWindowState.Handle == IntPtr.Zero)
        {
            AttachHandle(snapWindowState, hwnd);
        }
    }

    /// <summary>
    /// Undoes Enable completely, and stops the shared timer once no registered windows remain.
    /// </summary>
    public static void Disable(Window window)
    {
        SnapWindowState? snapWindowState = Find(window);
        if (snapWindowState != null)
        {
            window.SourceInitialized -= OnSourceInitialized;
            window.Closed -= OnClosed;
            Detach(snapWindowState);
            s_windows.Remove(snapWindowState);
            if (s_windows.Count == 0)
            {
                s_reportTimer?.Stop();
                s_reportTimer = null;
            }
        }
    }

    /// <summary>
    /// A registered window whose handle is not yet attached reports false.
    /// </summary>
    public static bool IsEnabled(Window window)
    {
        SnapWindowState? snapWindowState = Find(window);
        if (snapWindowState != null)
        {
            return snapWindowState.Handle != IntPtr.Zero;
        }
        return false;
    }

    private static SnapWindowState? Find(Window window)
    {
        return s_windows.FirstOrDefault((SnapWindowState s) => s.Window == window);
    }

    /// <summary>
    /// Completes Enable for windows that were registered before their HWND was created.
    /// </summary>
    private static void OnSourceInitialized(object? sender, EventArgs e)
    {
        Window? window = sender as Window;
        if (window == null)
        {
            return;
        }
        SnapWindowState? snapWindowState = Find(window);
        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        if (snapWindowState != null && hwnd != IntPtr.Zero && snapWindowState.Handle == IntPtr.Zero)
        {
            AttachHandle(snapWindowState, hwnd);
        }
    }

    /// <summary>
    /// Drops the hook and the entry when the window closes, so it no longer serves as a snap target
    /// for the other windows.
    /// </summary>
    private static void OnClosed(object? sender, EventArgs e)
    {
        Window? window = sender as Window;
        if (window != null)
        {
            SnapWindowState? snapWindowState = Find(window);
            if (snapWindowState != null)
            {
                Detach(snapWindowState);
                s_windows.Remove(snapWindowState);
            }
        }
    }

    /// <summary>
    /// The closure captures this window's state, so one static WindowProc serves every window.
    /// Seeding LastReportedRect gives the first report a real previous rectangle.
    /// </summary>
    private static void AttachHandle(SnapWindowState state, IntPtr hwnd)
    {
        state.Handle = hwnd;
        state.Source = HwndSource.FromHwnd(hwnd);
        // The hook never sets handled and returns zero, so WPF and default processing still see
        // every message.
        state.Hook = delegate(IntPtr _, int msg, IntPtr _, IntPtr lParam, ref bool handled)
        {
            return WindowProc(state, msg, lParam);
        };
        state.Source?.AddHook(state.Hook);
        if (NativeMethods.GetWindowRect(hwnd, out var rect))
        {
            state.LastReportedRect = rect;
            state.HasLastReported = true;
        }
    }

    /// <summary>
    /// Clearing PendingReport makes a tick that is already queued skip this window.
    /// </summary>
    private static void Detach(SnapWindowState state)
    {
        if (state.Hook != null)
        {
            state.Source?.RemoveHook(state.Hook);
            state.Hook = null;
        }
        state.Source = null;
        state.Handle = IntPtr.Zero;
        state.Hooked = false;
        state.InSizeMoveLoop = false;
        state.PendingReport = false;
    }

    /// <summary>
    /// A user drag arrives as WM_ENTERSIZEMOVE, then repeated WINDOWPOSCHANGING/CHANGED messages,
    /// then WM_EXITSIZEMOVE; this method keys its state off that sequence.
    /// </summary>
    private static IntPtr WindowProc(SnapWindowState state, int msg, IntPtr lParam)
    {
        switch (msg)
        {
        case NativeMethods.WM_ENTERSIZEMOVE:
            // LoopStartRect is the baseline ApplySnapOnRelease compares against. Resetting
            // SnappedThisLoop makes the reported snapped flag describe only this drag.
            state.InSizeMoveLoop = true;
            state.SnappedThisLoop = false;
            NativeMethods.GetWindowRect(state.Handle, out state.LoopStartRect);
            break;
        case NativeMethods.WM_WINDOWPOSCHANGING:
            // Live snapping applies only inside a user drag, so moves made by code are never
            // adjusted here.
            if (state.InSizeMoveLoop && !state.Options.SnapOnRelease)
            {
                ApplySnap(state, lParam);
            }
            break;
        case NativeMethods.WM_EXITSIZEMOVE:
            // The flag is cleared before ApplySnapOnRelease, so its SetWindowPos is not snapped
            // again. That move and the drag still coalesce into one report, flagged as User.
            state.InSizeMoveLoop = false;
            if (state.Options.SnapOnRelease)
            {
                ApplySnapOnRelease(state);
            }
            state.PendingUserReport = true;
            state.PendingReport = true;
            EnsureReportTimer();
            break;
        case WM_WINDOWPOSCHANGED:
            // Changes during a drag are left for the WM_EXITSIZEMOVE report. Changes outside a
            // drag set only PendingReport, so they are reported as Code.
            if (!state.InSizeMoveLoop)
            {
                state.PendingReport = true;
                EnsureReportTimer();
            }
            break;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Edits the position Windows is about to apply, comparing it with the current rectangle to
    /// tell a move from a resize.
    /// </summary>
    private static void ApplySnap(SnapWindowState state, IntPtr lParam)
    {
        NativeMethods.WINDOWPOS pos = Marshal.PtrToStructure<NativeMethods.WINDOWPOS>(lParam);
        // With both SWP_NOSIZE and SWP_NOMOVE set, nothing changes geometry, so there is nothing
        // to snap.
        if ((pos.flags & (NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE)) == (NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOMOVE)
            || !NativeMethods.GetWindowRect(state.Handle, out var rect))
        {
            return;
        }
        // For example, a current width of 200 and a proposed cx of 210 means a resize.
        bool resizing = pos.cx != rect.Width || pos.cy != rect.Height;
        if ((resizing && !state.Options.SnapWhileResizing) || (!resizing && !state.Options.SnapWhileMoving))
        {
            return;
        }
        int distance = Math.Max(MinSize, state.Options.SnapDistance);
        var (vertical, horizontal) = CollectTargetLines(state);
        bool snapped = false;
        if (resizing)
        {
            // Only edges that differ from the current rectangle are being dragged. When the user
            // drags the right edge, pos.x equals rect.Left and the left edge is left alone.
            if (pos.x != rect.Left)
            {
                int leftOffset = BestOffset(new[] { pos.x }, vertical, distance);
                if (leftOffset != 0)
                {
                    // Moving the left edge while keeping the right edge fixed: with x=105, cx=195
                    // and a line at 100, the offset is -5, giving x=100, cx=200 and the right edge
                    // still at 300.
                    pos.x += leftOffset;
                    pos.cx -= leftOffset;
                    snapped = true;
                }
            }
            // The right edge is measured after any left-edge adjustment.
            if (pos.x + pos.cx != rect.Right)
            {
                int rightOffset = BestOffset(new[] { pos.x + pos.cx }, vertical, distance);
                if (rightOffset != 0)
                {
                    pos.cx += rightOffset;
                    snapped = true;
                }
            }
            if (pos.y != rect.Top)
            {
                int topOffset = BestOffset(new[] { pos.y }, horizontal, distance);
                if (topOffset != 0)
                {
                    pos.y += topOffset;
                    pos.cy -= topOffset;
                    snapped = true;
                }
            }
            if (pos.y + pos.cy != rect.Bottom)
            {
                int bottomOffset = BestOffset(new[] { pos.y + pos.cy }, horizontal, distance);
                if (bottomOffset != 0)
                {
                    pos.cy += bottomOffset;
                    snapped = true;
                }
            }
            // Snapping opposite edges can collapse or invert the size, so both dimensions are
            // clamped to at least 1.
            if (pos.cx < MinSize)
            {
                pos.cx = MinSize;
            }
            if (pos.cy < MinSize)
            {
                pos.cy = MinSize;
            }
        }
        else
        {
            // When moving, whichever of left, right or center lies nearest a line within range
            // wins, and the whole window shifts by that amount. For example, x=95 with a line at
            // 100 and distance 12 gives offsetX=5 and x=100.
            int offsetX = BestOffset(new[]
            {
                pos.x,
                pos.x + pos.cx,
                pos.x + pos.cx / 2
            }, vertical, distance);
            if (offsetX != 0)
            {
                pos.x += offsetX;
                snapped = true;
            }
            int offsetY = BestOffset(new[]
            {
                pos.y,
                pos.y + pos.cy,
                pos.y + pos.cy / 2
            }, horizontal, distance);
            if (offsetY != 0)
            {
                pos.y += offsetY;
                snapped = true;
            }
        }
        if (snapped)
        {
            // Writing back into lParam changes the rectangle Windows actually applies.
            Marshal.StructureToPtr(pos, lParam, fDeleteOld: false);
            state.SnappedThisLoop = true;
        }
    }

    /// <summary>
    /// Runs once after the drag ends. It always moves and never resizes (SWP_NOSIZE), so even a
    /// resize is aligned by shifting the whole window.
    /// </summary>
    private static void ApplySnapOnRelease(SnapWindowState state)
    {
        if (state.Handle == IntPtr.Zero || !NativeMethods.GetWindowRect(state.Handle, out var rect))
        {
            return;
        }
        bool moved = rect.Left != state.LoopStartRect.Left || rect.Top != state.LoopStartRect.Top;
        bool resized = rect.Width != state.LoopStartRect.Width || rect.Height != state.LoopStartRect.Height;
        // Requires some change from the loop start. A move requires SnapWhileMoving and a resize
        // requires SnapWhileResizing; when both happened, both must be allowed.
        if ((moved || resized) && (!moved || state.Options.SnapWhileMoving) && (!resized || state.Options.SnapWhileResizing))
        {
            int distance = Math.Max(MinSize, state.Options.SnapDistance);
            var (vertical, horizontal) = CollectTargetLines(state);
            int offsetX = BestOffset(new[] { rect.Left, rect.Right, rect.Left + rect.Width / 2 }, vertical, distance);
            int offsetY = BestOffset(new[] { rect.Top, rect.Bottom, rect.Top + rect.Height / 2 }, horizontal, distance);
            if (offsetX != 0 || offsetY != 0)
            {
                NativeMethods.SetWindowPos(state.Handle, IntPtr.Zero, rect.Left + offsetX, rect.Top + offsetY, 0, 0, NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
                state.SnappedThisLoop = true;
            }
        }
    }

    /// <summary>
    /// Vertical lines are x coordinates and horizontal lines are y coordinates. Screen lines come
    /// from the nearest monitor's work area (rcWork), not its full bounds.
    /// </summary>
    private static (List<int> vertical, List<int> horizontal) CollectTargetLines(SnapWindowState state)
    {
        List<int> vertical = new List<int>();
        List<int> horizontal = new List<int>();
        if (state.Options.SnapToScreenEdges || state.Options.SnapToScreenCenters)
        {
            IntPtr monitor = NativeMethods.MonitorFromWindow(state.Handle, NativeMethods.MONITOR_DEFAULTTONEAREST);
            NativeMethods.MONITORINFO monitorInfo = new NativeMethods.MONITORINFO
            {
                cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>()
            };
            if (monitor != IntPtr.Zero && NativeMethods.GetMonitorInfo(monitor, ref monitorInfo))
            {
                NativeMethods.RECT rcWork = monitorInfo.rcWork;
                if (state.Options.SnapToScreenEdges)
                {
                    vertical.Add(rcWork.Left);
                    vertical.Add(rcWork.Right);
                    horizontal.Add(rcWork.Top);
                    horizontal.Add(rcWork.Bottom);
                }
                if (state.Options.SnapToScreenCenters)
                {
                    vertical.Add(rcWork.Left + rcWork.Width / 2);
                    horizontal.Add(rcWork.Top + rcWork.Height / 2);
                }
            }
        }
        if (state.Options.SnapToOtherWindows)
        {
            foreach (SnapWindowState other in s_windows)
            {
                // Only other registered windows that are attached, visible and have positive width
                // contribute edges and centers. Duplicate lines are harmless.
                if (other == state || other.Handle == IntPtr.Zero || !NativeMethods.IsWindowVisible(other.Handle) || !NativeMethods.GetWindowRect(other.Handle, out var rect) || rect.Width <= 0)
                {
                    continue;
                }
                vertical.Add(rect.Left);
                vertical.Add(rect.Right);
                vertical.Add(rect.Left + rect.Width / 2);
                horizontal.Add(rect.Top);
                horizontal.Add(rect.Bottom);
                horizontal.Add(rect.Top + rect.Height / 2);
            }
        }
        return (vertical: vertical, horizontal: horizontal);
    }

    /// <summary>
    /// Returns the signed shift that brings the nearest edge onto a line within maxDistance, or 0
    /// when none is in range. Ties keep the first pair found. For edges [95,295,195], lines [100]
    /// and max 12, the result is 5. An edge already on a line gives distance 0 and returns 0.
    /// </summary>
    private static int BestOffset(int[] edges, List<int> lines, int maxDistance)
    {
        int result = 0;
        int bestDistance = int.MaxValue;
        foreach (int edge in edges)
        {
            foreach (int line in lines)
            {
                int offset = line - edge;
                int distance = Math.Abs(offset);
                if (distance <= maxDistance && distance < bestDistance)
                {
                    bestDistance = distance;
                    result = offset;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// A running timer is left alone, so a report fires one interval after the first pending
    /// change, not after the last.
    /// </summary>
    private static void EnsureReportTimer()
    {
        if (s_reportTimer != null)
        {
            if (!s_reportTimer.IsEnabled)
            {
                s_reportTimer.Start();
            }
            return;
        }
        s_reportTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = ReportDelay
        };
        s_reportTimer.Tick += delegate
        {
            OnReportTimerTick();
        };
        s_reportTimer.Start();
    }

    private static void OnReportTimerTick()
    {
        // One-shot: stopped before the handlers run, so a change they make restarts the timer.
        s_reportTimer?.Stop();
        // Handlers may call Enable or Disable, so the loop iterates over a snapshot rather than
        // the live list.
        SnapWindowState[] states = s_windows.ToArray();
        foreach (SnapWindowState state in states)
        {
            if (!state.PendingReport || state.Handle == IntPtr.Zero)
            {
                continue;
            }
            // Flags are cleared before GetWindowRect, so if that call fails the report is dropped
            // rather than retried.
            state.PendingReport = false;
            bool pendingUserReport = state.PendingUserReport;
            state.PendingUserReport = false;
            if (!NativeMethods.GetWindowRect(state.Handle, out var rect))
            {
                continue;
            }
            // A drag that ends where it started produces no event.
            if (state.HasLastReported && SameRect(rect, state.LastReportedRect))
            {
                continue;
            }
            // Without a baseline, prev equals rect, so moved and resized are both false and KindOf
            // yields Moved.
            NativeMethods.RECT prev = (state.HasLastReported ? state.LastReportedRect : rect);
            bool moved = rect.Left != prev.Left || rect.Top != prev.Top;
            bool resized = rect.Width != prev.Width || rect.Height != prev.Height;
            // The baseline is updated even when a Code report is suppressed, so the next report
            // measures from the current rectangle.
            state.LastReportedRect = rect;
            state.HasLastReported = true;
            if (pendingUserReport)
            {
                Raise(state, KindOf(moved, resized), WindowChangeSource.User, rect, prev, state.SnappedThisLoop);
            }
            else if (state.Options.ReportProgrammaticChanges)
            {
                Raise(state, KindOf(moved, resized), WindowChangeSource.Code, rect, prev, snapped: false);
            }
        }
    }

    /// <summary>
    /// The rectangles passed on are the raw GetWindowRect screen coordinates, with no conversion to
    /// WPF units.
    /// </summary>
    private static void Raise(SnapWindowState state, WindowChangeKind kind, WindowChangeSource source, NativeMethods.RECT now, NativeMethods.RECT before, bool snapped)
    {
        WindowChangeInfo windowChangeInfo = new WindowChangeInfo(state.Window, kind, source, ToRect(now), ToRect(before), snapped);
        state.Options.Changed?.Invoke(windowChangeInfo);
        WindowSnapHost.Changed?.Invoke(windowChangeInfo);
    }

    /// <summary>
    /// When neither moved nor resized is true, this returns Moved.
    /// </summary>
    private static WindowChangeKind KindOf(bool moved, bool resized)
    {
        if (!moved || !resized)
        {
            if (!resized)
            {
                return WindowChangeKind.Moved;
            }
            return WindowChangeKind.Resized;
        }
        return WindowChangeKind.MovedAndResized;
    }

    private static bool SameRect(NativeMethods.RECT a, NativeMethods.RECT b)
    {
        if (a.Left == b.Left && a.Top == b.Top && a.Right == b.Right)
        {
            return a.Bottom == b.Bottom;
        }
        return false;
    }

    private static Rect ToRect(NativeMethods.RECT r)
    {
        return new Rect(r.Left, r.Top, r.Width, r.Height);
    }
}
