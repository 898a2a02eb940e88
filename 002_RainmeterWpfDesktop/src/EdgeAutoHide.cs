/*
 * Exposes edge docking and auto-hide for WPF windows as a static facade whose members each forward
 * to EdgeAutoHideHost, and defines EdgeWindowState, a mutable record of per-window fields.
 * StateChanged adds and removes handlers directly on the host's event, so the handlers are stored
 * there and receive the affected Window.
 */
using System.Windows;
using System.Windows.Interop;

namespace RainmeterWpfDesktop
{
    /// <summary>Edge-docking and auto-hide behavior.</summary>
    public static class EdgeAutoHide
    {
        public static void Enable(Window window, EdgeAutoHideOptions? options = null)
            => EdgeAutoHideHost.Enable(window, options);

        public static void Disable(Window window)
            => EdgeAutoHideHost.Disable(window);

        public static bool IsEnabled(Window window)
            => EdgeAutoHideHost.IsEnabled(window);

        public static bool IsDocked(Window window)
            => EdgeAutoHideHost.IsDocked(window);

        public static bool IsCollapsed(Window window)
            => EdgeAutoHideHost.IsCollapsed(window);

        public static DockEdge GetDockedEdge(Window window)
            => EdgeAutoHideHost.GetDockedEdge(window);

        public static void DockNow(Window window, DockEdge edge)
            => EdgeAutoHideHost.DockNow(window, edge);

        public static event Action<Window>? StateChanged
        {
            add => EdgeAutoHideHost.StateChanged += value;
            remove => EdgeAutoHideHost.StateChanged -= value;
        }
    }

    internal sealed class EdgeWindowState
    {
        /// <summary>
        /// null! only satisfies the non-nullable declaration; nothing here assigns the window, so
        /// whoever creates the record must set it.
        /// </summary>
        public Window Window = null!;
        public IntPtr Handle;
        /// <summary>
        /// Starts as a fresh options object, so this field is non-null from construction.
        /// </summary>
        public EdgeAutoHideOptions Options = new();
        public DockEdge Edge;
        public bool Docked;
        public bool Collapsed;
        public bool InMoveLoop;
        public bool Animating;
        public NativeMethods.RECT AnimFrom;
        public NativeMethods.RECT AnimTo;
        public long AnimStart;
        public long MouseOutsideSince;
        public HwndSource? Source;
        public HwndSourceHook? Hook;
        public bool Hooked;
        public bool LockSizeDuringMove;
        public int LockedWidth;
        public int LockedHeight;
        public int DragOffsetX;
        public int DragOffsetY;
    }
}
