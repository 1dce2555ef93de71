/*
 * Data source whose items are read through an action context, with separate data source and
 * container parameter dictionaries in place of portal settings.
 */
using System.Collections.Generic;


using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;
using DotNetNuke.Entities.Portals;
using SelteRo.Common.Actions;

namespace SelteRo.Common.ItemDataSources {
    public interface IItemDataSourceWithContext  {
        IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition,
            SettingsDictionary dataSourceParameters,
            SettingsDictionary containerParameters);
    }
}
