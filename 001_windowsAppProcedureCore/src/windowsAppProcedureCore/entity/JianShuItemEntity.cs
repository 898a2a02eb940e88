/*
 * Plain data holder for one listed item: a number plus string fields for type, title, writer,
 * time, link, remark and platform, with no logic.
 */
namespace windowsAppProcedureCore.entity
{
    public class JianShuItemEntity
    {
        public int jianshuNumber { get; set; }
        public string jianshuType { get; set; }
        public string jianshuTitle { get; set; }
        public string jianshuWriter { get; set; }
        public string jianshuTime { get; set; }
        public string jianshuUrl { get; set; }
        public string jianshuRemark { get; set; }
        public string platform { get; set; }
    }
}
