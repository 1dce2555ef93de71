// Stand-in for DNN's DotNetNuke.Services.FileSystem: a portal's folders and files are the
// folders and files under its home directory on the local disk; ids are given as they are first
// seen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DotNetNuke.ComponentModel;

namespace DotNetNuke.Services.FileSystem
{
    public interface IFolderInfo
    {
        int FolderID { get; }
        int PortalID { get; }
        int ParentID { get; }
        string FolderPath { get; }
        string FolderName { get; }
        string PhysicalPath { get; }
        int FolderMappingID { get; }
    }

    public class FolderInfo : IFolderInfo
    {
        public int FolderID { get; set; } = -1;
        public int PortalID { get; set; }
        public int ParentID { get; set; } = -1;
        public string FolderPath { get; set; }
        public string FolderName => FolderPath.TrimEnd('/').Split('/').Last();
        public string PhysicalPath { get; set; }
        public int FolderMappingID { get; set; } = 1;
        public bool IsCached { get; set; }
        public bool IsProtected { get; set; }
        public int StorageLocation { get; set; }
    }

    public interface IFileInfo
    {
        int FileId { get; }
        int FolderId { get; }
        int PortalId { get; }
        string FileName { get; }
        string Extension { get; }
        string Folder { get; }
        string RelativePath { get; }
        string PhysicalPath { get; }
        long Size { get; }
    }

    public class FileInfo : IFileInfo
    {
        public int FileId { get; set; }
        public int FolderId { get; set; }
        public int PortalId { get; set; }
        public string FileName { get; set; }
        public string Extension => Path.GetExtension(FileName).TrimStart('.');
        public string Folder { get; set; }
        public string RelativePath => Folder + FileName;
        public string PhysicalPath { get; set; }
        public long Size => File.Exists(PhysicalPath) ? new System.IO.FileInfo(PhysicalPath).Length : 0;
    }

    public class FolderMappingInfo
    {
        public int FolderMappingID { get; set; }
        public int PortalID { get; set; }
        public string MappingName { get; set; }
    }

    public interface IFolderMappingController
    {
        FolderMappingInfo GetFolderMapping(int portalId, int folderMappingId);
    }

    public class FolderMappingController : ComponentBase<IFolderMappingController, FolderMappingController>, IFolderMappingController
    {
        /// <summary>
        /// Any mapping id gives a "Standard" mapping in this stub, where DNN looks up the portal's
        /// configured mappings and gives null for an unknown id.
        /// </summary>
        public FolderMappingInfo GetFolderMapping(int portalId, int folderMappingId)
            => new FolderMappingInfo { FolderMappingID = folderMappingId, PortalID = portalId, MappingName = "Standard" };
    }

    public interface IFolderManager
    {
        IFolderInfo GetFolder(int portalId, string folderPath);
        IFolderInfo GetFolder(int folderId);
        IEnumerable<IFolderInfo> GetFolders(int portalId);
        IEnumerable<IFolderInfo> GetFolders(int portalId, bool useCache);
        IEnumerable<IFileInfo> GetFiles(IFolderInfo folder);
        IFolderInfo AddFolder(FolderMappingInfo folderMapping, string folderPath);
    }

    public class FolderManager : ComponentBase<IFolderManager, FolderManager>, IFolderManager
    {
        private static readonly Dictionary<string, FolderInfo> folders = new Dictionary<string, FolderInfo>(StringComparer.OrdinalIgnoreCase);
        private static int lastFolderId;

        /// <summary>
        /// Folder paths are relative to the portal's home, with forward slashes and a trailing
        /// one: "" is the root, "Images/Icons/" a sub folder.
        /// </summary>
        internal static string Normalize(string folderPath)
        {
            var path = (folderPath ?? "").Replace('\\', '/').Trim('/');
            return path.Length == 0 ? "" : path + "/";
        }

        private static string HomeOf(int portalId) => Site.Portal(portalId)?.HomeDirectoryMapPath ?? Common.Globals.HostMapPath;

        private static FolderInfo Register(int portalId, string folderPath)
        {
            folderPath = Normalize(folderPath);
            var physical = Path.Combine(HomeOf(portalId), folderPath.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(physical))
                return null;
            lock (folders)
            {
                var key = portalId + "|" + folderPath;
                if (!folders.TryGetValue(key, out var folder))
                {
                    var parentPath = folderPath.Length == 0 ? null : Normalize(folderPath.TrimEnd('/').Contains("/") ? folderPath.TrimEnd('/').Substring(0, folderPath.TrimEnd('/').LastIndexOf('/')) : "");
                    folder = new FolderInfo { FolderID = ++lastFolderId, PortalID = portalId, FolderPath = folderPath, PhysicalPath = physical };
                    folders[key] = folder;
                    folder.ParentID = parentPath == null ? -1 : Register(portalId, parentPath)?.FolderID ?? -1;
                }
                return folder;
            }
        }

        public IFolderInfo GetFolder(int portalId, string folderPath) => Register(portalId, folderPath);

        /// <summary>
        /// This stub finds only folders already met through a path lookup; DNN looks the id up in
        /// its folder records.
        /// </summary>
        public IFolderInfo GetFolder(int folderId)
        {
            lock (folders)
                return folders.Values.FirstOrDefault(f => f.FolderID == folderId && Directory.Exists(f.PhysicalPath));
        }

        public IEnumerable<IFolderInfo> GetFolders(int portalId)
        {
            var root = Register(portalId, "");
            if (root == null)
                return Enumerable.Empty<IFolderInfo>();
            var ret = new List<IFolderInfo> { root };
            foreach (var dir in Directory.GetDirectories(root.PhysicalPath, "*", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.Ordinal))
                ret.Add(Register(portalId, dir.Substring(root.PhysicalPath.Length)));
            return ret;
        }

        /// <summary>
        /// useCache is ignored in this stub, so folders are always read from disk.
        /// </summary>
        public IEnumerable<IFolderInfo> GetFolders(int portalId, bool useCache) => GetFolders(portalId);

        public IEnumerable<IFileInfo> GetFiles(IFolderInfo folder)
        {
            if (folder == null || !Directory.Exists(folder.PhysicalPath))
                return Enumerable.Empty<IFileInfo>();
            return Directory.GetFiles(folder.PhysicalPath).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => FileManager.Instance.GetFile(folder, Path.GetFileName(f))).ToList();
        }

        /// <summary>
        /// An existing folder is simply returned in this stub, where DNN's FolderManager throws
        /// FolderAlreadyExistsException.
        /// </summary>
        public IFolderInfo AddFolder(FolderMappingInfo folderMapping, string folderPath)
        {
            var portalId = folderMapping?.PortalID ?? -1;
            Directory.CreateDirectory(Path.Combine(HomeOf(portalId), Normalize(folderPath).Replace('/', Path.DirectorySeparatorChar)));
            var folder = Register(portalId, folderPath);
            folder.FolderMappingID = folderMapping?.FolderMappingID ?? folder.FolderMappingID;
            return folder;
        }
    }

    public interface IFileManager
    {
        IFileInfo GetFile(IFolderInfo folder, string fileName);
        Stream GetFileContent(IFileInfo file);
        IFileInfo AddFile(IFolderInfo folder, string fileName, Stream fileContent);
    }

    public class FileManager : ComponentBase<IFileManager, FileManager>, IFileManager
    {
        private static readonly Dictionary<string, int> fileIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public IFileInfo GetFile(IFolderInfo folder, string fileName)
        {
            if (folder == null || string.IsNullOrEmpty(fileName))
                return null;
            var physical = Path.Combine(folder.PhysicalPath, fileName);
            if (!File.Exists(physical))
                return null;
            int id;
            lock (fileIds)
            {
                if (!fileIds.TryGetValue(physical, out id))
                    fileIds[physical] = id = fileIds.Count + 1;
            }
            return new FileInfo { FileId = id, FolderId = folder.FolderID, PortalId = folder.PortalID, FileName = Path.GetFileName(physical), Folder = folder.FolderPath, PhysicalPath = physical };
        }

        public Stream GetFileContent(IFileInfo file) => new MemoryStream(File.ReadAllBytes(file.PhysicalPath));

        /// <summary>
        /// Writes the content from the stream's current position, replacing a file of that name.
        /// </summary>
        public IFileInfo AddFile(IFolderInfo folder, string fileName, Stream fileContent)
        {
            // This stub checks no file extension or permission, unlike DNN, which refuses
            // disallowed extensions with InvalidFileExtensionException.
            using (var file = File.Create(Path.Combine(folder.PhysicalPath, fileName)))
                fileContent.CopyTo(file);
            return GetFile(folder, fileName);
        }
    }
}
