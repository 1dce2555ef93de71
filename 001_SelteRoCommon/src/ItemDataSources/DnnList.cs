/*
 * Supplies list entries from a DNN list, taking the entries under a parent key built from the
 * definition's BaseKey setting and the request's ListId parameter. All four GetData overloads end
 * in GetItems. The context overloads pass context.Portal on to the portal overloads, and the
 * searchable ones add a case-insensitive filter on the entry text. GetItems reads only the
 * definition's own settings and the request; appInfo, the portal and the parameter dictionaries
 * are not used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelteRo.Common.Actions;
using DotNetNuke.Common.Lists;
using DotNetNuke.Entities.Portals;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;

namespace SelteRo.Common.ItemDataSources
{
    public class DnnList : IItemDataSource, IItemDataSourceWithContext, IItemDataSourceSearchable
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            return GetItems(dataSourceDefinition, null);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string searchText, SettingsDictionary settings = null)
        {
            return GetItems(dataSourceDefinition, searchText);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters,
            string searchText)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, searchText, dataSourceParameters);
        }

        private IEnumerable<ListItem> GetItems(ItemDataSourceDefinition dataSourceDefinition, string searchText)
        {
            // Params merges the query string, form, cookies and server variables, so ListId may
            // come from any of them; this needs a current HTTP request.
            var qsListId = HttpContext.Current.Request.Params["ListId"];
            var allowNoParentString = dataSourceDefinition.Settings.TryGetValue("AllowNoParent", out var allowNoParentSetting) ? allowNoParentSetting : "";
            var allowNoParent = allowNoParentString?.ToLowerInvariant() == "true";
            var parentName = dataSourceDefinition.Settings.TryGetValue("BaseKey", out string baseKey) ? baseKey : "";

            // Because && binds before ||, the result is empty when no ListId is given and
            // AllowNoParent is not "true", or whenever the ListName setting is missing.
            if (!allowNoParent && string.IsNullOrEmpty(qsListId) ||
                !dataSourceDefinition.Settings.TryGetValue("ListName", out string listName))
                return new ListItem[0];

            // Example: BaseKey Region and ListId PT give the parent key Region.PT. Without BaseKey
            // the key is just the ListId, and a null ListId becomes an empty key on the next line.
            parentName = string.IsNullOrEmpty(parentName) ? qsListId : $"{parentName}.{qsListId}";
            parentName = parentName ?? string.Empty;
            // Obtemos as opções a partir da lista
            if (searchText.IsNullOrEmpty())
                return new ListController().GetListEntryInfoItems(listName, parentName)
                    .Cast<ListEntryInfo>()
                    .Select(item => new ListItem(item.Text, item.Value));

            return new ListController().GetListEntryInfoItems(listName, parentName)
                .Cast<ListEntryInfo>()
                .Where(item => item.Text.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) > -1)
                .Select(item => new ListItem(item.Text, item.Value));
        }
    }
}
