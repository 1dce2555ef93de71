/*
 * Base class for tree-shaped sources. Subclasses supply the descendant and initial-selection
 * loaders. The shared helpers build a tree from flat items linked by ParentId or ParentPath, prune
 * it for a search, mark an initial value and flatten it again. The pruning, selecting and
 * flattening helpers walk Children, which GetTreeStructure fills, and all of them change the items
 * they are given.
 */
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common.Actions;
using DotNetNuke.Entities.Portals;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;

namespace SelteRo.Common.ItemDataSources
{
    public abstract class ItemDataSourceWithHierarchy: IItemDataSourceWithHierarchy
    {
        public abstract IEnumerable<ListItem> GetDescendents(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string parentPath, string parentId, SettingsDictionary settings = null);
        public abstract IEnumerable<ListItem> GetDescendents(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters,
            string parentPath, string parentId);
        public abstract IEnumerable<ListItem> GetInitiallySelected(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string initiallySelectedValue, SettingsDictionary settings = null);
        public abstract IEnumerable<ListItem> GetInitiallySelected(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters,
            string initiallySelectedValue);

        public List<ListItem> GetTreeStructure(IEnumerable<ListItem> allItems, string parentPath = "", string parentId = "")
        {
            List<ListItem> newItems = new List<ListItem>();

            // Items on this level match the parent id or path, or have no slash in Path, and the
            // rest are passed down. Example: A (Path A, ItemId 1) becomes a root, while A/B with
            // ParentId 1 is left over and then picked up as A's child in the recursive call.
            newItems = allItems.Where(x => x.ParentId == parentId || x.ParentPath == parentPath || !x.Path.Contains('/')).ToList();
            allItems = allItems.Where(x => x.ParentId != parentId && x.ParentPath != parentPath && x.Path.Contains('/')).ToList();


            foreach (ListItem item in newItems)
            {
                item.Children = GetTreeStructure(allItems, item.Path, item.ItemId);
                item.HasChildren = item.Children.Count > 0;
            }

            return newItems;
        }

        public List<ListItem> GetReleventTree(List<ListItem> currentList, string searchText)
        {
            foreach (ListItem item in currentList.Where(x => x.Children.Count > 0))
            {
                item.Children = GetReleventTree(item.Children, searchText);
            }

            // Pruning runs bottom-up: a node survives if its text contains the search, ignoring
            // case, or if a child survived. Searching port therefore keeps Europe above Portugal
            // and drops Spain.
            currentList = currentList.Where(x => x.Children.Count > 0 || x.Text.IndexOf(searchText, System.StringComparison.OrdinalIgnoreCase) > -1).ToList();


            return currentList;
        }

        public List<ListItem> GetInitialValue(List<ListItem> currentList, string searchValue)
        {
            foreach (ListItem item in currentList.Where(x => x.Children.Count > 0))
            {
                item.Children = GetInitialValue(item.Children, searchValue);
            }

            var children = currentList.Where(x => x.Children.Count > 0);
            var initialMatch = currentList.Where(x => x.Value.ToString() == searchValue);

            // A level with no match and no remaining branches collapses to an empty list, so
            // branches without the value vanish; only the first match on each level is marked
            // Selected.
            if (children.Count() == 0 && initialMatch.Count() == 0)
            {
                return new List<ListItem>();
            }
            // We found our initial value, set it
            if (initialMatch.Count() != 0)
            {
                initialMatch.FirstOrDefault().Selected = true;
            }


            return currentList;
        }

        public static List<ListItem> ExpandTreeStructure(List<ListItem> allItems)
        {
            List<ListItem> newItems = new List<ListItem>();

            // Descendants are appended after the input items, so A with children B and C, where B
            // has child D, flattens to A, B, C, D; the input list itself is extended and returned.
            foreach (ListItem item in allItems)
            {
                // A copy is expanded, so each node's Children keeps only its own children.
                newItems.AddRange(ExpandTreeStructure(item.Children.ToList()));
            }

            allItems.AddRange(newItems);

            return allItems;
        }
        
    }
}
