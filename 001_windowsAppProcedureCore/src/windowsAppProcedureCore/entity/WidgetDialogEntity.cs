/*
 * Groups a widget dialog's id, title, style settings and content bounds; the title starts as an
 * empty string rather than null.
 */
using System.Windows;
using static windowsAppProcedureCore.windows.widget.WidgetDialog;

namespace windowsAppProcedureCore.entity
{
    public class WidgetDialogEntity
    {
        public string id { get; set; }
        public Widgetstyleconfig widgetStyleConfig { get; set; }
        public string title { get; set; } = string.Empty;

        public Content_Bounds content_bounds { get; set;}
    }
}
