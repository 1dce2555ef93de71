/*
 * Supplies the portal's folders, as registered with the DNN folder manager, as path-named list
 * items for plain, searchable and tree-style pickers. Every overload ends in GetFolders, which
 * loads all folders of the portal and filters them by search text on the folder path. When a
 * parent path is given, it keeps only that parent's direct children. It emits a "/(Portal Home)"
 * entry and one item per remaining folder, each carrying its parent link. Folders under "Users/"
 * are never emitted, and no overload reads the settings or the data source definition.
 */
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.FileSystem;
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;
using System.Collections.Generic;
using System.Linq;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;

namespace SelteRo.Common.ItemDataSources
{
    public class PortalFolderList : ItemDataSourceWithHierarchy, IItemDataSource, IItemDataSourceWithContext, IItemDataSourceSearchable
    {
        #region IItemDataSource Members

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            // Returns the full flat list, with no search and no parent.
            return GetFolders(portalSettings, null, null);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string searchText, SettingsDictionary settings = null)
        {
            return GetFolders(portalSettings, searchText, null);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string searchText)
        {
            // Calls GetFolders directly with the context's portal; the result is the same as going
            // through the searchable overload.
            return GetFolders(context.Portal, searchText, null);
        }

        #endregion

        #region IItemDataSourceWithHierarchy Members

        public override IEnumerable<ListItem> GetDescendents(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string parentPath, string parentId, SettingsDictionary settings = null)
        {
            // The parentId argument is not used; children are found by path alone.
            return GetFolders(portalSettings, null, parentPath);
        }

        public override IEnumerable<ListItem> GetDescendents(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string parentPath, string parentId)
        {
            return GetDescendents(appInfo, context.Portal, dataSourceDefinition, parentPath, parentId, dataSourceParameters);
        }

        public override IEnumerable<ListItem> GetInitiallySelected(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string initiallySelectedValue, SettingsDictionary settings = null)
        {
            var folders = GetFolders(portalSettings, null, null);
            // With no selected value the flat folder list is returned unchanged.
            if (initiallySelectedValue.IsNullOrEmpty()) return folders;
            var treeStructure = GetTreeStructure(folders.ToList());
            var ret = GetInitialValue(treeStructure.ToList(), initiallySelectedValue);

            // Any result the base class helpers find for the selected value is returned; otherwise
            // the caller gets the whole structure built from all folders.
            if (ret.Count() > 0) return ret;
            return treeStructure;
        }

        public override IEnumerable<ListItem> GetInitiallySelected(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string initiallySelectedValue)
        {
            return GetInitiallySelected(appInfo, context.Portal, dataSourceDefinition, initiallySelectedValue, dataSourceParameters);
        }

        #endregion

        #region Private Methods

        private IEnumerable<ListItem> GetFolders(PortalSettings portalSettings, string searchText, string parentPath)
        {
            var rootItems = new List<ListItem>();
            var items = FolderManager.Instance.GetFolders(portalSettings.PortalId);

            if (!searchText.IsNullOrEmpty())
            {
                // The search runs on the full folder path, so "logo" matches "Images/Logos/". It
                // runs before the parent lookup, so a parent whose path does not match the search
                // is not found.
                items = items.Where(x => x.FolderPath.IndexOf(searchText, System.StringComparison.OrdinalIgnoreCase) > -1);
            }

            if (!parentPath.IsNullOrEmpty())
            {
                // Both paths are trimmed of slashes before comparing, so "/Images" finds a folder
                // stored as "Images/".
                var parent = items.FirstOrDefault(x => x.FolderPath.Trim('/') == parentPath.Trim('/'));
                if (parent == null)
                {
                    return new List<ListItem>();
                }
                // Only direct children of the parent are kept, matched by folder ID.
                items = items.Where(x => x.ParentID == parent.FolderID);
            }

            // The home pseudo-entry appears only at the top level, and only when there is no
            // search or the search is part of its label, such as "home".
            if (searchText.IsNullOrEmpty() || "/(Portal Home)".IndexOf(searchText, System.StringComparison.OrdinalIgnoreCase) > -1)
            {
                if (parentPath.IsNullOrEmpty())
                {
                    rootItems.Add(new ListItem { Text = "/(Portal Home)", Value = "/", Path = "/" });
                }
            }

            foreach (FolderInfo folder in items.OrderBy(x => x.FolderPath))
            {
                if (folder.FolderPath.Trim('/').Length == 0) continue; //portal-home, already added
                if (folder.FolderPath.StartsWith("Users/", System.StringComparison.OrdinalIgnoreCase)) continue; //skip user home folders

                // A stored path like "Images/Logos/" becomes "/Images/Logos" for the text, value,
                // path and item id.
                ListItem currentNode = new ListItem { Text = "/" + folder.FolderPath.Trim('/'), Value = "/" + folder.FolderPath.Trim('/'), Path = "/" + folder.FolderPath.Trim('/'), ItemId = "/" + folder.FolderPath.Trim('/') };
                // The parent path is everything before the last slash: "/Images/Logos" gives
                // "/Images", and top-level "/Images" gives "".
                currentNode.ParentPath = currentNode.Path.Substring(0, currentNode.Path.LastIndexOf('/'));
                // ParentId is copied before the empty case is replaced, so top-level folders keep
                // ParentId "" while their ParentPath becomes "/".
                currentNode.ParentId = currentNode.ParentPath;
                if (currentNode.ParentPath == "") 
                {
                    currentNode.ParentPath = "/";
                }

                // Children are checked only when listing a parent's descendants. Each check calls
                // GetFolders again and reloads every portal folder for that node. Flat lists leave
                // HasChildren unset.
                if (!parentPath.IsNullOrEmpty() && GetFolders(portalSettings, null, currentNode.Path).Count() > 0)
                {
                    currentNode.HasChildren = true;
                }

                rootItems.Add(currentNode);
            }
            return rootItems;
        }

        #endregion
    }
}
