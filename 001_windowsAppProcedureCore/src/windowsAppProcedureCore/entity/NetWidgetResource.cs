/*
 * Holds one widget resource record with rule, content, version, md5, timing and tag fields.
 */
namespace windowsAppProcedureCore.entity
{
    public class NetWidgetResource
    {
        public int id { get; set; }
        public string matchingRule { get; set; }
        public string content { get; set; }
        public string contentType { get; set; }
        public string tag { get; set; }
        public string type { get; set; }
        public string md5 { get; set; }
        public int pattern { get; set; }
        /// <summary>
        /// Typed as object, so any value fits here, including null or a nested structure; the same
        /// holds for remark.
        /// </summary>
        public object url { get; set; }
        public string versionName { get; set; }
        public int versionCode { get; set; }
        /// <summary>
        /// A long, so values beyond int's limit of about 2.1 billion still fit.
        /// </summary>
        public long updateTime { get; set; }
        public int analysisType { get; set; }
        public string attachWidgetTag { get; set; }
        public string k { get; set; }
        public object remark { get; set; }
        public string resourceId { get; set; }
    }
}
