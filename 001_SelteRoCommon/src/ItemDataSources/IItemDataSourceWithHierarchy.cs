/*
 * Data source for tree-shaped items. It returns the descendants below a parent that is given by
 * both a path and an id, and it returns the items that match an initially selected value. Each
 * query comes in two overloads: one takes portal settings with optional settings, the other takes
 * an action context.
 */
using System.Collections.Generic;
using ElveZa.Lists.Models;
using SelteRo.Common.ItemDataSources;
using DotNetNuke.Entities.Portals;
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;


namespace SelteRo.Common.ItemDataSources { 
    public interface IItemDataSourceWithHierarchy {
        IEnumerable<ListItem> GetDescendents(AppInfo appInfo,
            PortalSettings portalSettings,
            ItemDataSourceDefinition dataSourceDefinition,
            string parentPath,
            string parentId,
            SettingsDictionary settings = null);

        /// <summary>
        /// Context overload of the query above; its data source and container parameters come in
        /// separate dictionaries, and neither is optional.
        /// </summary>
        IEnumerable<ListItem> GetDescendents(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition,
            SettingsDictionary dataSourceParameters,
            SettingsDictionary containerParameters, string parentPath, string parentId);

        IEnumerable<ListItem> GetInitiallySelected(AppInfo appInfo,
            PortalSettings portalSettings,
            ItemDataSourceDefinition dataSourceDefinition,
            string initiallySelectedValue,
            SettingsDictionary settings = null);

        IEnumerable<ListItem> GetInitiallySelected(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition,
            SettingsDictionary dataSourceParameters,
            SettingsDictionary containerParameters, string initiallySelectedValue);
    }
}
