/*
 * Docks WPF windows to a border of the virtual screen and slides them mostly off-screen once the
 * cursor leaves, sliding them back when the cursor touches the strip still showing. Each enabled
 * window gets an EdgeWindowState in a shared static list. A message hook on its HWND watches user
 * moves, a 120 ms poll timer decides when to collapse or reveal, and a 16 ms animation timer
 * slides the window between positions. Attaching needs a window handle, so Enable leaves it to
 * SourceInitialized when the handle does not exist yet. Positions are screen rectangles from
 * GetWindowRect, and every SetWindowPos call made here passes SWP_NOSIZE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using static RainmeterWpfDesktop.NativeMethods;

namespace RainmeterWpfDesktop;

/// <summary>
/// Settings are read from state.Options each time they are used, so changing an attached instance
/// takes effect on the next move, poll or tick.
/// </summary>
public sealed class EdgeAutoHideOptions
{
    /// <summary>
    /// Auto picks the nearest qualifying edge when a move ends. Any other value docks to that edge
    /// as soon as the handle is attached, and again at the end of every move while undocked,
    /// however far away the window is.
    /// </summary>
    public DockEdge Edge { get; set; } = DockEdge.Auto;

    /// <summary>
    /// Pixels of the window left on screen when collapsed, clamped to at least 1 and at most the
    /// window's width (Left/Right) or height (Top).
    /// </summary>
    public int VisibleThickness { get; set; } = 3;

    /// <summary>
    /// Length of each slide; anything under one millisecond is treated as one.
    /// </summary>
    public TimeSpan SlideDuration { get; set; } = TimeSpan.FromMilliseconds(180);

    /// <summary>
    /// How long the cursor must stay outside a revealed docked window before it collapses. It is
    /// checked only on poll ticks, so the real wait can run past this by up to a couple of ticks.
    /// </summary>
    public TimeSpan CollapseDelay { get; set; } = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Largest gap in pixels between a window side and the matching work-area side that still
    /// auto-docks when a move ends; a window pushed past that side counts as zero gap.
    /// </summary>
    public int DockDistance { get; set; } = 20;

    /// <summary>
    /// A docked window dropped farther than this from its edge undocks; otherwise it is pinned back
    /// to the edge.
    /// </summary>
    public int UndockDistance { get; set; } = 40;

    /// <summary>
    /// Pixels added around a collapsed window's visible strip to form the reveal zone, which is
    /// then clipped to the work area.
    /// </summary>
    public int TriggerPadding { get; set; } = 2;

    /// <summary>
    /// Chooses the monitor's work area, which leaves out taskbars, instead of its full bounds as
    /// the rectangle windows dock against.
    /// </summary>
    public bool UseWorkArea { get; set; } = true;

    /// <summary>
    /// Turns on size locking during a user move and the cursor-relative position restore at its
    /// end.
    /// </summary>
    public bool SuppressSystemSnap { get; set; } = true;
}

/// <summary>
/// Everything here is static, so one list and two timers serve all enabled windows.
/// </summary>
internal static class EdgeAutoHideHost
{
    /// <summary>
    /// One entry per enabled window, added by Enable and removed by Disable or when the window
    /// closes. Loops over it iterate a ToArray copy, so StateChanged handlers can enable or disable
    /// windows during a pass.
    /// </summary>
    private static readonly List<EdgeWindowState> s_windows = new();
    /// <summary>
    /// How often cursor position, edge validity and collapse timing are checked.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(120);
    /// <summary>
    /// About 60 frames per second while a slide runs.
    /// </summary>
    private static readonly TimeSpan AnimInterval = TimeSpan.FromMilliseconds(16);

    /// <summary>
    /// Created on demand. Disable stops and clears both once the last window is removed, so a later
    /// Enable builds fresh ones.
    /// </summary>
    private static DispatcherTimer? s_pollTimer;
    private static DispatcherTimer? s_animTimer;

    /// <summary>
    /// Raised with the affected window after attach, dock, undock, re-pin and the start of each
    /// slide.
    /// </summary>
    public static event Action<Window>? StateChanged;

    /// <summary>
    /// Calling it again for the same window reuses its state, replaces options only when non-null,
    /// and subscribes the window events only once, guarded by Hooked.
    /// </summary>
    public static void Enable(Window window, EdgeAutoHideOptions? options)
    {
        EdgeWindowState? state = Find(window);
        if (state is null)
        {
            state = new EdgeWindowState { Window = window };
            s_windows.Add(state);
        }

        if (options is not null)
        {
            state.Options = options;
        }

        if (!state.Hooked)
        {
            state.Hooked = true;
            window.SourceInitialized += OnSourceInitialized;
            window.Closed += OnClosed;
        }

        EnsurePolling();

        // Before the window is shown the handle is zero, so attachment waits for
        // SourceInitialized; the Handle check keeps the same HWND from being hooked twice.
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero && state.Handle == IntPtr.Zero)
        {
            AttachHandle(state, handle);
        }
    }

    public static void Disable(Window window)
    {
        EdgeWindowState? state = Find(window);
        if (state is null)
        {
            return;
        }

        window.SourceInitialized -= OnSourceInitialized;
        window.Closed -= OnClosed;

        // A collapsed window is moved back into view first; nothing would reveal it afterwards.
        if (state.Collapsed && NativeMethods.GetWindowRect(state.Handle, out RECT rect))
        {
            MoveTo(state, GetRevealedRect(rect, GetWorkArea(state.Handle, state.Options), state.Edge));
        }

        // Detach clears Handle first, so no tick acts on this state after it leaves the list.
        Detach(state);
        s_windows.Remove(state);

        if (s_windows.Count == 0)
        {
            s_pollTimer?.Stop();
            s_pollTimer = null;
            s_animTimer?.Stop();
            s_animTimer = null;
        }
    }

    /// <summary>
    /// True only once a handle has been attached, not merely after Enable.
    /// </summary>
    public static bool IsEnabled(Window window) =>
        Find(window) is { } state && state.Handle != IntPtr.Zero;

    public static bool IsDocked(Window window) => Find(window)?.Docked == true;

    public static bool IsCollapsed(Window window) => Find(window)?.Collapsed == true;

    /// <summary>
    /// Edge keeps its last docked value after undocking, so pair this with IsDocked; unregistered
    /// windows give Auto.
    /// </summary>
    public static DockEdge GetDockedEdge(Window window) => Find(window)?.Edge ?? DockEdge.Auto;

    public static void DockNow(Window window, DockEdge edge)
    {
        EdgeWindowState? state = Find(window);
        if (state is not null)
        {
            DockNow(state, edge);
        }
    }

    private static EdgeWindowState? Find(Window window) =>
        s_windows.FirstOrDefault(s => s.Window == window);

    #region attachment

    /// <summary>
    /// Completes attachment for windows enabled before they had a handle.
    /// </summary>
    private static void OnSourceInitialized(object? sender, EventArgs e)
    {
        var window = (Window)sender!;
        EdgeWindowState? state = Find(window);
        if (state is null)
        {
            return;
        }

        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero && state.Handle == IntPtr.Zero)
        {
            AttachHandle(state, handle);
        }
    }

    private static void OnClosed(object? sender, EventArgs e)
    {
        if (sender is Window window && Find(window) is { } state)
        {
            Detach(state);
            s_windows.Remove(state);
        }
    }

    private static void AttachHandle(EdgeWindowState state, IntPtr hwnd)
    {
        state.Handle = hwnd;
        state.Source = HwndSource.FromHwnd(hwnd);
        // The lambda captures this window's state, so WindowProc gets it without a lookup. It is
        // kept in state.Hook so RemoveHook receives the same delegate later.
        state.Hook = (IntPtr _, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            WindowProc(state, msg, wParam, lParam);
        state.Source?.AddHook(state.Hook);

        // A fixed edge docks straight away; with Auto the window stays put until a move ends near
        // an edge.
        if (state.Options.Edge != DockEdge.Auto)
        {
            DockNow(state, state.Options.Edge);
        }
        else
        {
            Notify(state);
        }
    }

    /// <summary>
    /// Clearing the flags stops any poll or animation tick from acting on this state. Zeroing
    /// Handle makes IsEnabled false, and clearing Hooked lets a later Enable subscribe the window
    /// events again.
    /// </summary>
    private static void Detach(EdgeWindowState state)
    {
        state.Animating = false;
        state.Docked = false;
        state.Collapsed = false;
        state.InMoveLoop = false;

        if (state.Hook is not null)
        {
            state.Source?.RemoveHook(state.Hook);
            state.Hook = null;
        }

        state.Source = null;
        state.Handle = IntPtr.Zero;
        state.Hooked = false;
    }

    #endregion

    #region message hook

    /// <summary>
    /// Only watches and adjusts messages: it never sets handled and always returns zero, so WPF and
    /// the default procedure still process every message.
    /// </summary>
    private static IntPtr WindowProc(EdgeWindowState state, int msg, IntPtr wParam, IntPtr lParam)
    {
        switch (msg)
        {
            case NativeMethods.WM_ENTERSIZEMOVE:
                state.InMoveLoop = true;
                break;

            case NativeMethods.WM_EXITSIZEMOVE:
                state.InMoveLoop = false;
                // After a captured move, put the window back where the cursor drag placed it
                // if the system moved it somewhere else in the meantime.
                if (state.LockSizeDuringMove
                    && state.Options.SuppressSystemSnap
                    && NativeMethods.GetCursorPos(out POINT cursorEnd)
                    && NativeMethods.GetWindowRect(state.Handle, out RECT current))
                {
                    // The restore spot is the end cursor minus the offset taken when the move
                    // began. With an offset of (40,10) and the cursor ending at (500,300) it is
                    // (460,290), and the window is moved back only if it sits more than 30 px from
                    // there on either axis.
                    int restoreLeft = cursorEnd.X - state.DragOffsetX;
                    int restoreTop = cursorEnd.Y - state.DragOffsetY;
                    if (Math.Abs(current.Left - restoreLeft) > 30
                        || Math.Abs(current.Top - restoreTop) > 30)
                    {
                        NativeMethods.SetWindowPos(
                            state.Handle,
                            IntPtr.Zero,
                            restoreLeft,
                            restoreTop,
                            0,
                            0,
                            NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
                    }
                }

                // Cleared on every move or size loop end, captured or not, before OnMoveFinished
                // makes its docking decision.
                state.LockSizeDuringMove = false;
                OnMoveFinished(state);
                break;

            case NativeMethods.WM_SYSCOMMAND:
                // When a move (SC_MOVE) starts, remember the window size and the cursor offset
                // so that system snapping cannot resize or relocate the window during the drag.
                if (state.Options.SuppressSystemSnap
                    && (wParam.ToInt64() & NativeMethods.SC_MASK) == NativeMethods.SC_MOVE
                    && NativeMethods.GetWindowRect(state.Handle, out RECT windowRect)
                    && NativeMethods.GetCursorPos(out POINT cursor))
                {
                    // These values feed both the size lock in WM_WINDOWPOSCHANGING and the
                    // position restore in WM_EXITSIZEMOVE.
                    state.LockedWidth = windowRect.Width;
                    state.LockedHeight = windowRect.Height;
                    state.DragOffsetX = cursor.X - windowRect.Left;
                    state.DragOffsetY = cursor.Y - windowRect.Top;
                    state.LockSizeDuringMove = true;
                }

                break;

            case NativeMethods.WM_WINDOWPOSCHANGING:
                // While a captured move is in progress, keep the size the window had
                // when the move started.
                if (state.LockSizeDuringMove && state.InMoveLoop)
                {
                    // lParam points at the system's WINDOWPOS, so the struct is copied out, edited
                    // and written back in place. Changes that already carry SWP_NOSIZE are left
                    // untouched.
                    var pos = Marshal.PtrToStructure<WINDOWPOS>(lParam);
                    if ((pos.flags & NativeMethods.SWP_NOSIZE) == 0
                        && (pos.cx != state.LockedWidth || pos.cy != state.LockedHeight))
                    {
                        pos.cx = state.LockedWidth;
                        pos.cy = state.LockedHeight;
                        Marshal.StructureToPtr(pos, lParam, false);
                    }
                }

                break;
        }

        return IntPtr.Zero;
    }

    #endregion

    #region docking logic

    /// <summary>
    /// Runs once per finished move or size loop, after any position restore, so it sees the
    /// window's final rectangle.
    /// </summary>
    private static void OnMoveFinished(EdgeWindowState state)
    {
        if (state.Handle == IntPtr.Zero || !NativeMethods.GetWindowRect(state.Handle, out RECT rect))
        {
            return;
        }

        RECT work = GetWorkArea(state.Handle, state.Options);

        if (state.Docked)
        {
            // A docked window that was dragged far enough away from its edge undocks;
            // otherwise it stays docked.
            if (DistanceFromEdge(rect, work, state.Edge) > state.Options.UndockDistance)
            {
                state.Docked = false;
                state.Collapsed = false;
                Notify(state);
            }
            else
            {
                // The user may have dragged the docked window along the edge - re-pin it
                // to its intended edge while keeping that position along the edge.
                MoveTo(state, GetRevealedRect(rect, work, state.Edge));
                state.Collapsed = false;
                state.MouseOutsideSince = Environment.TickCount64;
                Notify(state);
            }

            return;
        }

        // A fixed Edge is used whatever the distance. With Auto, FindNearestEdge returns Auto when
        // no edge is close enough, and the window stays undocked.
        DockEdge nearest = state.Options.Edge != DockEdge.Auto
            ? state.Options.Edge
            : FindNearestEdge(state.Handle, rect, work, state.Options.DockDistance);

        if (nearest != DockEdge.Auto)
        {
            DockNow(state, nearest);
        }
    }

    /// <summary>
    /// Ignored without a handle, with Auto, or when the edge is not a virtual screen border.
    /// Setting MouseOutsideSince to now starts the collapse countdown at once, unless the next poll
    /// finds the cursor over the window.
    /// </summary>
    private static void DockNow(EdgeWindowState state, DockEdge edge)
    {
        if (state.Handle == IntPtr.Zero || edge == DockEdge.Auto || !IsVirtualDesktopEdge(state.Handle, edge))
        {
            return;
        }

        NativeMethods.GetWindowRect(state.Handle, out RECT rect);
        RECT work = GetWorkArea(state.Handle, state.Options);

        state.Edge = edge;
        state.Docked = true;
        state.Collapsed = false;
        state.MouseOutsideSince = Environment.TickCount64;

        MoveTo(state, GetRevealedRect(rect, work, edge));
        Notify(state);
    }

    /// <summary>
    /// Each docked window that is not being moved or slid takes one path per tick. It undocks if
    /// its edge stopped being a screen border. If collapsed, it reveals when the cursor is in the
    /// trigger zone. Otherwise it runs the collapse countdown.
    /// </summary>
    private static void OnPollTick(object? sender, EventArgs e)
    {
        if (!NativeMethods.GetCursorPos(out POINT cursor))
        {
            return;
        }

        long now = Environment.TickCount64;

        foreach (EdgeWindowState state in s_windows.ToArray())
        {
            if (state.Handle == IntPtr.Zero || !state.Docked || state.InMoveLoop || state.Animating)
            {
                continue;
            }

            if (!NativeMethods.GetWindowRect(state.Handle, out RECT current))
            {
                continue;
            }

            // If the monitor layout changed and this edge is no longer a border of the virtual
            // screen, the window undocks, and a collapsed one is moved back into view.
            if (!IsVirtualDesktopEdge(state.Handle, state.Edge))
            {
                if (state.Collapsed)
                {
                    MoveTo(state, GetRevealedRect(current, GetWorkArea(state.Handle, state.Options), state.Edge));
                }

                state.Docked = false;
                state.Collapsed = false;
                Notify(state);
                continue;
            }

            if (state.Collapsed)
            {
                RECT work = GetWorkArea(state.Handle, state.Options);
                RECT trigger = GetTriggerRect(current, work, state.Options.TriggerPadding);

                if (trigger.Contains(cursor))
                {
                    StartAnimation(state, GetRevealedRect(current, work, state.Edge), collapsed: false);
                }

                continue;
            }

            // Zero in MouseOutsideSince means the cursor has not been seen outside, so hovering
            // cancels any countdown.
            if (current.Contains(cursor))
            {
                state.MouseOutsideSince = 0;
                continue;
            }

            // The first tick outside only records the time; collapse starts on a later tick, once
            // CollapseDelay has passed.
            if (state.MouseOutsideSince == 0)
            {
                state.MouseOutsideSince = now;
            }
            else if (now - state.MouseOutsideSince >= state.Options.CollapseDelay.TotalMilliseconds)
            {
                RECT work = GetWorkArea(state.Handle, state.Options);
                StartAnimation(state, GetCollapsedRect(current, work, state.Edge, state.Options.VisibleThickness), collapsed: true);
            }
        }
    }

    /// <summary>
    /// Collapsed changes when the slide starts, not when it ends, and the poll skips animating
    /// windows, so the new state is acted on only after the slide finishes. A reveal zeroes
    /// MouseOutsideSince, so the countdown restarts on the next tick the cursor is outside.
    /// </summary>
    private static void StartAnimation(EdgeWindowState state, RECT target, bool collapsed)
    {
        if (!NativeMethods.GetWindowRect(state.Handle, out RECT from))
        {
            return;
        }

        state.AnimFrom = from;
        state.AnimTo = target;
        state.AnimStart = Environment.TickCount64;
        state.Animating = true;
        state.Collapsed = collapsed;
        state.MouseOutsideSince = collapsed ? Environment.TickCount64 : 0;

        EnsureAnimTimer();
        Notify(state);
    }

    private static void OnAnimTick(object? sender, EventArgs e)
    {
        long now = Environment.TickCount64;
        bool anyActive = false;

        foreach (EdgeWindowState state in s_windows.ToArray())
        {
            if (!state.Animating || state.Handle == IntPtr.Zero)
            {
                continue;
            }

            // Clamped to 1 ms so the division cannot be by zero. Progress is capped at 1, so the
            // last frame lands exactly on the target.
            double duration = Math.Max(1.0, state.Options.SlideDuration.TotalMilliseconds);
            double progress = Math.Min(1.0, (now - state.AnimStart) / duration);
            // Smoothstep eases in and out: progress 0.25 gives 0.0625×2.5 = 0.15625. Sliding Left
            // from 0 to −297 at that point puts Left at round(−46.40625) = −46.
            double eased = progress * progress * (3.0 - 2.0 * progress); // smoothstep

            int left = (int)Math.Round(state.AnimFrom.Left + (state.AnimTo.Left - state.AnimFrom.Left) * eased);
            int top = (int)Math.Round(state.AnimFrom.Top + (state.AnimTo.Top - state.AnimFrom.Top) * eased);

            // Only the position changes while sliding; the size stays as it was at the start.
            MoveTo(state, new RECT
            {
                Left = left,
                Top = top,
                Right = left + state.AnimFrom.Width,
                Bottom = top + state.AnimFrom.Height
            });

            if (progress >= 1.0)
            {
                state.Animating = false;
            }
            else
            {
                anyActive = true;
            }
        }

        // The timer stops once no slide is still running; StartAnimation restarts it through
        // EnsureAnimTimer.
        if (!anyActive)
        {
            s_animTimer?.Stop();
        }
    }

    private static void EnsurePolling()
    {
        if (s_pollTimer is not null)
        {
            return;
        }

        s_pollTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = PollInterval
        };
        s_pollTimer.Tick += OnPollTick;
        s_pollTimer.Start();
    }

    private static void EnsureAnimTimer()
    {
        if (s_animTimer is null)
        {
            // Render priority keeps slide frames in step with WPF rendering, while polling runs at
            // Normal priority.
            s_animTimer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = AnimInterval
            };
            s_animTimer.Tick += OnAnimTick;
        }

        s_animTimer.Start();
    }

    /// <summary>
    /// SWP_NOSIZE means only Left and Top of rect are used; the window keeps its current size.
    /// </summary>
    private static void MoveTo(EdgeWindowState state, RECT rect)
    {
        NativeMethods.SetWindowPos(
            state.Handle,
            IntPtr.Zero,
            rect.Left,
            rect.Top,
            0,
            0,
            NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOSIZE);
    }

    private static void Notify(EdgeWindowState state) => StateChanged?.Invoke(state.Window);

    #endregion

    #region geometry

    /// <summary>
    /// Pushes all but the visible strip past the work-area side and clamps the other axis into the
    /// work area. With width 300 and thickness 3, a Left dock at work.Left 0 gives Left −297, and a
    /// Right dock at work.Right 1920 gives Left 1917. Any other edge leaves the position unchanged.
    /// </summary>
    private static RECT GetCollapsedRect(RECT current, RECT work, DockEdge edge, int thickness)
    {
        int width = current.Width;
        int height = current.Height;
        int visible = Math.Max(1, Math.Min(thickness, width));

        int left = current.Left;
        int top = current.Top;

        switch (edge)
        {
            case DockEdge.Left:
                left = work.Left - (width - visible);
                top = ClampCrossAxis(current.Top, height, work.Top, work.Bottom);
                break;

            case DockEdge.Right:
                left = work.Right - visible;
                top = ClampCrossAxis(current.Top, height, work.Top, work.Bottom);
                break;

            case DockEdge.Top:
                top = work.Top - (height - Math.Max(1, Math.Min(thickness, height)));
                left = ClampCrossAxis(current.Left, width, work.Left, work.Right);
                break;
        }

        return MakeRect(left, top, width, height);
    }

    /// <summary>
    /// Sets the window flush against the edge inside the work area, with its position along the
    /// edge clamped into range. The size is capped at the work area only to work out the position,
    /// since MoveTo does not resize. Example: Right edge, work.Right 1920, width 300 gives Left
    /// 1620.
    /// </summary>
    private static RECT GetRevealedRect(RECT current, RECT work, DockEdge edge)
    {
        int width = Math.Min(current.Width, Math.Max(1, work.Width));
        int height = Math.Min(current.Height, Math.Max(1, work.Height));

        int left = current.Left;
        int top = current.Top;

        switch (edge)
        {
            case DockEdge.Left:
                left = work.Left;
                top = ClampCrossAxis(current.Top, height, work.Top, work.Bottom);
                break;

            case DockEdge.Right:
                left = work.Right - width;
                top = ClampCrossAxis(current.Top, height, work.Top, work.Bottom);
                break;

            case DockEdge.Top:
                top = work.Top;
                left = ClampCrossAxis(current.Left, width, work.Left, work.Right);
                break;
        }

        return MakeRect(left, top, width, height);
    }

    /// <summary>
    /// For a collapsed window the first intersection is the visible strip. Padding widens it, and
    /// the second intersection cuts off anything beyond the work area, so a strip at x 0..3 with
    /// padding 2 becomes 0..5.
    /// </summary>
    private static RECT GetTriggerRect(RECT windowRect, RECT work, int padding)
    {
        RECT trigger = Intersect(windowRect, work);
        trigger.Left -= padding;
        trigger.Top -= padding;
        trigger.Right += padding;
        trigger.Bottom += padding;

        return Intersect(trigger, work);
    }

    /// <summary>
    /// Each delta is the gap from a window side to the matching work-area side: positive inside,
    /// negative when the window overshoots. Equal scores go to the larger overshoot, so Left at −15
    /// beats Top at 0 even though both score 0. On exact ties the earlier check wins (Left, then
    /// Right, then Top). Returns Auto when no edge qualifies.
    /// </summary>
    private static DockEdge FindNearestEdge(IntPtr handle, RECT rect, RECT work, int distance)
    {
        DockEdge best = DockEdge.Auto;
        int bestScore = int.MaxValue;
        int bestDelta = int.MaxValue;

        void Check(DockEdge edge, int delta)
        {
            if (delta > distance)
            {
                return;
            }

            // Only edges that lie on the border of the virtual screen can be docked to.
            if (!IsVirtualDesktopEdge(handle, edge))
            {
                return;
            }

            int score = Math.Max(delta, 0); // overshooting past the edge counts as zero distance
            if (score < bestScore || (score == bestScore && delta < bestDelta))
            {
                bestScore = score;
                bestDelta = delta;
                best = edge;
            }
        }

        Check(DockEdge.Left, rect.Left - work.Left);
        Check(DockEdge.Right, work.Right - rect.Right);
        Check(DockEdge.Top, rect.Top - work.Top);

        // The bottom edge is not a docking target.
        return best;
    }

    /// <summary>
    /// Uses the same sign convention as FindNearestEdge; any other edge value gives int.MaxValue.
    /// </summary>
    private static int DistanceFromEdge(RECT rect, RECT work, DockEdge edge) =>
        edge switch
        {
            DockEdge.Left => rect.Left - work.Left,
            DockEdge.Right => work.Right - rect.Right,
            DockEdge.Top => rect.Top - work.Top,
            _ => int.MaxValue
        };

    /// <summary>Whether the window's monitor edge on this side is also an edge of the virtual screen.</summary>
    private static bool IsVirtualDesktopEdge(IntPtr handle, DockEdge edge)
    {
        if (edge == DockEdge.Auto)
        {
            return false;
        }

        // Compares full monitor bounds, not work areas. With monitors side by side at x 0..1920
        // and 1920..3840, the virtual screen spans 0..3840, so the left monitor's Right edge fails
        // while both Top edges pass.
        RECT monitor = GetMonitorRect(handle);
        RECT virt = GetVirtualScreenRect();

        return edge switch
        {
            DockEdge.Left => monitor.Left <= virt.Left,
            DockEdge.Right => monitor.Right >= virt.Right,
            DockEdge.Top => monitor.Top <= virt.Top,
            _ => false
        };
    }

    /// <summary>
    /// When the monitor lookup fails it falls back to the virtual screen itself, so every edge test
    /// passes.
    /// </summary>
    private static RECT GetMonitorRect(IntPtr handle)
    {
        IntPtr monitor = NativeMethods.MonitorFromWindow(handle, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        return monitor != IntPtr.Zero && NativeMethods.GetMonitorInfo(monitor, ref info)
            ? info.rcMonitor
            : GetVirtualScreenRect();
    }

    /// <summary>
    /// The metrics give origin and then size, and MakeRect turns them into edges; the origin is
    /// negative when a monitor lies left of or above the primary.
    /// </summary>
    private static RECT GetVirtualScreenRect() => MakeRect(
        NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN));

    /// <summary>
    /// Falls back to the window's own rectangle if the monitor info can't be read.
    /// </summary>
    private static RECT GetWorkArea(IntPtr handle, EdgeAutoHideOptions options)
    {
        IntPtr monitor = NativeMethods.MonitorFromWindow(handle, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };

        if (monitor != IntPtr.Zero && NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            return options.UseWorkArea ? info.rcWork : info.rcMonitor;
        }

        NativeMethods.GetWindowRect(handle, out RECT fallback);
        return fallback;
    }

    /// <summary>
    /// Keeps value..value+size inside min..max, or pins to min when size does not fit. With min 0,
    /// max 1080, size 200 and value 950, end is 880 and the result is 880.
    /// </summary>
    private static int ClampCrossAxis(int value, int size, int min, int max)
    {
        int end = max - size;
        if (end < min)
        {
            return min;
        }

        return Math.Max(min, Math.Min(value, end));
    }

    private static RECT MakeRect(int x, int y, int w, int h) =>
        new() { Left = x, Top = y, Right = x + w, Bottom = y + h };

    /// <summary>
    /// When the rectangles don't overlap, the result has Left past Right or Top past Bottom.
    /// </summary>
    private static RECT Intersect(RECT a, RECT b) => new()
    {
        Left = Math.Max(a.Left, b.Left),
        Top = Math.Max(a.Top, b.Top),
        Right = Math.Min(a.Right, b.Right),
        Bottom = Math.Min(a.Bottom, b.Bottom)
    };

    #endregion
}
