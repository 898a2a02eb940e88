/*
 * Per-window settings read by WindowSnapHost: snap radius (12 by default, floored at 1), which
 * lines count as targets, when snapping applies, whether code-driven changes are reported, and a
 * per-window change callback.
 */
using System;
using System.Windows;

namespace RainmeterWpfDesktop;

public sealed class WindowSnapOptions
{
    public int SnapDistance { get; set; } = 12;

    public bool SnapToScreenEdges { get; set; } = true;

    public bool SnapToScreenCenters { get; set; } = true;

    public bool SnapToOtherWindows { get; set; } = true;

    public bool SnapWhileMoving { get; set; } = true;

    public bool SnapWhileResizing { get; set; } = true;

    public bool SnapOnRelease { get; set; }

    public bool ReportProgrammaticChanges { get; set; } = true;

    public Action<WindowChangeInfo>? Changed { get; set; }
}
