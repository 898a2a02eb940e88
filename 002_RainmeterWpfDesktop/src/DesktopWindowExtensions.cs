using System.Windows;

namespace RainmeterWpfDesktop
{
    /// <summary>
    /// Fluent wrappers; the Enable and Attach methods return the window so calls can be chained.
    /// </summary>
    public static class DesktopWindowExtensions
    {
        /// <summary>Initializes WPF compatibility behavior without changing the window type or style.</summary>
        public static Window AttachDesktopLayer(this Window window, ZOrderMode mode = ZOrderMode.Normal,
            bool hideFromTaskbar = true)
        {
            DesktopLayer.Attach(window, mode, hideFromTaskbar);
            return window;
        }

        /// <summary>Changes a desktop window's z-order mode.</summary>
        public static void SetZOrderMode(this Window window, ZOrderMode mode)
            => DesktopLayer.SetZOrder(window, mode);

        /// <summary>Gets a desktop window's current z-order mode.</summary>
        public static ZOrderMode GetZOrderMode(this Window window)
            => DesktopLayer.GetZOrder(window);

        /// <summary>Returns whether the Win32 window is in the topmost band.</summary>
        public static bool IsInTopmostBand(this Window window)
            => DesktopLayer.IsInTopmostBand(window);

        /// <summary>
        /// Passing null options leaves the choice of settings to EdgeAutoHideHost.
        /// </summary>
        public static Window EnableEdgeAutoHide(this Window window, EdgeAutoHideOptions? options = null)
        {
            EdgeAutoHide.Enable(window, options);
            return window;
        }

        public static void DisableEdgeAutoHide(this Window window) => EdgeAutoHide.Disable(window);
        public static bool IsEdgeAutoHideEnabled(this Window window) => EdgeAutoHide.IsEnabled(window);
        public static bool IsEdgeCollapsed(this Window window) => EdgeAutoHide.IsCollapsed(window);

        /// <summary>
        /// Passing null options leaves the choice of settings to WindowSnapHost.
        /// </summary>
        public static Window EnableWindowSnap(this Window window, WindowSnapOptions? options = null)
        {
            WindowSnap.Enable(window, options);
            return window;
        }

        public static void DisableWindowSnap(this Window window) => WindowSnap.Disable(window);
        public static bool IsWindowSnapEnabled(this Window window) => WindowSnap.IsEnabled(window);

        /// <summary>Applies the current desktop exposure mode again. Call after activating or restoring a topmost window.</summary>
        public static void ReapplyZOrder(this Window window)
            => DesktopLayer.ReapplyZOrder(window);
    }
}
