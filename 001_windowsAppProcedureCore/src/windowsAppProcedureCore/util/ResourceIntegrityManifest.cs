using System;
using System.Collections.Generic;

namespace windowsAppProcedureCore.util
{
    /// <summary>
    /// assets 下随程序发布的每个文件：相对路径 -> MD5。改动 assets 时须同步更新。
    /// </summary>
    public static class ResourceIntegrityManifest
    {
        /// <summary>应用脚本，由原生端校验后注入页面。</summary>
        public const string AppScript = "app.js";

        public static readonly IReadOnlyDictionary<string, string> ExpectedHashes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["index.html"] = "7f43a3fd8ae6692d2fc2997ea4a1ba4a",
                [AppScript] = "ef87c718e091a68e2bf562691812bb3e",
            };
    }
}
