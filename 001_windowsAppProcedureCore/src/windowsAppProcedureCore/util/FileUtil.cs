/*
 * Collects file-system helpers: reading text, listing files and folders with their sizes and
 * times, copying images, deleting or recycling paths, pasting clipboard files, and getting a
 * file's shell icon as a WPF image. Several methods catch exceptions, write the message to the
 * console and return null, a partial or empty list, or false. Others, such as CopyImageFiles,
 * getDirectoriesAndFiles, ConvertImageToBytes and the copy steps of PasteFilesToDestination, let
 * errors through. GetFileIcon calls shell32 through the SHFILEINFO struct and frees the returned
 * icon handle with DestroyIcon.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FileSystem = Microsoft.VisualBasic.FileIO.FileSystem;
using Image = System.Windows.Controls.Image;

namespace windowsAppProcedureCore.util
{
    internal class FileUtil
    {
        // 读指定文件全部文本
        public static string ReadTextFile(string filePath)
        {
            // Returns the whole file decoded as UTF-8. It returns null when the file is missing,
            // locked or unreadable, so callers must check for null.
            string content = null;
            try
            {
                using (StreamReader sr = new StreamReader(filePath, System.Text.Encoding.UTF8))
                {
                    content = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            return content;
        }

        /// <summary>
        /// One row per matching file: fileName is the name without folders, and fileSize is in
        /// bytes.
        /// </summary>
        public class FileInformation
        {
            public string filePath { get; set; }
            public string fileName { get; set; }
            public DateTime lastModifiedTime { get; set; }
            public long fileSize { get; set; }
        }

        public static List<FileInformation> getFileInformation(string directoryPath, string endName)
        {
            var files = new List<FileInformation>();
            try
            {
                // endName is a search pattern such as "*.md", and subfolders are searched too. An
                // error partway through the loop returns the entries gathered so far, and a bad or
                // missing folder returns an empty list.
                string[] filePaths = Directory.GetFiles(directoryPath, endName, System.IO.SearchOption.AllDirectories);
                foreach (string filePath in filePaths)
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    FileInformation fileInformation = new FileInformation
                    { filePath = filePath, fileName = fileInfo.Name, lastModifiedTime = fileInfo.LastWriteTime, fileSize = fileInfo.Length };
                    files.Add(fileInformation); // 添加到列表中
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            return files; // 返回包含文件属性的列表
        }

        public static List<string> GetMarkdownFilePaths(string directoryPath, string endName)
        {
            var filePaths = new List<string>();
            try
            {
                // Runs the same recursive pattern search as getFileInformation but keeps paths
                // only. Any error leaves the list empty, because AddRange runs only after GetFiles
                // succeeds.
                string[] markdownFilePaths = Directory.GetFiles(directoryPath, endName, System.IO.SearchOption.AllDirectories);
                filePaths.AddRange(markdownFilePaths);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            return filePaths; // 返回包含文件路径的列表
        }

        public static string getVirtualMdImgDir(bool create)
        {
            // Builds the path virtualDir\virtualMdImgDir under App.getTargetDir(). With create
            // false the path is returned without checking that it exists.
            var virtualDir = Path.Combine(App.getTargetDir(), "virtualDir");
            if (create && !Directory.Exists(virtualDir))
            {
                Directory.CreateDirectory(virtualDir);
            }

            var virtualMdImgDir = Path.Combine(virtualDir, "virtualMdImgDir");
            if (create && !Directory.Exists(virtualMdImgDir))
            {
                Directory.CreateDirectory(virtualMdImgDir);
            }

            return virtualMdImgDir;
        }

        public static void CopyImageFiles(string dir1, string dir2)
        {
            // Searches dir1 recursively but copies into the flat dir2 by file name, so same-named
            // images from different subfolders overwrite each other and the last one found wins.
            // dir2 must already exist, and no exceptions are caught.
            string[] fileEntries = Directory.GetFiles(dir1, "*.*", System.IO.SearchOption.AllDirectories);
            foreach (string fileName in fileEntries)
            {
                // The extension is lowercased first, so "photo.JPG" matches ".jpg"; other formats
                // such as .bmp are skipped.
                string extension = Path.GetExtension(fileName).ToLower();
                if (extension == ".png" || extension == ".gif" || extension == ".jpeg" || extension == ".jpg")
                {
                    string destPath = Path.Combine(dir2, Path.GetFileName(fileName));
                    File.Copy(fileName, destPath, true);
                }
            }
        }

        public class FileSystemEntity
        {
            public bool isFile { get; set; } // 表示是否是文件的布尔属性
            public string name { get; set; } // 文件或文件夹的名称
            public string path { get; set; } // 文件或文件夹的路径
            public DateTime lastModified { get; set; } // 文件或文件夹的最后修改时间
            public long size { get; set; } // 文件的大小（仅适用于文件）   
        }

        public static List<FileSystemEntity> getDirectoriesAndFiles(string folderPath)
        {
            var directoriesAndFiles = new List<FileSystemEntity>();

            // Lists only the direct children of folderPath, all folders before all files. Errors
            // such as a missing folder or denied access propagate to the caller.
            string[] directories = System.IO.Directory.GetDirectories(folderPath);
            foreach (var directory in directories)
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(directory);
                // Folders get size 0, so a size of 0 alone does not tell a folder from an empty
                // file; check isFile instead.
                var item = new FileSystemEntity
                {
                    isFile = false,
                    name = directoryInfo.Name,
                    path = directory,
                    lastModified = directoryInfo.LastWriteTime,
                    size = 0,
                };
                directoriesAndFiles.Add(item);
            }

            string[] files = System.IO.Directory.GetFiles(folderPath);
            foreach (var file in files)
            {
                FileInfo fileInfo = new FileInfo(file);

                var item = new FileSystemEntity
                {
                    isFile = true,
                    name = fileInfo.Name,
                    path = file,
                    lastModified = fileInfo.LastWriteTime,
                    size = fileInfo.Length,
                };
                directoriesAndFiles.Add(item);
            }

            return directoriesAndFiles;
        }


        // 文件关联图标提取


        // 定义 SHFILEINFO 结构体
        private struct SHFILEINFO
        {
            /// <summary>
            /// Field order and the fixed string lengths must match the native structure, because
            /// its marshaled size is passed to SHGetFileInfo and the shell writes into it. hIcon
            /// receives an icon handle that must be destroyed.
            /// </summary>
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        // 定义 SHGetFileInfo 函数原型
        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo")]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi,
            uint cbSizeFileInfo, uint uFlags);

        // 定义 DestroyIcon 函数原型，用于释放图标句柄
        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern int DestroyIcon(IntPtr hIcon);

        // 常用的标志值
        private const uint SHGFI_ICON = 0x000000100; // 获取文件图标
        /// <summary>
        /// Because this flag is zero it adds nothing to the OR; the large icon is what SHGFI_ICON
        /// returns when no size flag is set.
        /// </summary>
        private const uint SHGFI_LARGEICON = 0x000000000; // 获取大图标，占 32x32 px


        public static ImageSource GetFileIcon(string filePath)
        {
            // Folders and other non-file paths return null before any shell call, so only existing
            // files get an icon.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return null; //也可能是qq的公众号，不是文件

            SHFILEINFO shinfo = new SHFILEINFO();
            // With SHGFI_ICON the return value only signals success and is checked below; the icon
            // itself comes back in shinfo.hIcon.
            IntPtr hImgSmall = SHGetFileInfo(filePath, 0, ref shinfo, (uint)Marshal.SizeOf(shinfo),
                SHGFI_ICON | SHGFI_LARGEICON);

            // SHGetFileInfo 失败时返回 0
            if (hImgSmall == IntPtr.Zero)
                return null;

            // On failure the message goes to the console and null is returned, the same result as
            // for a missing file, so callers need only a null check.
            try
            {
                // 直接由图标句柄构造 ImageSource（CreateBitmapSourceFromHIcon 自行处理透明）
                BitmapSource iconBitmap = Imaging.CreateBitmapSourceFromHIcon(
                    Icon.FromHandle(shinfo.hIcon).Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions()
                );

                // 释放由 SHGetFileInfo 返回的图标资源
                DestroyIcon(shinfo.hIcon);

                return iconBitmap;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                return null;
            }
        }

        public static byte[] ConvertImageToBytes(ImageSource imageSource)
        {
            // imageSource must be a BitmapSource, such as the one GetFileIcon returns, or the cast
            // throws. The result is the PNG-encoded bytes of its single frame.
            BitmapSource bitmapSource = (BitmapSource)imageSource;
            MemoryStream outStream = new MemoryStream();
            PngBitmapEncoder enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bitmapSource));
            enc.Save(outStream);
            byte[] bit = outStream.ToArray();
            return bit;
        }


        public static bool MoveToRecycleBin(string path)
        {
            // Also returns true when path is neither a file nor a folder, since nothing is
            // attempted; false only means the delete threw.
            try
            {
                // 检查路径是否存在
                if (File.Exists(path))
                {
                    // 删除文件并移动到回收站
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }
                else if (Directory.Exists(path))
                {
                    // 删除文件夹并移动到回收站
                    FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return false;
            }
        }

        public static void DeleteFileOrFolder(string path)
        {
            // Unlike MoveToRecycleBin, this deletes permanently, including folders with all their
            // contents. It reports success, absence or failure only on the console, so callers
            // cannot tell the outcome.
            try
            {
                // 检查路径是否存在
                if (File.Exists(path))
                {
                    // 删除文件
                    File.Delete(path);
                    Console.WriteLine("文件 " + path + " 已被删除");
                }
                else if (Directory.Exists(path))
                {
                    // 删除文件夹及其内容
                    Directory.Delete(path, true);
                    Console.WriteLine("文件夹 " + path + " 及其内容已被删除");
                }
                else
                {
                    Console.WriteLine("找不到指定的文件或文件夹：" + path);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("删除失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies every file and folder on the clipboard into destinationPath, overwriting same
        /// names. An empty clipboard copies nothing. An item pasted onto itself or into its own
        /// subfolder is skipped. Other copy errors are not caught and stop the remaining items.
        /// Clipboard access needs an STA thread such as the UI thread.
        /// </summary>
        public static void PasteFilesToDestination(string destinationPath)
        {
            windowsAppProcedure.util.LogUtil.i("粘贴路径" + destinationPath);
            // 检查目标路径是否为空或者不是已存在的文件夹
            if (destinationPath == null || !Directory.Exists(destinationPath))
            {
                MessageBox.Show("指定的目标路径不存在");
                return;
            }

            // 获取剪贴板中的文件和文件夹列表
            System.Collections.Specialized.StringCollection copiedItems = Clipboard.GetFileDropList();

            // 循环遍历每个复制的文件或文件夹
            foreach (string sourceItem in copiedItems)
            {
                windowsAppProcedure.util.LogUtil.i("粘贴文件" + sourceItem);
                // 拼接目标文件或文件夹的路径
                string itemName = Path.GetFileName(sourceItem);
                // Example: pasting C:\a\b into C:\a\b\c gives C:\a\b\c\b, which starts with C:\a\b
                // plus a separator and is skipped by the check below.
                string itemDestinationPath = Path.Combine(destinationPath, itemName);

                // 粘贴到自身所在位置或自身的子文件夹时跳过：拷贝到自身会抛异常，拷贝到子文件夹会无限递归
                string sourceFullPath = Path.GetFullPath(sourceItem).TrimEnd(Path.DirectorySeparatorChar);
                string destinationFullPath = Path.GetFullPath(itemDestinationPath);
                // Both comparisons ignore case, so C:\A\B and c:\a\b count as the same item.
                if (destinationFullPath.Equals(sourceFullPath, StringComparison.OrdinalIgnoreCase)
                    || destinationFullPath.StartsWith(sourceFullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // 检查是文件还是文件夹并进行相应的拷贝操作
                if (File.Exists(sourceItem))
                {
                    // 如果目标路径中已存在同名文件，则覆盖原文件
                    File.Copy(sourceItem, itemDestinationPath, true);
                }
                else if (Directory.Exists(sourceItem))
                {
                    // 拷贝文件夹及其内容
                    CopyFolder(sourceItem, itemDestinationPath);
                }
            }
        }

        /// <summary>
        /// Recursively copies a folder tree, creating each destination folder first and overwriting
        /// same-named files. Files are copied before subfolders, and any error stops the copy and
        /// leaves the tree partly copied.
        /// </summary>
        private static void CopyFolder(string sourceFolder, string destinationFolder)
        {
            // 创建目标文件夹
            Directory.CreateDirectory(destinationFolder);

            // 获取源文件夹中的所有文件和文件夹
            string[] files = Directory.GetFiles(sourceFolder);
            string[] subFolders = Directory.GetDirectories(sourceFolder);

            // 遍历并拷贝每个文件
            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                string destinationFile = Path.Combine(destinationFolder, fileName);
                System.IO.File.Copy(file, destinationFile, true);
            }

            // 遍历并递归拷贝每个子文件夹
            foreach (string subFolder in subFolders)
            {
                string folderName = Path.GetFileName(subFolder);
                string destinationSubFolder = Path.Combine(destinationFolder, folderName);
                // Each level builds its destination from the subfolder name, so the tree shape is
                // kept, unlike CopyImageFiles, which flattens it.
                CopyFolder(subFolder, destinationSubFolder);
            }
        }
    }
}
