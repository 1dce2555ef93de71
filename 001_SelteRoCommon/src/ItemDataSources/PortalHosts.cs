/*
 * Lists the distinct hosts of all portal aliases that the alias controller returns, each as an
 * item whose text and value are the host and whose path is the host prefixed with "/". GetHost
 * cuts each alias down to its host and keeps the application's virtual directory when the alias
 * includes it.
 */
using DotNetNuke.Entities.Portals;
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;
using System.Collections.Generic;
using System.Linq;
using System;
using ElveZa.Lists.Models;
using System.Web;

namespace SelteRo.Common.ItemDataSources
{
    public class PortalHosts : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition,
            SettingsDictionary settings = null)
        {
            // Distinct runs after GetHost, so aliases that differ only after the host collapse
            // into one item; the string comparison is case-sensitive.
            return PortalAliasController.Instance.GetPortalAliases().Values.Cast<DotNetNuke.Abstractions.Portals.IPortalAliasInfo>()
                .Select(alias => GetHost(alias.HttpAlias))
                .Distinct()
                .Select(alias => new ListItem { Text = alias, Value = alias, Path = "/" + alias });
        }

        private string GetHost(string alias)
        {
            // An alias with no slash is already a bare host.
            if (alias.IndexOf('/') == -1) return alias;

            // Example: virtual path "/app" and alias "host/app/en": "/app" is found at index 4,
            // plus its length 4 gives "host/app". An application at the site root skips this step.
            if (HttpRuntime.AppDomainAppVirtualPath != "/" && alias.Substring(alias.IndexOf('/')).StartsWith(HttpRuntime.AppDomainAppVirtualPath, StringComparison.OrdinalIgnoreCase))
            {
                return alias.Substring(0, alias.IndexOf(HttpRuntime.AppDomainAppVirtualPath.ToLower()) + HttpRuntime.AppDomainAppVirtualPath.Length);
            }
            // Otherwise everything from the first slash is cut: "host/en" gives "host".
            return alias.Substring(0, alias.IndexOf('/'));
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }
    }
}
