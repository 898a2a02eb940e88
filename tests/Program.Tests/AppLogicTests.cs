using System.Text;
using System.Text.RegularExpressions;
using windowsAppProcedureCore.util;
using Xunit;

namespace Program.Tests;

/// <summary>
/// 应用中不需要窗口的逻辑：文件工具、资源完整性校验、界面文字。
/// </summary>
public class AppLogicTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("program-tests-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Write(string relativePath, string content)
    {
        var path = Path.Combine(dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void FileListingsFollowThePatternIntoSubfoldersAndPutFoldersFirst()
    {
        Write("a.md", "1");
        Write("notes/b.md", "22");
        Write("notes/c.txt", "3");

        var markdown = FileUtil.getFileInformation(dir, "*.md");
        Assert.Equal(new[] { "a.md", "b.md" }, markdown.Select(f => f.fileName).OrderBy(n => n));
        Assert.Equal(2, markdown.Single(f => f.fileName == "b.md").fileSize);
        Assert.Equal(2, FileUtil.GetMarkdownFilePaths(dir, "*.md").Count);

        var entries = FileUtil.getDirectoriesAndFiles(dir);
        Assert.Equal(new[] { false, true }, entries.Select(e => e.isFile));
        Assert.Equal(new[] { "notes", "a.md" }, entries.Select(e => e.name));
    }

    [Fact]
    public void MissingFileReadsAsNull()
    {
        Assert.Null(FileUtil.ReadTextFile(Path.Combine(dir, "missing.txt")));
        Assert.Equal("内容", FileUtil.ReadTextFile(Write("present.txt", "内容")));
    }

    [Fact]
    public void CopyImageFilesTakesOnlyImageExtensionsInAnyCaseFromAllSubfolders()
    {
        Write("src/a.PNG", "a");
        Write("src/deep/b.jpg", "b");
        Write("src/c.bmp", "c");
        var target = Directory.CreateDirectory(Path.Combine(dir, "dst")).FullName;

        FileUtil.CopyImageFiles(Path.Combine(dir, "src"), target);

        Assert.Equal(new[] { "a.PNG", "b.jpg" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void DeleteRemovesAFileAndAFolderWithItsContents()
    {
        var file = Write("one.txt", "1");
        Write("folder/inner/two.txt", "2");

        FileUtil.DeleteFileOrFolder(file);
        FileUtil.DeleteFileOrFolder(Path.Combine(dir, "folder"));

        Assert.Empty(Directory.EnumerateFileSystemEntries(dir));
    }

    [Fact]
    public void IconUrlPathSurvivesBase64RoundTrip()
    {
        const string path = @"C:\用户\桌面\图片 1.png";
        Assert.Equal(path, Base64Encoding.Decode(Base64Encoding.Encode(path)));
    }

    [Fact]
    public void ShippedAssetsPassTheShippedManifest()
    {
        var assets = Path.Combine(AppContext.BaseDirectory, "assets");
        var result = FileIntegrityChecker.VerifyFileIntegrityWithIndex(assets, ResourceIntegrityManifest.ExpectedHashes, 2);
        Assert.True(result.Success, result.Detail);
        Assert.Equal(ResourceIntegrityManifest.ExpectedHashes.Count, result.VerifiedHashes.Count);
        Assert.Null(FileDuplicateChecker.FindDuplicateFile(assets));
    }

    [Fact]
    public void ChangedAndMissingFilesFailWithTheirOwnCodes()
    {
        var manifest = new Dictionary<string, string>
        {
            ["index.html"] = FileIntegrityChecker.CalculateMD5(Encoding.UTF8.GetBytes("<html></html>")),
            ["js/app.js"] = FileIntegrityChecker.CalculateMD5(Encoding.UTF8.GetBytes("run();")),
        };
        Write("index.html", "<html></html>");
        Write("js/app.js", "run();");
        Assert.True(FileIntegrityChecker.VerifyFileIntegrityWithIndex(dir, manifest, 2).Success);

        Write("js/app.js", "run(); steal();");
        var changed = FileIntegrityChecker.VerifyFileIntegrityWithIndex(dir, manifest, 2);
        Assert.False(changed.Success);
        Assert.Equal("0x0006", changed.ErrorCode);
        Assert.Contains("js/app.js", changed.Detail);

        File.Delete(Path.Combine(dir, "js", "app.js"));
        var missing = FileIntegrityChecker.VerifyFileIntegrityWithIndex(dir, manifest, 2);
        Assert.Equal("0x0004", missing.ErrorCode);
        Assert.Contains("js/app.js", missing.Detail);
    }

    [Fact]
    public void ExpectedHashIsFoundBySlashPathAndRefusedForUnlistedFiles()
    {
        var verified = new Dictionary<string, string> { ["js/app.js"] = "abc" };

        Assert.True(FileIntegrityChecker.TryGetExpectedHash(dir, Path.Combine(dir, "js", "app.js"), verified, out var relative, out var hash));
        Assert.Equal(("js/app.js", "abc"), (relative, hash));
        Assert.False(FileIntegrityChecker.TryGetExpectedHash(dir, Path.Combine(dir, "js", "extra.js"), verified, out relative, out _));
        Assert.Equal("js/extra.js", relative);
    }

    [Fact]
    public void DuplicateFileNameInTwoFoldersIsFound()
    {
        Write("a/logo.png", "1");
        Write("b/logo.png", "2");
        Write("b/other.png", "3");
        Assert.Equal("logo.png", FileDuplicateChecker.FindDuplicateFile(dir));
    }

    [Fact]
    public void EveryStringKeyTheCodeAsksForHasAText()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "001_windowsAppProcedureCore")))
        {
            root = Path.GetDirectoryName(root)!;
        }
        var keys = Directory.EnumerateFiles(Path.Combine(root, "001_windowsAppProcedureCore"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), "LocalizationUtility\\.GetString\\(\"(\\w+)\"\\)"))
            .Select(match => match.Groups[1].Value)
            .Distinct()
            .ToList();

        Assert.Equal(14, keys.Count);
        Assert.All(keys, key => Assert.NotEqual(key, LocalizationUtility.GetString(key)));
        Assert.Contains("{code}", LocalizationUtility.GetString("LoadContentFailedWithCode"));
        Assert.Contains("{code}", LocalizationUtility.GetString("ReinstallProgramWithCode"));
    }
}
