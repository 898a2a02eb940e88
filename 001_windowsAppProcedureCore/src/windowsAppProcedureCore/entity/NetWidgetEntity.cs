/*
 * Holds a widget id, a tag and stored content as strings, with no logic.
 */
namespace windowsAppProcedureCore.entity
{
    public class NetWidgetEntity
    {
        public string widgetId { get; set; }
        public string tag { get; set; }
        public string storageContent { get; set; }
    }
}
