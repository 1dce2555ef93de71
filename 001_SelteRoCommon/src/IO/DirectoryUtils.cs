/*
 * Windows file-system helpers that switch to \\?\-prefixed kernel32 calls once paths get long.
 * Copy walks a tree one level at a time: it creates each destination folder, copies that folder's
 * files, runs an optional callback on each copied file and then recurses; a wrapper overload
 * repeats the whole copy on failure. DeleteLargeNameDirectory empties a tree by mirroring an empty
 * temporary folder over it with robocopy, then deletes what is left. Other helpers compare write
 * times, make paths relative, collect files by extension or pattern, sum sizes and resolve
 * DotNetNuke folders by path or id.
 */
using DotNetNuke.Framework;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.ComponentModel;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Web;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SelteRo.Common.IO
{
    public static class DirectoryUtils
    {
        /// <summary>
        /// Tries the copy up to retryCount times, sleeping between attempts but not after the last
        /// one. The last attempt's error is thrown, and a retryCount of zero or less copies nothing.
        /// </summary>
        public static void Copy(string sourceDirName, string destDirName, bool copySubDirs, bool bOverwrite, int retryCount, int retryIntervalMs)
        {
            for (int i = 0; i < retryCount; i++)
            {
                Exception err = null;
                try
                {
                    // Each attempt reruns the whole copy, so files copied before a failure are
                    // copied again; with overwrite off, files that are already there make the
                    // retry fail too.
                    Copy(sourceDirName, destDirName, copySubDirs, bOverwrite, null);
                }
                catch (Exception e)
                {
                    err = e;
                }

                if (err != null)
                {
                    // ExceptionDispatchInfo keeps the final error's original stack trace, and
                    // errors from earlier attempts are dropped.
                    if (i != retryCount - 1)
                    {
                        Thread.Sleep(retryIntervalMs);
                    }
                    else
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(err).Throw();
                    continue;
                }

                break;
            }
        }

        public static void Copy(string sourceDirName, string destDirName, bool copySubDirs, bool bOverwrite = false)
            => Copy(sourceDirName, destDirName, copySubDirs, bOverwrite, null);

        /// <summary>
        /// At each level the destination folder is created first, and postProcessFile gets each
        /// destination path right after that file is copied; the same options, callback included,
        /// pass down to every subfolder.
        /// </summary>
        public static void Copy(string sourceDirName, string destDirName, bool copySubDirs, bool bOverwrite = false, Action<string> postProcessFile  = null)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // Create the destination directory
            CreateLargeNameDirectoryIfNotExist(destDirName);
            // Get the files in the source directory and copy to the destination directory
            foreach (System.IO.FileInfo file in dir.GetFiles())
            {
                string temppath = Path.Combine(destDirName, file.Name);
                CopyLargeNameFile(file, temppath, bOverwrite);
                if (postProcessFile != null)
                {
                    postProcessFile(temppath);
                }
            }

            // If copying subdirectories, copy them and their contents to new location
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    Copy(subdir.FullName, temppath, copySubDirs, bOverwrite, postProcessFile);
                }
            }
        }

        public static void DeleteLargeNameDirectory(string path)
        {
            // A GUID in the name keeps concurrent deletes from sharing the same empty folder.
            var emptyDirPath = Path.GetTempPath() + @"\" + "TempEmptyDirectory-" + Guid.NewGuid().ToString();
            var emptyDirInfo = new DirectoryInfo(emptyDirPath);

            try
            {
                emptyDirInfo.Create();

                using (var process = new Process())
                {
                    process.StartInfo.FileName = "robocopy.exe";
                    // Mirroring an empty folder onto path makes robocopy remove everything inside
                    // it, and robocopy copes with paths too long for Directory.Delete. /r:1 /w:1
                    // allow one retry after one second, /np turns off progress output, /xj skips
                    // junctions and /sl treats symbolic links as links.
                    process.StartInfo.Arguments = "\"" + emptyDirInfo.FullName + "\" \"" + path + "\" /mir /r:1 /w:1 /np /xj /sl";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    // The exit code is not read, so a failed robocopy run shows up only if the
                    // later Directory.Delete fails.
                    process.WaitForExit();
                }

                emptyDirInfo.Delete();
                // robocopy might fail, but still delete the dir un-needed
                // also it doesn't delete the top dir in the deleting process
                var pathToDeleteInfo = new DirectoryInfo(path);
                // Setting the attributes to Normal clears a read-only flag on the top folder, so
                // Directory.Delete can remove it.
                pathToDeleteInfo.Attributes = System.IO.FileAttributes.Normal;
                Directory.Delete(path, true);
            }
            catch (IOException)
            {
                // Only IOException is translated, and the original is not kept as the inner
                // exception; other exception types propagate unchanged.
                throw new Exception("Directory couldn't be deleted");
            }
        }

        public static void DeleteFile(string fileNamePath)
           => DirectoryUtilsKernel32.DeleteFile(fileNamePath);

        /// <summary>
        /// Paths of up to 240 characters use Directory.CreateDirectory; a 300-character path, for
        /// example, goes to the native path, which creates each missing level.
        /// </summary>
        public static void CreateLargeNameDirectoryIfNotExist(string destDirName)
        {
            if (!Directory.Exists(destDirName))
            {
                if (destDirName.Length <= 240)
                {
                    Directory.CreateDirectory(destDirName);
                }
                else
                {
                    DirectoryUtilsKernel32.CreateDirectory(destDirName);
                }
            }
        }

        /// <summary>
        /// Files switch at 250 characters, so a 251-character destination goes to the native copy.
        /// </summary>
        public static void CopyLargeNameFile(System.IO.FileInfo file, string temppath, bool bOverwrite)
        {
            if (temppath.Length <= 250)
            {
                file.CopyTo(temppath, bOverwrite);
            }
            else
            {
                // CopyFile takes a fail-if-exists flag, so the overwrite choice is inverted here.
                DirectoryUtilsKernel32.CopyFile(file.FullName, temppath, !bOverwrite);
            }
        }
        
        /// <summary>
        /// Checks only the folder itself and its direct files, not subfolders; the comparisons are
        /// strict, so a write made exactly at since does not count.
        /// </summary>
        public static bool WasUpdatedSince(this System.IO.DirectoryInfo dir, DateTime since)
        {
            if (since < dir.LastWriteTime)
                return true;

            // check files
            var latestFile = dir.GetFiles()
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (latestFile == null)
                return false;

            return since < latestFile.LastWriteTime;
        }

        /// <summary>
        /// Example: basePath C:/site and path C:/site/a/b.xsl give \a\b.xsl, keeping the leading
        /// separator. The match is case-sensitive and needs the separator, so C:\site2\x and a path
        /// equal to basePath come back unchanged.
        /// </summary>
        public static string MakeRelative(string basePath, string path)
        {
            basePath = basePath.Replace('/', '\\');
            path = path.Replace('/', '\\');

            if (path.StartsWith(basePath + @"\"))
                path = path.Substring(basePath.Length);

            return path;
        }

        public static void FillFileDeps(List<string> deps, string folder)
            => FillFileDeps(deps, folder, new[] { ".xsl" });

        /// <summary>
        /// Appends to deps without clearing it and goes depth-first, adding a folder's files before
        /// its subfolders' files. Extensions are compared with their dot and ignoring case, so .XSL
        /// matches .xsl.
        /// </summary>
        public static void FillFileDeps(List<string> deps, string folder, string[] fileExtensions)
        {
            foreach (var file in Directory.GetFiles(folder))
            {
                var fileExtension = System.IO.Path.GetExtension(file);

                if (fileExtensions.Any(fileExt => string.Equals(fileExt, fileExtension, StringComparison.OrdinalIgnoreCase)))
                    deps.Add(file);
            }

            foreach (var subFolder in Directory.GetDirectories(folder))
                FillFileDeps(deps, subFolder, fileExtensions);
        }

        /// <summary>
        /// Example: with a home map path of C:\p\0\, the input C:\p\0\images\a.png gives fileName
        /// a.png and folder images, looked up relative to the portal. A path outside the home
        /// folder only has its leading separators trimmed.
        /// </summary>
        public static IFolderInfo GetFolderInfo(string filePath, int portalId, out string fileName)
        {
            filePath = HttpUtility.UrlDecode(filePath);
            
            fileName = Path.GetFileName(filePath);
            var folderName = filePath.Substring(0, filePath.LastIndexOf(fileName)).TrimEnd('/', '\\');

            PortalInfo portalInfo = PortalController.Instance.GetPortal(portalId);
            if (folderName.StartsWith(portalInfo.HomeDirectoryMapPath, StringComparison.OrdinalIgnoreCase))
                folderName = folderName.Substring(portalInfo.HomeDirectoryMapPath.Length);

            folderName = folderName.TrimStart('/', '\\');

            return FolderManager.Instance.GetFolder(portalId, folderName);
        }

        /// <summary>
        /// Numeric text is tried as a folder id first; if no folder has that id, the same text is
        /// looked up as a path. A path gets no leading slash and one trailing slash, so /images/sub
        /// becomes images/sub/, and / or an empty string becomes the empty root path.
        /// </summary>
        public static DotNetNuke.Services.FileSystem.FolderInfo GetDnnFolder(PortalSettings portal, string folderPathOrId)
        {
            folderPathOrId = HttpUtility.UrlDecode(folderPathOrId);

            int folderId = -1;
            if (int.TryParse(folderPathOrId, out folderId))
            {
                // get by id
                var folderById = FolderManager.Instance.GetFolder(folderId);
                if (folderById != null)
                    return (DotNetNuke.Services.FileSystem.FolderInfo) folderById;
            }

            folderPathOrId = folderPathOrId.Trim('/') + "/";
            if (folderPathOrId == "/")
                folderPathOrId = string.Empty;

            return (DotNetNuke.Services.FileSystem.FolderInfo) FolderManager.Instance.GetFolder(portal.PortalId, folderPathOrId);
        }

        /// <summary>
        /// Lazy: each folder is listed only when enumeration reaches it, so an unreadable folder
        /// throws while enumerating, not at the call. The pattern filters files only, and every
        /// subfolder is visited after its parent's matching files.
        /// </summary>
        public static IEnumerable<string> FindFilesRecursive(string rootFolder, string searchPattern)
        {
            foreach (var file in Directory.GetFiles(rootFolder, searchPattern))
                yield return file;

            foreach (var directory in Directory.GetDirectories(rootFolder))
                foreach (var file in FindFilesRecursive(directory, searchPattern))
                    yield return file;
        }

        public static long GetFolderSize(DirectoryInfo directory)
        {
            long size = 0;
            // Add file sizes.
            var files = directory.GetFiles();
            foreach (var file in files)
                size += file.Length;

            // Add subdirectory sizes.
            var subDirs = directory.GetDirectories();
            foreach (var subDir in subDirs)
                size += GetFolderSize(subDir);

            return size;
        }
    }

    /// <summary>
    /// These wrappers add the \\?\ prefix so Win32 accepts long paths. A failed copy throws; the
    /// other native return values are ignored, so those failures are silent.
    /// </summary>
    public static class DirectoryUtilsKernel32
    {
        public static void DeleteFile(string fileNamePath)
        {
            fileNamePath = AppendLongNamePrefix(fileNamePath);
            if (File.Exists(fileNamePath))
            {
                NativeMethods.DeleteFile(fileNamePath);
            }
        }

        public static void CopyFile(string ExistingFileName, string NewFileName, bool bFailIfExists)
        {
            string Old;
            string New;
            Old = AppendLongNamePrefix(ExistingFileName);
            New = AppendLongNamePrefix(NewFileName);
            // The parameterless Win32Exception reads the last Win32 error, which SetLastError on
            // the import keeps; the message ends with the unprefixed destination path.
            if (!NativeMethods.CopyFile(Old, New, bFailIfExists))
                throw new IOException(new System.ComponentModel.Win32Exception().Message + " " + NewFileName);
        }

        /// <summary>
        /// Builds the path one level at a time and creates each missing level. Example: C:\a\b
        /// splits into C:, a and b; the drive becomes C:\ and the loop creates C:\a, then C:\a\b.
        /// For \\srv\share\x the share root is kept whole and only x is created.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException(@"Path cannot be an empty string.");
            }

            int startIndex = 1;
            // Split path into its components
            string[] pathComponents = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            string subPath = pathComponents[0];
            // if path is network (the split dropped its leading separators)
            if (path.StartsWith(@"\\"))
            {
                // server and share name should be present
                if (pathComponents.Length < 3)
                {
                    throw new ArgumentException(@"Invalid path specified: " + path);
                }
                // The split dropped the leading separators, so they are put back before server and
                // share are joined; creation then starts at index 2.
                subPath = Path.Combine(@"\\" + subPath, pathComponents[1]);
                startIndex = 2;
            }
            // if drive spec is there add \ to make it valid
            if (subPath.Contains(@":"))
            {
                // A bare drive such as C: leaves nothing to create and is rejected.
                if (pathComponents.Length < 2)
                {
                    throw new ArgumentException(@"Invalid path specified: " + path);
                }
                // in windows driver names ends with :
                subPath = subPath + Path.DirectorySeparatorChar;
            }
            for (int i = startIndex; i < pathComponents.Length; i++)
            {
                // append the path part and create all the directories
                subPath = Path.Combine(subPath, pathComponents[i]);
                if (!Directory.Exists(subPath))
                {
                    CreateSubDirectory(subPath);
                }
            }
        }

        private static void CreateSubDirectory(string path)
        {
            path = AppendLongNamePrefix(path);
            NativeMethods.CreateDirectory(path, IntPtr.Zero);
        }

        /// <summary>
        /// Example: C:\a becomes \\?\C:\a and \\srv\share\a becomes \\?\UNC\srv\share\a.
        /// </summary>
        private static string AppendLongNamePrefix(string path)
        {
            if (!path.StartsWith(@"\\?\"))
            {
                // Paths that are already prefixed are left unchanged, so the prefix is never
                // doubled. A network path takes the prefix's UNC form.
                return path.StartsWith(@"\\") ? @"\\?\UNC\" + path.Substring(2) : @"\\?\" + path;
            }
            return path;
        }

        /// <summary>
        /// CharSet.Unicode selects the wide-character functions, which accept the \\?\ prefix;
        /// SetLastError lets callers read the failure code.
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport(@"kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool CreateDirectory(string lpPathName, IntPtr lpSecurityAttributes);

            [DllImport(@"kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool CopyFile(
                string lpExistingFileName,
                string lpNewFileName,
                [MarshalAs(UnmanagedType.Bool)] bool bFailIfExists
            );

            [DllImport(@"kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool DeleteFile(
                string lpFileName
            );
        }
    }

}
