/*
 * Loads the embedded Strings resources once into a static ResourceSet and returns a key's text,
 * falling back to the key itself.
 */
using System.Resources;

namespace windowsAppProcedureCore.util
{
    /// <summary>
    /// 界面文字，取自 Resources/Strings.resx。
    /// </summary>
    public static class LocalizationUtility
    {
        private static readonly ResourceSet Strings = new ResourceSet(
            typeof(LocalizationUtility).Assembly.GetManifestResourceStream("windowsAppProcedureCore.Resources.Strings.resources"));

        /// <summary>取不到时返回 key 本身。</summary>
        public static string GetString(string key)
        {
            return Strings.GetString(key) ?? key;
        }
    }
}
