/*
 * Holds a menu item's title, action, data and notice fields as settable strings, and carries no
 * behavior.
 */
namespace windowsAppProcedureCore.entity
{
    public class MenuEntity
    {
        public string title { get; set; }
        public string action { get; set; }
        public string data { get; set; }
        public string noticeAction { get; set; }
        public string noticeId {  get; set; }

    }

}
