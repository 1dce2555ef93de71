/*
 * Builds list items from a block of text, one item per line. The text comes from an "Items"
 * setting or, when that is empty, from the container's "Values" setting. There are two parallel
 * paths: GetItems(ListQuery) for the list-service contract, and a private GetItems driven by
 * ActionContext that backs all four GetData overloads. Both apply tokens before splitting, filter
 * by search text, and hand each line to IListService.ParseListItem.
 */
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;
using ElveZa.Lists.Services;
using ElveZa.Tokens.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DotNetNuke.Entities.Portals;

namespace SelteRo.Common.ItemDataSources
{
    public partial class Items : IItemDataSource, IItemDataSourceWithContext, IItemDataSourceSearchable, IListSource
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            // Passing null search text means no filtering.
            return GetData(appInfo, portalSettings, dataSourceDefinition, null, settings);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string searchText, SettingsDictionary settings = null)
        {
            // Only AppInfo and PortalSettings are set, and the container settings are empty, so
            // the "Values" fallback and the LinkTo flag cannot apply on this path. Null settings
            // become an empty dictionary.
            var context = new ActionContext { AppInfo = appInfo, PortalSettings = portalSettings };
            return GetItems(context, settings ?? new SettingsDictionary(), new SettingsDictionary(), searchText);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetItems(context, dataSourceParameters, containerParameters);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string searchText)
        {
            return GetItems(context, dataSourceParameters, containerParameters, searchText);
        }

        public Task<IEnumerable<ListItem>> GetItems(ListQuery query)
        {
            // backwards comp
            var listItems = new List<ListItem>();
            var itemsText = query.ListSettings.GetValue<string>("Items", "");

            if (string.IsNullOrEmpty(itemsText))
            {
                itemsText = query.ContainerSettings.GetValue<string>("Values", "");
            }

            var allowLinkToAttribute = query.ContainerSettings.GetValue<System.Collections.ArrayList>("LinkTo", new System.Collections.ArrayList());
            // Link-to parsing is enabled only when the LinkTo list has a first entry whose text is
            // non-empty; an absent or empty list leaves it off.
            var sureAllowLinkToAttribute = allowLinkToAttribute.Count > 0 && allowLinkToAttribute[0].ToString() != "";

            // Tokens are applied to the whole text before splitting, so a token that expands to
            // several lines yields several items. Empty lines are dropped; for example, "a\n\nb"
            // gives two lines.
            var lines = query.Tokenizer.ApplyTokens(itemsText).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (!query.Search.IsNullOrEmpty())
            {
                // Case-insensitive substring match against the whole tokenized line; for example,
                // search "A" keeps "cat" and drops "dog".
                lines = lines.Where(x => x.IndexOf(query.Search, StringComparison.OrdinalIgnoreCase) > -1).ToArray();
            }

            foreach (var line in lines)
            {
                // The list service is resolved from the container again for each line.
                listItems.Add(ElveZa.Ioc.RootContainer.ServiceResolver.Invoke().Resolve<IListService>(false).ParseListItem(query.Tokenizer, line, sureAllowLinkToAttribute));
            }

            // The work is synchronous; the list is only wrapped in an already completed task.
            return Task.FromResult(listItems.AsEnumerable());
        }

        private IEnumerable<ListItem> GetItems(ActionContext context, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string searchText = null)
        {
            // backwards comp
            var listItems = new List<ListItem>();
            var itemsText = dataSourceParameters.GetValue<string>("Items", "");

            if (string.IsNullOrEmpty(itemsText))
            {
                itemsText = containerParameters.GetValue<string>("Values", "");
            }

            var allowLinkToAttribute = containerParameters.GetValue<System.Collections.ArrayList>("LinkTo", new System.Collections.ArrayList());
            var sureAllowLinkToAttribute = allowLinkToAttribute.Count > 0 && allowLinkToAttribute[0].ToString() != "";

            // On this path tokens come from the action context rather than from a query tokenizer.
            var tokenizedItemsText = context.ApplyAllTokens(itemsText);

            var lines = tokenizedItemsText.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (!searchText.IsNullOrEmpty())
            {
                lines = lines.Where(x => x.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) > -1).ToArray();
            }

            foreach (var line in lines)
            {
                listItems.Add(ElveZa.Ioc.RootContainer.ServiceResolver.Invoke().Resolve<IListService>(false).ParseListItem(context, line, sureAllowLinkToAttribute));
            }

            return listItems;
        }
    }
}
