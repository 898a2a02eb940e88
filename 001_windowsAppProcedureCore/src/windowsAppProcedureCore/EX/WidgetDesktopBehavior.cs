/*
 * Connects a widget window to the desktop layer. Initialize attaches the layer first, then on
 * SourceInitialized applies the Z order, optional edge auto-hide and snapping, reading
 * dialogEntity at that point because it is assigned after construction. SetTopmost and ApplyZOrder
 * work out the window's Z order flags from topmostValue and the widget style config.
 * SetAutoHideSuspended remembers the docked edge in a static dictionary between suspend and
 * resume, and Closed removes the entry.
 */
using System;
using System.Collections.Generic;
using RainmeterWpfDesktop;
using windowsAppProcedure.util;

namespace windowsAppProcedureCore.EX
{
    /// <summary>
    /// 把小组件窗口接入桌面层（RainmeterWpfDesktop）：层级、贴边自动隐藏、拖动吸附。
    /// dialogEntity 在构造之后才设置，所以样式配置等句柄创建后再读。
    /// </summary>
    public static class WidgetDesktopBehavior
    {
        /// <summary>暂停自动隐藏的小组件 -> 暂停前停靠的边。</summary>
        private static readonly Dictionary<MainWindow, DockEdge> SuspendedEdges = new Dictionary<MainWindow, DockEdge>();

        public static void Initialize(MainWindow window)
        {
            // 先挂桌面层，它的 SourceInitialized 处理先于下面的执行，层级才能立即生效
            window.AttachDesktopLayer();
            window.SourceInitialized += (sender, e) =>
            {
                ApplyZOrder(window);
                // If stopAutoHide is already true when the handle is created, auto-hide stays off
                // until a resume enables it.
                if (IsAutoHide(window) && !window.stopAutoHide)
                {
                    window.EnableEdgeAutoHide(new EdgeAutoHideOptions());
                }
                window.EnableWindowSnap();
            };
            // Drops any stored edge so closed windows do not stay in the static dictionary.
            window.Closed += (sender, e) => SuspendedEdges.Remove(window);
        }

        public static void SetTopmost(MainWindow window, bool value)
        {
            window.topmostValue = value;
            ApplyZOrder(window);
        }

        /// <summary>
        /// 层级：置顶或 OBS 模式 -> Topmost，最下方显示 -> Bottom，其余 Normal。
        /// </summary>
        public static void ApplyZOrder(MainWindow window)
        {
            // A missing entity or config counts as false for isObs and bottomMost, so such a
            // window is Normal unless it is topmost.
            var config = window.dialogEntity?.widgetStyleConfig;
            window.isObsModel = config?.isObs == true;
            // Bottom needs all three conditions. With bottomMost true and topmostValue true the
            // result is Topmost, and with topmostValue false and isObs false it is Bottom.
            window.set_bottom_ed = !window.topmostValue && !window.isObsModel && config?.bottomMost == true;
            window.widgetEnabelTopmost = window.topmostValue || window.isObsModel;
            var mode = window.widgetEnabelTopmost ? ZOrderMode.Topmost
                : window.set_bottom_ed ? ZOrderMode.Bottom
                : ZOrderMode.Normal;
            LogUtil.i($"小组件[{window.dialogEntity?.id}] 层级={mode}");
            window.SetZOrderMode(mode);
        }

        /// <summary>
        /// 暂停时展开并保持显示，不再收起；恢复后回到原来停靠的边继续自动隐藏。
        /// </summary>
        public static void SetAutoHideSuspended(MainWindow window, bool suspended)
        {
            // Widgets without autoHideDialog ignore both suspend and resume.
            if (!IsAutoHide(window))
            {
                return;
            }

            if (suspended)
            {
                // If auto-hide is already off, the existing stored edge is left untouched.
                if (!window.IsEdgeAutoHideEnabled())
                {
                    return;
                }
                // Auto records that the window was not docked, so resume will not dock it.
                var edge = EdgeAutoHide.IsDocked(window) ? EdgeAutoHide.GetDockedEdge(window) : DockEdge.Auto;
                if (edge != DockEdge.Auto)
                {
                    EdgeAutoHide.DockNow(window, edge);
                }
                SuspendedEdges[window] = edge;
                window.DisableEdgeAutoHide();
            }
            else
            {
                // A resume with no earlier suspend still re-enables auto-hide.
                SuspendedEdges.Remove(window, out var edge);
                window.EnableEdgeAutoHide(new EdgeAutoHideOptions());
                if (edge != DockEdge.Auto)
                {
                    EdgeAutoHide.DockNow(window, edge);
                }
            }
        }

        private static bool IsAutoHide(MainWindow window)
        {
            return window.dialogEntity?.widgetStyleConfig?.autoHideDialog == true;
        }
    }
}
