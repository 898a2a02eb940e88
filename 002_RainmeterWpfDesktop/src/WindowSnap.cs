/*
 * Public entry point for window snapping that forwards enable, disable, status queries and change
 * subscriptions to WindowSnapHost. Also defines the read-only record of a window change passed to
 * subscribers and the per-window state record the host keeps.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace RainmeterWpfDesktop;

public sealed class WindowChangeInfo
{
    /// <summary>
    /// Internal, so only code in this assembly creates these records; all values are fixed at
    /// construction.
    /// </summary>
    internal WindowChangeInfo(
        Window window,
        WindowChangeKind kind,
        WindowChangeSource source,
        Rect bounds,
        Rect previousBounds,
        bool snapped)
    {
        Window = window;
        Kind = kind;
        Source = source;
        Bounds = bounds;
        PreviousBounds = previousBounds;
        Snapped = snapped;
    }

    public Window Window { get; }

    public WindowChangeKind Kind { get; }

    public WindowChangeSource Source { get; }

    public Rect Bounds { get; }

    public Rect PreviousBounds { get; }

    public bool Snapped { get; }

    /// <summary>
    /// Bounds are printed with the 0 format, so coordinates and size appear rounded to whole
    /// numbers.
    /// </summary>
    public override string ToString() =>
        $"{Window?.Title} {Source} {Kind} → [{Bounds.Left:0},{Bounds.Top:0} {Bounds.Width:0}x{Bounds.Height:0}]Snapped={Snapped}";
}

public static class WindowSnap
{
    public static void Enable(Window window, WindowSnapOptions? options = null)
    {
        WindowSnapHost.Enable(window, options);
    }

    public static void Disable(Window window)
    {
        WindowSnapHost.Disable(window);
    }

    public static bool IsEnabled(Window window) => WindowSnapHost.IsEnabled(window);

    /// <summary>
    /// This event has no storage of its own: handlers are added to and removed from
    /// WindowSnapHost.Changed directly.
    /// </summary>
    public static event Action<WindowChangeInfo>? Changed
    {
        add => WindowSnapHost.Changed += value;
        remove => WindowSnapHost.Changed -= value;
    }
}

internal sealed class SnapWindowState
{
    public Window? Window;
    public IntPtr Handle;
    public HwndSource? Source;
    public HwndSourceHook? Hook;
    public bool Hooked;
    /// <summary>
    /// Each new state starts with its own default WindowSnapOptions instance.
    /// </summary>
    public WindowSnapOptions Options = new();
    public bool InSizeMoveLoop;
    public bool SnappedThisLoop;
    public NativeMethods.RECT LoopStartRect;
    public NativeMethods.RECT LastReportedRect;
    public bool HasLastReported;
    public bool PendingReport;
    public bool PendingUserReport;
}
