/*
 * Lists the HTTP aliases returned by PortalAliasController.GetPortalAliases as items, using the
 * alias as both text and value and "/" plus the alias as the path. The portal settings passed in
 * are not used to filter the aliases.
 */
using SelteRo.Common.Actions;
using System.Collections.Generic;
using System.Linq;
using ElveZa.Lists.Models;
using ElveZa.Lib.Helpers.Types;
using DotNetNuke.Entities.Portals;

namespace SelteRo.Common.ItemDataSources
{
    public class PortalAliasesAll : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            return PortalAliasController.Instance.GetPortalAliases().Values.Cast<DotNetNuke.Abstractions.Portals.IPortalAliasInfo>().Select(@alias => new ListItem
            {
                Text = @alias.HttpAlias,
                Value = @alias.HttpAlias,  
                Path = "/" + @alias.HttpAlias
            });
        }

        /// <summary>
        /// The context overload forwards the portal, which the listing does not use.
        /// </summary>
        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }
    }
}
