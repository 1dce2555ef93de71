/*
 * Turns an enum type named in the definition's Enum setting into list items by handing the type to
 * the IListService resolved from the root container; the context overload forwards with
 * context.Portal.
 */
using System;
using System.Collections.Generic;
using SelteRo.Common.Actions;
using DotNetNuke.Entities.Portals;
using ElveZa.Ioc;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;
using ElveZa.Lists.Services;

namespace SelteRo.Common.ItemDataSources
{
    public class FromEnum : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            // We should issue an error, or a warning..
            if (!dataSourceDefinition.Settings.ContainsKey("Enum"))
            {
                throw new ArgumentNullException("Enum source " + dataSourceDefinition.Id + " is missing the Enum type");
            }

            // Type.GetType finds a name without an assembly only in the calling assembly or
            // mscorlib, so an enum defined elsewhere needs an assembly-qualified name in the
            // setting.
            var enumType = Type.GetType(dataSourceDefinition.Settings["Enum"]);
            return RootContainer.ServiceResolver.Invoke().Resolve<IListService>(false).FromEnum(enumType);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }
    }
}
