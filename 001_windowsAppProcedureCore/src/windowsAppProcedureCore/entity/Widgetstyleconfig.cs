/*
 * Holds a widget's display settings: colors, scale, section heights, and toggles for acrylic,
 * shadows, tabs, layout and window behavior; joinDesktop, bottomMost and isObs are nullable, so
 * null stays distinct from false.
 */
using windowsAppProcedureCore.util;
using static windowsAppProcedureCore.windows.widget.WidgetDialog;

namespace windowsAppProcedureCore.entity
{
    public class Widgetstyleconfig
    {
        //允许修改小部件数量
        public bool changeWidgetNumber { get; set; }

        //字体颜色
        public string fontColor { get; set; }

        //背景颜色
        public string bgColor { get; set; }

        //锁定小部件增删改查
        public bool lockWidgetDialog { get; set; }

        //在任务栏隐藏小部件
        public bool showWidgetDialog { get; set; }

        // 是否圆角
        public bool radius { get; set; }

        // 小部件窗口伸缩比例
        public float widgetScale { get; set; }

        /// <summary>
        /// Heights are plain ints, so an unset height reads 0, just as unset bools read false and
        /// widgetScale reads 0.
        /// </summary>
        public int widgetNodeHeight { get; set; }

        public int widgetTodoHeight { get; set; }

        public int countDownListHeight { get; set; }
        
        /// <summary>
        /// Like the heights above, no range is enforced here, so negative values are stored as
        /// given.
        /// </summary>
        public int markdownNodeHeight { get; set; }

        // 是否开启windows亚克力模式
        public bool acrylic { get; set; }

        // 是否开启文本阴影
        public bool textShadow { get; set; }

        // 是否开启标签模式
        public bool tabMode { get; set; }

        // 图层样式
        public int layoutStyle { get; set; }

        // 自动隐藏页面
        public bool autoHideDialog { get; set; }

        // 隐藏小部件标题
        public bool hideWidgetTitle { get; set; }

        // 加入桌面
        public bool? joinDesktop { get; set; }

        // 最下方显示
        public bool? bottomMost { get; set; }

        // obs总置顶
        public bool? isObs { get; set; }
    }
}
