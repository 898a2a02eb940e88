namespace windowsAppProcedureCore.windows.widget
{
    public static class WidgetDialog
    {
        /// <summary>
        /// 页面传来的小组件窗口位置与尺寸。
        /// </summary>
        public class Content_Bounds
        {
            public double x { get; set; }
            public double y { get; set; }
            public double width { get; set; }
            public double height { get; set; }
        }
    }
}
