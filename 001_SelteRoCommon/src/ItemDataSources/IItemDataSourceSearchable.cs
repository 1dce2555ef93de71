/*
 * Data source that returns items for a search text through two overloads: one takes portal
 * settings and optional settings, the other takes an action context with separate data source and
 * container parameter dictionaries.
 */
using System.Collections.Generic;
using ElveZa.Lists.Models;
using SelteRo.Common.ItemDataSources;
using DotNetNuke.Entities.Portals;
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;


namespace SelteRo.Common.ItemDataSources {
    public interface IItemDataSourceSearchable {
        IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string searchText,
            SettingsDictionary settings = null);

        IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition,
            SettingsDictionary dataSourceParameters,
            SettingsDictionary containerParameters, string searchText);
    }
}
