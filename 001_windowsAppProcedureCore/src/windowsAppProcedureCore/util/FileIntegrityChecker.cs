/*
 * Checks shipped asset files against a manifest of relative path to MD5, hashing in parallel. It
 * returns a FileIntegrityResult holding either the first failure or every verified path and hash.
 * TryGetExpectedHash later maps a local file back to its manifest key and looks it up in that
 * verified map. FileDuplicateChecker separately scans a folder tree for a repeated file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace windowsAppProcedureCore.util
{
    /// <summary>
    /// 资源完整性校验结果；成功时 VerifiedHashes 为通过校验的 相对路径 -> 哈希。
    /// </summary>
    public class FileIntegrityResult
    {
        public bool Success { get; private set; }
        /// <summary>
        /// The empty-string defaults mean a success has empty Detail and ErrorCode, and a failure
        /// keeps an empty VerifiedHashes map.
        /// </summary>
        public string Detail { get; private set; } = string.Empty;
        public string ErrorCode { get; private set; } = string.Empty;
        public IReadOnlyDictionary<string, string> VerifiedHashes { get; private set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static FileIntegrityResult Succeed(IReadOnlyDictionary<string, string> verifiedHashes)
        {
            return new FileIntegrityResult { Success = true, VerifiedHashes = verifiedHashes };
        }

        public static FileIntegrityResult Fail(string errorCode, string detail)
        {
            return new FileIntegrityResult { Success = false, ErrorCode = errorCode, Detail = detail };
        }
    }

    public static class FileIntegrityChecker
    {
        /// <summary>资源文件缺失。</summary>
        public const string ErrorMissingFile = "0x0004";

        /// <summary>资源文件哈希不符。</summary>
        public const string ErrorHashMismatch = "0x0006";

        /// <summary>
        /// 按清单逐个计算 root 下文件的哈希，最多 parallelism 个同时进行；
        /// 第一个缺失或被修改的文件即判定失败，Detail 带相对路径。
        /// </summary>
        public static FileIntegrityResult VerifyFileIntegrityWithIndex(string root,
            IReadOnlyDictionary<string, string> expectedHashes, int parallelism)
        {
            // Keys are compared ignoring case, so later lookups by relative path match whatever
            // casing Windows returns.
            var verified = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            FileIntegrityResult failure = null;
            // One lock guards both the verified map and the failure field, because iterations run
            // on several threads.
            var gate = new object();
            // Math.Max maps 0 or any negative value, including -1, to 1 worker instead of the
            // unbounded default.
            Parallel.ForEach(expectedHashes, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallelism) },
                (entry, loop) =>
                {
                    // Manifest keys use '/'. For example, "js/app.js" becomes root\js\app.js.
                    var path = Path.Combine(root, entry.Key.Replace('/', Path.DirectorySeparatorChar));
                    FileIntegrityResult fail = null;
                    string actual = null;
                    if (!File.Exists(path))
                    {
                        fail = FileIntegrityResult.Fail(ErrorMissingFile, "资源文件缺失：" + entry.Key);
                    }
                    else
                    {
                        // Hashing happens outside the lock, so files are read concurrently. Only
                        // the bookkeeping is serialized.
                        actual = CalculateMD5(path);
                        if (!string.Equals(actual, entry.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            fail = FileIntegrityResult.Fail(ErrorHashMismatch, "资源文件哈希不匹配：" + entry.Key);
                        }
                    }

                    lock (gate)
                    {
                        if (fail != null)
                        {
                            // Stop prevents new iterations, but ones already running can still
                            // fail. ??= keeps whichever failure reached the lock first, which
                            // depends on timing, not manifest order.
                            failure ??= fail;
                            loop.Stop();
                        }
                        else
                        {
                            verified[entry.Key] = actual;
                        }
                    }
                });
            // On failure the partly filled verified map is discarded.
            return failure ?? FileIntegrityResult.Succeed(verified);
        }

        /// <summary>文件 MD5，32 位小写十六进制。</summary>
        public static string CalculateMD5(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            // Gives 32 lowercase hex characters. Callers compare ignoring case anyway.
            return Convert.ToHexStringLower(MD5.HashData(stream));
        }

        public static string CalculateMD5(byte[] bytes)
        {
            return Convert.ToHexStringLower(MD5.HashData(bytes));
        }

        /// <summary>
        /// 取 localPath 相对 root 的路径（'/' 分隔）及其已校验哈希；未登记的文件返回 false。
        /// </summary>
        public static bool TryGetExpectedHash(string root, string localPath,
            IReadOnlyDictionary<string, string> verifiedHashes, out string relativePath, out string expectedHash)
        {
            // Turns the path into manifest key form. For example, root C:\a\assets and file
            // C:\a\assets\js\x.js give "js/x.js". A file outside root produces a "../" path that
            // is never a key.
            relativePath = Path.GetRelativePath(root, localPath).Replace('\\', '/');
            return verifiedHashes.TryGetValue(relativePath, out expectedHash);
        }
    }

    public static class FileDuplicateChecker
    {
        /// <summary>
        /// root 下任意位置出现两次的文件名；没有时返回 null。
        /// </summary>
        public static string FindDuplicateFile(string root)
        {
            // A missing root returns null, the same as finding no duplicate.
            if (!Directory.Exists(root))
            {
                return null;
            }
            // Names are compared ignoring case, so "A.js" and "a.js" in different folders count as
            // a duplicate. The one returned is whichever the enumeration reaches second.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var name = Path.GetFileName(file);
                if (!names.Add(name))
                {
                    return name;
                }
            }
            return null;
        }
    }
}
