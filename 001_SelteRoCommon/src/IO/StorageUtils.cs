/*
 * Returns the folder for a portal-relative path, creating any missing ancestors first. A read lock
 * guards a quick lookup. On a miss, a write lock covers a walk down the path segments from the
 * root. Each absent folder is added with its parent's folder mapping and the storage, protection
 * and caching values last read from an existing folder. After the lock is released, the folder is
 * read again and returned.
 */
namespace SelteRo.Common.IO
{
	using System;
	using System.Text;
	using System.Threading;
	using DotNetNuke.ComponentModel;
	using DotNetNuke.Services.FileSystem;

	public class StorageUtils
	{
		/// <summary>
		/// The lock is static, so it is shared by every call: lookups may run together, but only
		/// one caller creates folders at a time.
		/// </summary>
		private static readonly ReaderWriterLockSlim _lockCheckOneFolderAtATime = new ReaderWriterLockSlim();

		[Obsolete("This is here because it's still used in common. Otherwise, use the FolderService.GetOrCreateFolder")]
		public static FolderInfo GetOrCreateFolder(int portalId, string path)
		{
			// For example, "\Images\Logos\" becomes "Images/Logos/". An empty string or "/"
			// becomes "/" and then "", the portal root.
			path = path.Replace('\\', '/').Trim('/') + "/";

			if (path == "/")
			{
				path = "";
			}

			FolderInfo folder;
			try
			{
				_lockCheckOneFolderAtATime.EnterReadLock();

				folder = (FolderInfo)ComponentBase<IFolderManager, FolderManager>.Instance.GetFolder(portalId, path);
				// Returning here still runs the finally block, which releases the read lock.
				if (folder != null) return folder;
			}
			finally
			{
				_lockCheckOneFolderAtATime.ExitReadLock();
			}

			// check what folders are missing and create them
			string[] pathParts = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

			var builtPath = new StringBuilder();

			var storageLocation = 0; // FolderController.StorageLocationTypes.InsecureFileSystem

			// default to root folders
			var isProtected = false;
			var isCached = false;
			try
			{
				_lockCheckOneFolderAtATime.EnterWriteLock();

				foreach (var pathPart in pathParts)
				{
					// builtPath grows one segment per pass, as in "a/", then "a/b/".
					builtPath.Append(pathPart + "/");

					folder = (FolderInfo)ComponentBase<IFolderManager, FolderManager>.Instance.GetFolder(portalId, builtPath.ToString());

					if (folder == null)
					{
						folder = new FolderInfo
						{
							IsCached = isCached,
							IsProtected = isProtected,
							FolderPath = builtPath.ToString(),
							PortalID = portalId,
							StorageLocation = storageLocation
						};

						var nested = builtPath.ToString().TrimEnd('/').IndexOf('/') != -1;

						// For builtPath "a/b/" and part "b", parentLen is 4 - 3 = 1, so the parent
						// path is "a". For a top-level "a/", nested is false and the parent path
						// is "", the root.
						int parentLen = (builtPath.Length - ("/" + pathPart + "/").Length);

						var parentPath = builtPath.ToString().Substring(0, nested ? parentLen : 0);

						var parentFolder =
							(FolderInfo)ComponentBase<IFolderManager, FolderManager>.Instance.GetFolder(portalId, parentPath);

						// The parent was found or added by the previous pass, or it is the root.
						folder.FolderMappingID = parentFolder.FolderMappingID;

						ComponentBase<IFolderManager, FolderManager>.Instance.AddFolder(
							ComponentBase<IFolderMappingController, FolderMappingController>.Instance.GetFolderMapping(
								folder.PortalID, folder.FolderMappingID), folder.FolderPath);
					}
					else
					{
						// carry on
						storageLocation = folder.StorageLocation;

						isProtected = folder.IsProtected;

						isCached = folder.IsCached;
					}
				}
			}
			finally
			{
				_lockCheckOneFolderAtATime.ExitWriteLock();
			}

			// The folder is looked up again outside the lock, so the path's stored record is
			// returned, including for the root, which has no parts.
			return (FolderInfo)ComponentBase<IFolderManager, FolderManager>.Instance
				.GetFolder(portalId, path);
		}
	}
}
