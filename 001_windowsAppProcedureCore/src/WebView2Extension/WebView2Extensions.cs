using System.IO;
using System;
using System.Text;
using windowsAppProcedureCore.entity;
using System.Windows;
using windowsAppProcedureCore;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Windows.Controls;
using windowsAppProcedureCore.util;
using static windowsAppProcedureCore.util.FileUtil;
using windowsAppProcedureCore.EX;
using windowsAppProcedure.util;
using System.Drawing;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;
using windowsAppProcedureCore.java;

namespace WebView2Extension
{
    /// <summary>
    /// All state is held in static fields, so every WebView2 in the process shares one integrity
    /// Task and one environment Task.
    /// </summary>
    public static class WebView2Extensions
    {
        // ===== 环境初始化会被资源完整性复用后台执行，但 CoreWebView2.Navigate 始终在校验完成后执行。
        private static readonly object WebView2EnvironmentLock = new();
        /// <summary>
        /// ExecutionAndPublication makes the factory run at most once, even when several threads
        /// read Value together. Failures come back as a FileIntegrityResult rather than as an
        /// exception, so a failed check is cached like a passed one and is never run again in this
        /// process.
        /// </summary>
        private static readonly Lazy<Task<FileIntegrityResult>> sharedResourceIntegrityTask = new(
            CreateResourceIntegrityTask,
            LazyThreadSafetyMode.ExecutionAndPublication
        );

        // ===== 将资源hash校验控制在保守并发范围内（最多两个worker），降低磁盘抖动
        private static readonly int ResourceIntegrityCheckParallelism =
            Math.Clamp(Environment.ProcessorCount, 1, 2);

        /// <summary>
        /// Guarded by WebView2EnvironmentLock. It stays null until the first request, and it is
        /// replaced only when it has faulted or been canceled.
        /// </summary>
        private static Task<CoreWebView2Environment>? sharedWebView2EnvironmentTask;

        /// <summary>
        /// Localized message text holding a {code} placeholder, which callers fill with Replace,
        /// for example "0x0001" in reloadUrl. It is read once, when the class is first used.
        /// </summary>
        public static  string Error_Msg = LocalizationUtility.GetString("LoadContentFailedWithCode");
        
        public static  string Error_Resource_Msg = LocalizationUtility.GetString("ReinstallProgramWithCode");
        /// <summary>
        /// 预热进程级资源完整性校验任务，不阻塞主窗口显示。
        /// 多Tab或多次构造MainWindow时只发起一次校验；失败判定和JS失活仍由页面加载路径负责。
        /// </summary>
        public static void PrewarmResourceIntegrityCheck()
        {
            // When checking is disabled no Task is created here. File requests intercepted in
            // VerifyAndServeLocalFileAsync can still start it later.
            if (!ShouldRunResourceIntegrityCheck())
            {
                return;
            }

            // The first call runs the Lazy factory, which starts Task.Run. Later calls get the
            // same Task back.
            var task = GetResourceIntegrityTask();
            // This only logs and never awaits, so the window that calls it is not held up.
            if (!task.IsCompleted)
            {
                LogUtil.i("资源完整性校验预热已启动（每进程一次）");
                return;
            }

            // A failed check still ends in RanToCompletion because the failure is returned as a
            // result, so this message does not mean the hashes matched.
            if (task.Status == TaskStatus.RanToCompletion)
            {
                LogUtil.i("资源完整性校验预热完成");
            }
        }

        /// <summary>
        /// All three flags must agree: checking is on and neither localhost mode is active.
        /// CheckHtmlFile repeats the two localhost tests inline.
        /// </summary>
        private static bool ShouldRunResourceIntegrityCheck()
        {
            return App.isCheckJsFile
                && !App.isLocalHostWeb
                && !App.isLocalHostWebDebug;
        }

        private static Task<FileIntegrityResult> GetResourceIntegrityTask()
        {
            return sharedResourceIntegrityTask.Value;
        }

        /// <summary>
        /// Factory for the shared Task. The whole check runs on the thread pool and reports failure
        /// both by calling FailClosed and by returning a failed result for later awaiters.
        /// </summary>
        private static Task<FileIntegrityResult> CreateResourceIntegrityTask()
        {
            // ===== 首屏仍通过等待Task保证先校验后Navigate，但校验可与WebView2环境计划并发执行
            return Task.Run(() =>
            {
                long startMs = LogUtil.ElapsedMs;
                // The root is the assets folder next to the executable, and it is resolved inside
                // the task.
                var root = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
                LogUtil.i($"资源完整性校验开始（每进程一次）目录={root} " +
                           $"并发度={ResourceIntegrityCheckParallelism}");
                // The duplicate-name scan runs before hashing. When it finds a duplicate it
                // returns at once, so no hashing is done.
                if (App.isCheckRepetitionFile)
                {
                    var duplicateFile = FileDuplicateChecker.FindDuplicateFile(root);
                    if (duplicateFile != null)
                    {
                        var duplicateResult = FileIntegrityResult.Fail("0x0003", "资源目录存在重复文件名：" + duplicateFile);
                        ResourceIntegrityFailure.FailClosed(duplicateResult.Detail, duplicateResult.ErrorCode);
                        return duplicateResult;
                    }
                }

                // The result carries VerifiedHashes, which VerifyAndServeLocalFileAsync later uses
                // to find the expected hash of each file it serves.
                var result = FileIntegrityChecker.VerifyFileIntegrityWithIndex(
                    root,
                    ResourceIntegrityManifest.ExpectedHashes,
                    ResourceIntegrityCheckParallelism);
                // The duration and the running total are both in milliseconds from
                // LogUtil.ElapsedMs.
                LogUtil.i($"资源完整性校验结束 success={result.Success} " +
                           $"耗时={LogUtil.ElapsedMs - startMs}ms 累计={LogUtil.ElapsedMs}ms");
                if (!result.Success)
                {
                    LogUtil.i("资源完整性校验失败：" + result.Detail);
                    ResourceIntegrityFailure.FailClosed(result.Detail, result.ErrorCode);
                }
                return result;
            });
        }

        /// <summary>
        /// This is the gate before navigation. It returns true at once when checking is disabled.
        /// Otherwise it awaits the shared Task, and on failure it calls FailClosed again and
        /// returns false, so the caller stops before creating the core.
        /// </summary>
        private static async Task<bool> WaitForResourceIntegrityReadyAsync()
        {
            if (!ShouldRunResourceIntegrityCheck())
            {
                return true;
            }

            // ===== 该Task是强引用任务，等待不会受WebView2初始化次数影响。
            long waitStartMs = LogUtil.ElapsedMs;
            // Awaiting a Task that has already completed returns at once, so calling this
            // repeatedly costs nothing after the first check.
            var result = await GetResourceIntegrityTask();
            long waitExtraMs = LogUtil.ElapsedMs - waitStartMs;
            // The log appears only when this call actually had to wait. A Task that was already
            // done usually measures 0 ms.
            if (waitExtraMs > 0L)
            {
                LogUtil.i($"WebView2 等待资源完整性校验完成 等待={waitExtraMs}ms " +
                           $"success={result.Success}");
            }

            if (!result.Success)
            {
                ResourceIntegrityFailure.FailClosed(result.Detail, result.ErrorCode);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 预热WebView2共享运行环境。环境创建本身不导航HTML，可在首个WebView初始化前后台启动，
        /// 真正Navigate仍必须等待资源完整性校验成功。
        /// </summary>
        public static void PrewarmWebView2Environment()
        {
            try
            {
                // Creation starts without being awaited. Any exception raised while starting is
                // only logged, and a failure inside the Task surfaces later to whoever awaits it.
                var task = GetOrCreateWebView2EnvironmentAsync();
                if (!task.IsCompleted)
                {
                    LogUtil.i("WebView2 共享环境预热已启动");
                }
                else if (task.Status == TaskStatus.RanToCompletion)
                {
                    LogUtil.i("WebView2 共享环境预热完成");
                }
            }
            catch (Exception ex)
            {
                LogUtil.i("WebView2 共享环境预热启动失败：" + ex.Message);
            }
        }

        /// <summary>
        /// The lock makes concurrent callers share one creation Task. A Task that is running or has
        /// succeeded is reused. A faulted or canceled one is replaced, so the next caller retries.
        /// For example, a first CreateAsync that throws leaves a faulted Task, and the following
        /// call starts a new CreateAsync.
        /// </summary>
        private static Task<CoreWebView2Environment> GetOrCreateWebView2EnvironmentAsync()
        {
            lock (WebView2EnvironmentLock)
            {
                if (sharedWebView2EnvironmentTask == null
                    || sharedWebView2EnvironmentTask.IsFaulted
                    || sharedWebView2EnvironmentTask.IsCanceled)
                {
                    sharedWebView2EnvironmentTask = CreateWebView2EnvironmentAsync();
                }

                return sharedWebView2EnvironmentTask;
            }
        }

        private static async Task<CoreWebView2Environment> CreateWebView2EnvironmentAsync()
        {
            // A browser argument that enables draggable regions. It is passed on only when
            // dragMode is 1.
            var msWebView2EnableDraggableRegions = "--enable-features=\"msWebView2EnableDraggableRegions\"";
            var options = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = msWebView2EnableDraggableRegions,//启用拖动，同源限制保持开启
            };
            // The user data folder for the environment. initDefaultConfig uses the same folder as
            // the parent of virtualDir.
            var appDataDir = App.getTargetDir();
            // With a local package, the runtime comes from its lib folder. A null path lets
            // WebView2 use the runtime installed on the machine.
            var browserPath = App.isLocalPackage
                ? System.IO.Path.Combine(App.default_Local_Package_dir, "lib")
                : null;
            // Any other dragMode passes null options, so no extra browser arguments are set.
            // dragMode 2 is handled later through IsNonClientRegionSupportEnabled.
            var additionalOptions = App.dragMode == 1 ? options : null;

            // ===== WebView2环境不能被销毁，因此进程级复用同一个创建Task。重复参数也无法改变该环境。
            long environmentStartMs = LogUtil.ElapsedMs;
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(
                    browserPath,
                    appDataDir,
                    additionalOptions);
                LogUtil.i($"WebView2 共享环境创建完成 耗时={LogUtil.ElapsedMs - environmentStartMs}ms 累计={LogUtil.ElapsedMs}ms");
                return environment;
            }
            catch (Exception ex)
            {
                LogUtil.i($"WebView2 共享环境创建失败 耗时={LogUtil.ElapsedMs - environmentStartMs}ms：{ex.Message}");
                // Rethrowing leaves the Task faulted, which is what lets
                // GetOrCreateWebView2EnvironmentAsync replace it on the next call.
                throw;
            }

        }
        public static void reloadUrl(this WebView2 webview, string url, Action<bool, string> callback)
        {
            if (webview != null && webview.CoreWebView2 != null)
                if (url.StartsWith("http"))
                {
                    webview.Source = new Uri(url);
                }
                else
                {
                    if (File.Exists(url.Split('#')[0]))
                    {
                        webview.Source = new Uri("file:///" + url);
                    }
                    else
                    {
                        callback.Invoke(false, Error_Msg.Replace("{code}", "0x0001"));
                    }
                }
            return;
        }
        

        private static int GetFileCount(string path)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            FileInfo[] fs = dirInfo.GetFiles("*", SearchOption.AllDirectories);
            return fs.Length;
        }



        public static void fitlerUrl(this WebView2 webview, Action<bool, string> callback)
        {
            // These are file-name suffixes allowed under /static/md_res/. Any other request under
            // that path is answered with 403.
            string[] whiteList = { "dark.css", "light.css", "github.css", "native.css", "highlight.pack.js", "solidity.min.js", "yul.min.js", "zh_CN.js", "ant.js", "lute.min.js" };
            webview.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            webview.CoreWebView2.WebResourceRequested += (sender, e) =>
            {
                // 获取请求的URL
                var url = e.Request.Uri;
                // The URL is unescaped only when it contains '%'. The decoded form is used for
                // matching and for map keys, while the allow-list test below reads the raw
                // e.Request.Uri.
                if (url.Contains("%"))
                {
                    url = Uri.UnescapeDataString(url);
                }

                // The rest of an icon URL is Base64 text that decodes to a local file path. Image
                // files are returned as they are on disk. Other files get their shell icon
                // converted to PNG.
                if (url.StartsWith("https://virtual_service/icon/"))
                {
                    var time1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var filepath = Base64Encoding.Decode(url.Replace("https://virtual_service/icon/", ""));
                    if (File.Exists(filepath))
                    {

                        // The extension test is case-sensitive, so "photo.PNG" takes the
                        // shell-icon path instead of being returned as is.
                        if (filepath.EndsWith(".png") || filepath.EndsWith(".jpeg") || filepath.EndsWith(".jpg") || filepath.EndsWith(".gif"))
                        {
                            var memoryStream = new MemoryStream(File.ReadAllBytes(filepath));
                            e.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(memoryStream, 200, "OK", "Content-Type: image/*");
                            return;
                        }
                        var bitmap = FileUtil.GetFileIcon(filepath);
                        // When no icon can be obtained the request gets a 403 and no body.
                        if (bitmap == null)
                        {
                            e.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "Content-Type:image/png");
                            return;


                        }
                        var bytes = FileUtil.ConvertImageToBytes(bitmap);
                        var memoryStream1 = new MemoryStream(bytes);
                        
                        var response = webview.CoreWebView2.Environment.CreateWebResourceResponse(memoryStream1, 200, "OK", "Content-Type:image/png");
                        e.Response = response;
                        var time2 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        LogUtil.i("耗时：" + (time2 - time1).ToString());
                        return;
                    }
                    else
                    {
                        LogUtil.i("文件不存在" + filepath);
                        // A missing icon file gets a 403. This branch does not return, so the
                        // request still goes through the lookups below.
                        e.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "Content-Type:image/png");
                    }
                }


                NetWidgetResource? netWidgetResource;
                App.netWidgetResourcesMap.TryGetValue(url, out netWidgetResource);

                if (netWidgetResource != null)
                {

                    // With analysisType 0 the response body is the stored content string, encoded
                    // as UTF-8. With 1 it is a downloaded file, which must pass an MD5 check. Any
                    // other value sets no Response, so the original request goes ahead.
                    if (netWidgetResource.analysisType == 0)
                    {
                        var responseContentString = netWidgetResource.content;
                        var responseContentStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(responseContentString));
                        e.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(responseContentStream, 200, "OK", "Content-Type: " + netWidgetResource.contentType);

                    }
                    else if (netWidgetResource.analysisType == 1)
                    {
                        var base_dir = App.getTargetDir();
                        var fileName = netWidgetResource.tag + "." + netWidgetResource.type;
                        // Example: tag "w1" with type "js" resolves to
                        // <targetDir>/virtualDir/net_widget/resource/w1.js.
                        var path = System.IO.Path.Combine(base_dir, "virtualDir", "net_widget", "resource", fileName);
                        if (File.Exists(path))
                        {
                            var md5 = FileIntegrityChecker.CalculateMD5(path);
                            // The file is served only when its MD5 equals the recorded md5. On a
                            // mismatch or a missing file the page is sent a notice and the
                            // original request goes ahead unchanged.
                            if (md5 == netWidgetResource.md5)
                            {
                                // Script and style files are read as text and encoded again as
                                // UTF-8. Every other type is returned as raw bytes.
                                if (netWidgetResource.type == "js" || netWidgetResource.type == "css")
                                {
                                    var content = File.ReadAllText(path);
                                    var responseContentStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
                                    var response = webview.CoreWebView2.Environment.CreateWebResourceResponse(responseContentStream, 200, "OK", "Content-Type: " + netWidgetResource.contentType);
                                    e.Response = response;
                                    LogUtil.i(url + "网络组件本地资源映射成功" + path);
                                }
                                else
                                {
                                    //以文件流形式映射
                                    var responseContentStream = new MemoryStream(File.ReadAllBytes(path));
                                    var response = webview.CoreWebView2.Environment.CreateWebResourceResponse(responseContentStream, 200, "OK", "Content-Type: " + netWidgetResource.contentType);
                                    e.Response = response;

                                    LogUtil.i(url + "网络组件本地资源映射成功,文件流形式" + path);
                                }

                            }
                            else
                            {
                                // Only the first 8 characters of the expected md5 go into the
                                // notice, so md5 is expected to be at least 8 characters long.
                                var md5_fix = netWidgetResource.md5.Substring(0, 8);
                                App.SendMessageToJavaScript("notice", MainWindow.generalNotice("notice_net_widget_attach_error", new Triple<String, String, String>(netWidgetResource.tag, md5_fix, "0x001")));
                                LogUtil.i("网络组件本地资源映射失败" + path);
                            }
                        }
                        else
                        {
                            var md5_fix = netWidgetResource.md5.Substring(0, 8);
                            App.SendMessageToJavaScript("notice", MainWindow.generalNotice("notice_net_widget_attach_error", new Triple<String, String, String>(netWidgetResource.tag, md5_fix, "0x002")));
                            LogUtil.i("网络组件本地资源映射失败，文件不存在" + path);
                        }
                    }

                }
                else if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    // The deferral keeps the request open after this handler returns.
                    // VerifyAndServeLocalFileAsync sets the Response and completes the deferral in
                    // its finally block. The returned Task is discarded because that method
                    // handles its own exceptions.
                    var deferral = e.GetDeferral();
                    _ = VerifyAndServeLocalFileAsync(webview, e, url, deferral);
                }
                else
                {
                    if (url.Contains("/static/md_res/"))
                    {
                        bool isWhiteListed = false;
                        foreach (var fileName in whiteList)
                        {
                            // EndsWith on the raw URI means a name such as "mydark.css" also
                            // matches "dark.css". Requests outside /static/md_res/ are never
                            // checked here.
                            if (e.Request.Uri.EndsWith(fileName))
                            {
                                isWhiteListed = true;
                                break;
                            }
                        }
                        if (!isWhiteListed)
                        {
                            LogUtil.i("禁止的" + url);
                            e.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "Content-Type: text/plain");
                        }
                    }
                }
            };
        }

        private static async Task VerifyAndServeLocalFileAsync(
            WebView2 webview,
            CoreWebView2WebResourceRequestedEventArgs e,
            string requestUrl,
            CoreWebView2Deferral deferral)
        {
            try
            {
                // 对file资源只返回缓存字节流，不把原file:// URL继续交给WebView2。
                // 这样请求后被替换文件不会加载，而当前异步请求中已经读取并校验的旧字节仍安全返回。
                if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out var requestUri) || !requestUri.IsFile)
                {
                    RejectLocalResource(webview, e, "非法的本地文件地址", "0x0008");
                    return;
                }

                // GetFullPath resolves ".." segments in both paths before the prefix test, so
                // "assets/../secret.txt" is rejected.
                var assetsRoot = Path.GetFullPath(App.ASSETS_PATH);
                var localPath = Path.GetFullPath(requestUri.LocalPath);
                // The trailing separator stops sibling folders from matching. With root
                // C:\app\assets the prefix is "C:\app\assets\", so "C:\app\assets2\a.js" fails,
                // and so does the root folder itself.
                var rootPrefix = assetsRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                 + Path.DirectorySeparatorChar;
                if (!localPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    RejectLocalResource(webview, e, "本地资源路径越界", "0x0008");
                    return;
                }

                // This relative path is used in log messages. TryGetExpectedHash overwrites it
                // with its own form.
                var relativePath = Path.GetRelativePath(assetsRoot, localPath).Replace('\\', '/');
                // A missing file gets a 404 rather than a 403, but it still fails closed.
                if (!File.Exists(localPath))
                {
                    e.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(
                        null,
                        404,
                        "Not Found",
                        "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store");
                    ResourceIntegrityFailure.FailClosed("本地资源不存在：" + relativePath, "0x0007");
                    return;
                }

                // ===== 等待进程级资源完整性校验结果
                long waitStartMs = LogUtil.ElapsedMs;
                var integrityResult = await GetResourceIntegrityTask();
                if (!integrityResult.Success)
                {
                    e.Response = CreateForbiddenResponse(webview, integrityResult.Detail);
                    ResourceIntegrityFailure.FailClosed(
                        integrityResult.Detail,
                        integrityResult.ErrorCode);
                    return;
                }

                // ===== 在单次后台读取内计算hash并复用，不保留首次读取结果导致再次读取
                if (!FileIntegrityChecker.TryGetExpectedHash(
                    assetsRoot,
                    localPath,
                    integrityResult.VerifiedHashes,
                    out relativePath,
                    out var expectedHash))
                {
                    // A file inside the root that is not listed in the verified hashes is refused,
                    // even if it exists.
                    RejectLocalResource(webview, e, "资源未登记在完整性清单中：" + relativePath, "0x0008");
                    return;
                }

                // Reading and hashing happen together on the thread pool. The array that was
                // hashed is the same one served, so there is no second read between the check and
                // the response.
                var file = await Task.Run(() =>
                {
                    var bytes = File.ReadAllBytes(localPath);
                    return (Bytes: bytes, Hash: FileIntegrityChecker.CalculateMD5(bytes));
                });
                var responseBytes = file.Bytes;
                var actualHash = file.Hash;
                // The comparison ignores case, so hex digests in upper or lower case compare
                // equal.
                if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
                {
                    RejectLocalResource(webview, e, "运行时文件哈希不匹配：" + relativePath, "0x0008");
                    return;
                }

                var contentType = GetLocalResourceContentType(localPath);
                // The stream wraps the verified array without copying it. writable: false stops
                // the bytes from being changed through the stream.
                var responseStream = new MemoryStream(responseBytes, writable: false);
                // no-store keeps the response out of the HTTP cache, so a reload comes back
                // through this handler and is verified again.
                var headers = "Content-Type: " + contentType + "\r\nCache-Control: no-store";
                e.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(
                    responseStream,
                    200,
                    "OK",
                    headers);

                // Only requests that took longer than 100 ms, counting the wait for the shared
                // check, are logged.
                if (LogUtil.ElapsedMs - waitStartMs > 100L)
                {
                    LogUtil.i($"本地资源校验耗时={LogUtil.ElapsedMs - waitStartMs}ms 路径={relativePath}");
                }
            }
            catch (Exception ex)
            {
                // Any exception ends as a 403 plus FailClosed. The finally block then completes
                // the deferral on every path, including the early returns; without it the request
                // would stay pending.
                RejectLocalResource(webview, e, "本地资源处理异常：" + ex.Message, "0x0009");
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// The reason goes only to the log. The page gets a 403 with an empty body.
        /// </summary>
        private static CoreWebView2WebResourceResponse CreateForbiddenResponse(WebView2 webview, string reason)
        {
            LogUtil.i("本地资源已拦截：" + reason);
            return webview.CoreWebView2.Environment.CreateWebResourceResponse(
                null,
                403,
                "Forbidden",
                "Content-Type: text/plain; charset=utf-8\r\nCache-Control: no-store");
        }

        /// <summary>
        /// Every local rejection both answers the request and fails closed, in that order.
        /// </summary>
        private static void RejectLocalResource(
            WebView2 webview,
            CoreWebView2WebResourceRequestedEventArgs e,
            string detail,
            string errorCode)
        {
            e.Response = CreateForbiddenResponse(webview, detail);
            ResourceIntegrityFailure.FailClosed(detail, errorCode);
        }

        /// <summary>
        /// The extension is lowercased first, so "Main.JS" maps to text/javascript. An unlisted
        /// extension falls back to application/octet-stream.
        /// </summary>
        private static string GetLocalResourceContentType(string filePath)
        {
            return Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".html" or ".htm" => "text/html; charset=utf-8",
                ".mjs" or ".js" => "text/javascript; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".json" or ".map" => "application/json; charset=utf-8",
                ".txt" => "text/plain; charset=utf-8",
                ".svg" => "image/svg+xml",
                ".png" => "image/png",
                ".jpeg" or ".jpg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".ico" => "image/x-icon",
                ".woff" => "font/woff",
                ".woff2" => "font/woff2",
                ".ttf" => "font/ttf",
                ".eot" => "application/vnd.ms-fontobject",
                _ => "application/octet-stream",
            };
        }



        /// <summary>
        /// Each time the built-in download panel opens it is closed at once. The save dialog set up
        /// in addCustomDownloadFunction takes its place.
        /// </summary>
        public static void hideDefaultDownload(this WebView2 webview)
        {

            webview.CoreWebView2.IsDefaultDownloadDialogOpenChanged += (sender, e) =>
            {
                if (webview.CoreWebView2.IsDefaultDownloadDialogOpen)
                {
                    webview.CoreWebView2.CloseDefaultDownloadDialog();
                }
            };

        }
        /// <summary>
        /// 自定义下载函数
        /// </summary>
        /// <param name="webview"></param>
        public static void addCustomDownloadFunction(this WebView2 webview)
        {

            // Expects SynchronizationContext.Current to be set, meaning the event is raised on the
            // UI thread. A SaveFileDialog is filled in with the suggested path. Cancelling the
            // dialog cancels the download. Confirming sets ResultFilePath and attaches a
            // completion handler.
            webview.CoreWebView2.DownloadStarting += (sender, e) =>
            {
                var deferral = e.GetDeferral();
                // Posting to the SynchronizationContext from CoreWebView2 gives control back to
                // the CoreWebView2 and then raises the event on the UI thread again.
                System.Threading.SynchronizationContext.Current.Post((_) =>
                {
                    // IMPORTANT NOTE: use(i.e. a using statement in C# or a Using block in VB.NET) is
                    // necessary to direct CoreWebView2 to raise the DownloadOperation object. Without it,
                    // the object may not get populated and won't raise the StateChanged event.
                    using (deferral)
                    {

                        Trace.WriteLine("download starting");
                        SaveFileDialog saveFileDialog = new SaveFileDialog();
                        saveFileDialog.Filter = "*.*|*.*";
                        // The dialog opens at the path WebView2 suggests, and the user's choice
                        // replaces it.
                        saveFileDialog.FileName = e.ResultFilePath;
                        LogUtil.i("保存路径" + e.ResultFilePath);
                        if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        {
                            LogUtil.i("下载进度" + e.DownloadOperation?.ToString());
                            e.Cancel = true;
                        }
                        else
                        {
                            e.ResultFilePath = saveFileDialog.FileName;
                            var download = e.DownloadOperation;
                            // 下载真正完成后才记录并在资源管理器中选中文件
                            download.StateChanged += (s, args) =>
                            {
                                if (download.State != CoreWebView2DownloadState.Completed) return;
                                LogUtil.i("文件下载完成：" + download.ResultFilePath);
                                // The path is wrapped in quotes so that paths with spaces select
                                // the right file in Explorer.
                                Process.Start("explorer.exe", "/select,\"" + download.ResultFilePath + "\"");
                            };
                        }

                    }
                }, null);

            };
        }
        /// <summary>
        /// 初始化webview的默认配置
        /// </summary>
        /// <param name="webview"></param>
        /// <param name="isMain"></param>
        /// <param name="url"></param>
        public static async Task initDefaultConfig(this WebView2 webview, bool isMain, string url,
            WebApiObject ob, Action<bool, string> callback)
        {
            // Order matters here: await the shared environment, await the integrity gate, create
            // the core, register every handler and setting, then set Source. Navigation therefore
            // starts only after the check has passed and interception is in place. HasFailed is
            // checked again after each await because another path may have failed closed in the
            // meantime.
            LogUtil.i("加载地址"+url);
            if (ResourceIntegrityFailure.HasFailed)
            {
                LogUtil.i("资源完整性已失败，跳过新的 WebView2 初始化");
                return;
            }
            // Initialization runs only on a fresh control. A control that already has a core or a
            // Source just logs at the else branch.
            if (webview.CoreWebView2 == null && webview.Source == null)
            {
                var appDataDir = App.getTargetDir();

                long environmentWaitStartMs = LogUtil.ElapsedMs;
                // If environment creation failed, this await throws and the exception reaches the
                // caller. The next call then retries, because the faulted Task gets replaced.
                var webView2Environment = await GetOrCreateWebView2EnvironmentAsync();
                LogUtil.i($"WebView2 共享环境就绪 等待={LogUtil.ElapsedMs - environmentWaitStartMs}ms 累计={LogUtil.ElapsedMs}ms");
                if (ResourceIntegrityFailure.HasFailed)
                {
                    LogUtil.i("资源完整性已失败，取消当前 WebView2 核心初始化");
                    return;
                }

                // ===== 环境可复用，但Navigate不可复用。页面请求、资源请求和外部监听器都会等待这个屏障。
                if (!await WaitForResourceIntegrityReadyAsync())
                {
                    return;
                }
                if (ResourceIntegrityFailure.HasFailed)
                {
                    LogUtil.i("资源完整性失败，停止创建 WebView2 核心");
                    return;
                }

                webview.DefaultBackgroundColor = Color.Transparent;
                // Checked again after the awaits, since another call on this control could have
                // started initialization while this one was waiting.
                if (webview.CoreWebView2 == null && webview.Source == null)
                {

                    // Every control is built on the shared environment, so they all use the same
                    // user data folder and browser arguments.
                    await webview.EnsureCoreWebView2Async(webView2Environment);
                    LogUtil.i($"CoreWebView2 就绪 累计={LogUtil.ElapsedMs}ms");
                    var virtualDir = System.IO.Path.Combine(appDataDir, "virtualDir");
                        
                    // The folder is created first so that the "virtual" host mapping below points
                    // to a folder that exists.
                    if (!Directory.Exists(virtualDir))
                    {
                        Directory.CreateDirectory(virtualDir);
                    }

                    // Download handling and the request filter are attached before any navigation,
                    // so even the first page's requests go through fitlerUrl.
                    hideDefaultDownload(webview);
                    addCustomDownloadFunction(webview);
                    fitlerUrl(webview, (success, msg) =>
                    {
                        callback?.Invoke(success, msg);
                    });
                    // Maps the "virtual" host name to virtualDir. Allow lets pages of any origin
                    // load from it.
                    webview.CoreWebView2.SetVirtualHostNameToFolderMapping("virtual", virtualDir,
                        CoreWebView2HostResourceAccessKind.Allow);
                    
                    //使127.0.0.1可访问
                    //允许访问本地文件
                    if (App.is_127_0_0_1)
                    {
                        var localPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "assets");
                        webview.CoreWebView2.SetVirtualHostNameToFolderMapping("127.0.0.1", localPath,
                            CoreWebView2HostResourceAccessKind.Allow);
                    }


                    // Reports success of the setup, before navigation. The NavigationCompleted
                    // handlers added below report again for each page load.
                    callback?.Invoke(true, "");
                    //等待核心加载成功
                    int waitCount = 0;
                    // Once EnsureCoreWebView2Async has completed, CoreWebView2 is normally set, so
                    // this loop usually runs zero times. If it ran 3 times, the warning would show
                    // about 300 ms.
                    while (webview.CoreWebView2 == null)
                    {
                        waitCount++;
                        LogUtil.i("开始等待");
                        await Task.Delay(100);
                    }
                    if (waitCount > 0)
                    {
                        LogUtil.w($"WebView2 初始化轮询等待了 {waitCount} 次（约 {waitCount * 100}ms）");
                    }


                    // Runs in every new document before the page's own scripts, so pages can use
                    // the global myApi instead of the longer hostObjects path.
                    await webview.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                        "var myApi= window.chrome.webview.hostObjects.myApi;");
                    webview.CoreWebView2.AddHostObjectToScript("myApi", ob);

                    // ===== 通过 loader 桥接加载 app.js，桥接响应体来自脚本内容缓存。
                    if (App.useScriptLoader)
                    {
                        // The filter covers only the app.js URL that the injected loader requests.
                        // The handler answers from GlobalUtil.GetOrLoadScriptCode with no-store.
                        // If the script is null it sets nothing and the request goes ahead.
                        webview.CoreWebView2.AddWebResourceRequestedFilter(
                            "https://app.zendatro.local/app.js",
                            CoreWebView2WebResourceContext.All);
                        webview.CoreWebView2.WebResourceRequested += (sender, e) =>
                        {
                            if (e.Request.Uri == null
                                || !e.Request.Uri.StartsWith("https://app.zendatro.local/app.js", StringComparison.OrdinalIgnoreCase))
                            {
                                return;
                            }
                            var scriptCode = GlobalUtil.GetOrLoadScriptCode();
                            if (scriptCode == null)
                            {
                                return;   // 等同目录网络资源拦截的「落空放行」语义
                            }
                            long startMs = LogUtil.ElapsedMs;
                            var stream = new MemoryStream(
                                System.Text.Encoding.UTF8.GetBytes(scriptCode));
                            e.Response = webview.CoreWebView2.Environment.CreateWebResourceResponse(
                                stream,
                                200,
                                "OK",
                                "Content-Type: application/javascript; charset=utf-8\r\nCache-Control: no-store");
                            LogUtil.i($"loader 提供脚本 长度={scriptCode.Length} 耗时={LogUtil.ElapsedMs - startMs}ms 累计={LogUtil.ElapsedMs}ms");
                        };
                    }

                    // For each iframe: its navigations are limited to about:srcdoc, about:blank
                    // and URLs listed in iframeIpWidgetEntityMap, and the others are canceled with
                    // a toast. A frame whose name is longer than 2 characters and appears in
                    // netWidgetEntityMap gets myApi for every origin.
                    webview.CoreWebView2.FrameCreated += ((sender, args) =>
                    {
                        var frameName = args.Frame.Name;
                        LogUtil.d("iframe加载" + frameName);
                        //iframe的跳转策略
                        args.Frame.NavigationStarting += (i, e) =>
                        {
                            //执行跳转前的操作
                            var iframeSrc = e.Uri;
                            LogUtil.d("当前iframe加载的地址" + iframeSrc);
                            NetWidgetEntity? iframeWidgetEntity;
                            App.iframeIpWidgetEntityMap.TryGetValue(iframeSrc, out iframeWidgetEntity);
                            // The URL has to match a map key exactly. A difference in query or
                            // fragment cancels the navigation.
                            if (!iframeSrc.Equals("about:srcdoc") && !iframeSrc.Equals("about:blank") && iframeWidgetEntity == null)
                            {
                                e.Cancel = true;

                                new ToastContentBuilder()
                                    .AddText(LocalizationUtility.GetString("Prompt"))
                                    .AddText(LocalizationUtility.GetString("ContentLoadFailed"))
                                    .Show();
                            }
                        };

                        LogUtil.i("创建iframe-->" + frameName);
                        // Names of 2 characters or fewer, such as "ab", are never looked up, so
                        // those frames get no host object.
                        if (frameName != null && frameName.Length > 2)
                        {
                            NetWidgetEntity? netWidgetEntity;
                            App.netWidgetEntityMap.TryGetValue(frameName, out netWidgetEntity);
                            if (netWidgetEntity != null)
                            {
                                //有组件
                                LogUtil.i(frameName + "注册接口");
                                String[]? allowedOrigins = { "*" };
                                args.Frame.AddHostObjectToScript("myApi", ob, allowedOrigins);
                            }
                            else
                            {
                                LogUtil.i(frameName + "未找到组件，无法注册");
                            }
                        }
                        else
                        {
                            LogUtil.i("无名称 未找到组件，无法注册");
                        }
                    });
                    var webviewSettings = webview.CoreWebView2.Settings;
                    // Outside debug builds, accelerator keys, DevTools and the default alert and
                    // confirm dialogs are turned off.
                    if (App.isDebug == false)
                    {
                        webviewSettings.AreBrowserAcceleratorKeysEnabled = false;
                        webviewSettings.AreDevToolsEnabled = false;
                        webviewSettings.AreDefaultScriptDialogsEnabled = false;
                    }

                    // dragMode 2 turns on non-client region support in the settings. dragMode 1
                    // gets its dragging from the browser argument given to the environment.
                    if (App.dragMode == 2)
                    {
                        webviewSettings.IsNonClientRegionSupportEnabled = true;
                    }

                    webviewSettings.IsZoomControlEnabled = false;
                    webviewSettings.IsPasswordAutosaveEnabled = false;
                    webviewSettings.AreDefaultContextMenusEnabled = false;
                    webviewSettings.IsStatusBarEnabled = false;
                    //HTML disable popups
                    //In the newWindow event, put args.Handled = true to prevent the window from opening
                    webview.CoreWebView2.NewWindowRequested += ((sender, args) =>
                    {
                        args.Handled = true;
                    });
                    webview.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    // Registered before navigation, so the first load's result also reaches the
                    // callback.
                    CustomErrorHandler(webview, callback);

                    // The last gate before the load-time injection hook is attached and Source is
                    // set.
                    if (ResourceIntegrityFailure.HasFailed)
                    {
                        LogUtil.i("资源完整性已失败，取消当前页面加载");
                        return;
                    }

                    // App.isCheckJsFile支持正常的远程网络检查
                    CheckHtmlFile(webview, App.isCheckJsFile, App.isLocalWeb, App.isLocalHostWeb || App.isLocalHostWebDebug,
                        App.is_127_0_0_1, (success, msg) =>
                        {
                            callback?.Invoke(success, msg);
                        });

                    // The same URL rules as reloadUrl apply, but a missing file reports code
                    // 0x0002.
                    if (url.StartsWith("http"))
                    {
                        webview.Source = new Uri(url);
                    }
                    else if (File.Exists(url.Split('#')[0]))
                    {
                        webview.Source = new Uri("file:///" + url);
                    }
                    else
                    {
                        callback?.Invoke(false, Error_Msg.Replace("{code}", "0x0002"));
                    }

                    // Logs each top-level navigation URI. It is separate from the interception and
                    // the iframe rules.
                    webview.NavigationStarting += (sender, e) =>
                    {
                        LogUtil.i("当前加载的地址" + e.Uri);
                    };
                }
            }
            else
            {
                // Reached when the control already had a core or a Source, so nothing is
                // initialized again.
                LogUtil.i("CoreWebView2 或 Source 未初始化");
            }
        }
        //CheckHtmlFile要在webview.Source = new Uri(url)之前加

        //isCheckJsFile拦截所有加载
        //isLocalWeb是为了本地文件访问，不然不能保证拦截正对file符合web的打包类型
        //isLocalHostWeb是为了服务器方式访问，不然不能保证拦截正对加载符合web的打包类型
        public static void CheckHtmlFile(this WebView2 webview, Boolean isCheckJsFile, Boolean isLocalWeb,
            Boolean isLocalHostWeb, Boolean is_127_0_0_1, Action<bool, string> callback)
        {
            // Runs after every completed top-level navigation, so a reload injects the script
            // again. The gating reads the App localhost flags directly, not the isLocalHostWeb
            // parameter.
            webview.NavigationCompleted += async (sender, e) =>
            {
                LogUtil.Mark("文档加载完成 " + webview.Source?.Fragment);
                if (isCheckJsFile && !App.isLocalHostWeb && !App.isLocalHostWebDebug)
                {
                    long waitStartMs = LogUtil.ElapsedMs;
                    var result = await GetResourceIntegrityTask();
                    long waitExtraMs = LogUtil.ElapsedMs - waitStartMs;
                    // Logs only when it had to wait or the check failed. A completed, passing
                    // check stays quiet.
                    if (waitExtraMs > 0L || !result.Success)
                    {
                        LogUtil.i($"复用资源完整性校验结果 success={result.Success} " +
                                   $"等待={waitExtraMs}ms 累计={LogUtil.ElapsedMs}ms");
                    }
                    if (!result.Success)
                    {
                        ResourceIntegrityFailure.FailClosed(result.Detail, result.ErrorCode);
                        return;
                    }


                    // The non-short-circuit | evaluates both sides but gives the same result as
                    // ||. Injection happens for local-file pages outside localhost mode, or
                    // whenever is_127_0_0_1 is set.
                    if ((isLocalWeb && !isLocalHostWeb) | is_127_0_0_1)
                    {
                        await InjectAppScriptAsync(webview, callback);
                    }
                }
            };
        }

        /// <summary>
        /// The script is loaded even in loader mode, so that a missing script reports code 0x0005
        /// in either mode. When integrity has already failed, it returns without calling the
        /// callback.
        /// </summary>
        private static async Task InjectAppScriptAsync(WebView2 webview, Action<bool, string>? callback)
        {
            var script = GlobalUtil.GetOrLoadScriptCode();
            if (script == null)
            {
                if (ResourceIntegrityFailure.HasFailed)
                {
                    return;
                }
                callback?.Invoke(false, Error_Msg.Replace("{code}", "0x0005"));
                return;
            }

            long startMs = LogUtil.ElapsedMs;
            if (App.useScriptLoader)
            {
                // ===== 极小 loader：只注入一条短 JS，运行时从虚拟主机加载 app.js。
                var src = "https://app.zendatro.local/app.js";
                // async=false makes the dynamically added script run in insertion order instead of
                // whenever it finishes loading. Its request is answered by the app.js handler
                // registered in initDefaultConfig.
                var loader = "(function(){" +
                             "var s=document.createElement('script');"
                             + "s.async=false;"
                             + $"s.src='{src}';"
                             + "document.head.appendChild(s);"
                             + "})();";
                await webview.CoreWebView2.ExecuteScriptAsync(loader);
                LogUtil.i($"注入 loader 耗时={LogUtil.ElapsedMs - startMs}ms 累计={LogUtil.ElapsedMs}ms");
            }
            else
            {
                // Without the loader, the whole script text is sent in one ExecuteScriptAsync
                // call.
                await webview.CoreWebView2.ExecuteScriptAsync(script);
                LogUtil.i($"注入脚本完成(整串) 耗时={LogUtil.ElapsedMs - startMs}ms 脚本长度={script.Length} 累计={LogUtil.ElapsedMs}ms");
            }
        }

        /// <summary>
        /// Does nothing unless the core exists. After that, every navigation result reaches the
        /// callback: success gives ContentLoadSuccess, and a failure gives a message chosen from
        /// WebErrorStatus. Timeouts, the four certificate statuses, and aborted or reset
        /// connections each have their own message.
        /// </summary>
        public static void CustomErrorHandler(this WebView2 webView, Action<bool, string> callback)
        {
            if (webView != null && webView.CoreWebView2 != null)
            {
                webView.NavigationCompleted += (sender, e) =>
                {
                    if (!e.IsSuccess)
                    {
                        CoreWebView2WebErrorStatus status = e.WebErrorStatus;
                        if (status == CoreWebView2WebErrorStatus.Timeout)
                        {
                            callback?.Invoke(false, LocalizationUtility.GetString("ConnectionTimeout"));
                        }
                        else if (status == CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect ||
                                 status == CoreWebView2WebErrorStatus.CertificateExpired ||
                                 status == CoreWebView2WebErrorStatus.CertificateRevoked ||
                                 status == CoreWebView2WebErrorStatus.CertificateIsInvalid)
                        {
                            callback?.Invoke(false, LocalizationUtility.GetString("CertificateError"));
                        }
                        else if (status == CoreWebView2WebErrorStatus.ConnectionAborted ||
                                 status == CoreWebView2WebErrorStatus.ConnectionReset)
                        {
                            callback?.Invoke(false, LocalizationUtility.GetString("NoResponseError"));
                        }
                        else
                        {
                            // Any other error is reported as GeneralError when a network
                            // connection is available, and as NoNetwork when none is.
                            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                            {
                                callback?.Invoke(false, LocalizationUtility.GetString("GeneralError"));
                            }
                            else
                            {
                                callback?.Invoke(false, LocalizationUtility.GetString("NoNetwork"));
                            }

                        }
                    }
                    else
                    {
                        callback?.Invoke(true, LocalizationUtility.GetString("ContentLoadSuccess"));
                    }
                };
            }
        }
    }
}
