/*
 * Builds the portal's folders as one tree rooted at a "/(Portal Home)" item, with folder IDs as
 * values and folder names as texts. Folders are visited in sorted path order, so each parent is
 * seen before its children. A map from trimmed path to node lets each folder attach to its
 * parent's Children. GetData wraps the single root in a one-item list.
 */
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.FileSystem;
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;
using System.Collections.Generic;
using System.Linq;
using ElveZa.Lists.Models;

namespace SelteRo.Common.ItemDataSources
{
    public class PortalFolders : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            var folders = GetFolders(portalSettings);
            return new List<ListItem> { folders };
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }

        private ListItem GetFolders(PortalSettings portalSettings)
        {
            // Folders are keyed by FolderPath. The home folder must have the empty path, because
            // list[""] is read below and a missing key throws.
            var items = FolderManager.Instance.GetFolders(portalSettings.PortalId, true).ToDictionary(x => x.FolderPath);
            // Sorting puts a path after any path that is its prefix, so "Images/" comes before
            // "Images/Logos/" and the parent node exists when the child arrives.
            SortedList<string, IFolderInfo> list = new SortedList<string, IFolderInfo>(items);

            var root = new ListItem { Text = "/(Portal Home)", Value = list[""].FolderID };
            var lookupMap = new Dictionary<string, ListItem>();
            lookupMap[""] = root;

            foreach (var folder in list)
            {
                if (folder.Key.Length == 0) continue; //portal-home, already added
                if (folder.Value.FolderPath.StartsWith("Users/", System.StringComparison.OrdinalIgnoreCase)) continue; //skip user home folders
                var currentNode = new ListItem { Text = folder.Value.FolderName, Value = folder.Value.FolderID };

                // Example: "Images/Logos/" is trimmed to "Images/Logos", the last slash is at 6,
                // and the parent is "Images"; a top-level folder gives -1, so its parent is ""
                // (the root).
                var last = folder.Value.FolderPath.Trim('/').LastIndexOf('/');
                string parentPath = "";
                if (last != -1)
                {
                    parentPath = folder.Value.FolderPath.Trim('/').Substring(0, last);
                }

                // A folder whose parent was never registered, such as one below a skipped Users
                // folder, is dropped along with everything under it.
                if (lookupMap.ContainsKey(parentPath))
                {
                    lookupMap[parentPath].Children.Add(currentNode);
                    //add current node in case the folder has children and the lookupMap is searched with it
                    //e.g. say if "a" already exists as a child of root and we have "a/b", lookupMap[""] => root, lookupMap["a"] => "a" node
                    lookupMap[folder.Value.FolderPath.Trim('/')] = currentNode;
                }
            }
            return root;
        }

    }
}
