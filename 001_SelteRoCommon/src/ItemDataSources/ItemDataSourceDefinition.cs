/*
 * Describes a stored list-source spec whose TypeStr names a class, and turns that spec into list
 * items by creating the class and calling whichever data-source interface it offers. GetData first
 * tokenizes the caller's parameters against the spec's parameter definitions, then picks an
 * interface based on which inputs are present. GetDataWithoutContext makes the same choice but
 * passes settings as given. Both pass the result through SortBySetting, which reorders it only
 * when the spec's OrderBy setting asks for it.
 */
using SelteRo.Common.Actions;
using Newtonsoft.Json;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;
using ElveZa.Lists.Specs;
using ElveZa.Parameters.Tokenizers;
using ElveZa.Specs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.ItemDataSources
{
    [SpecFolder("ItemDataSources")]
    public class ItemDataSourceDefinition : ListSourceSpec
    {
        /// <summary>
        /// Each of these four properties builds a fresh instance from TypeStr on every read, so one
        /// GetData call can create several instances. The checks below move to the next branch
        /// whenever a property yields null.
        /// </summary>
        [JsonIgnore]
        public IItemDataSource DataSource => ReflectionUtil.CreateInstance<IItemDataSource>(TypeStr);

        [JsonIgnore]
        public IItemDataSourceWithContext DataSourceWithContext => ReflectionUtil.CreateInstance<IItemDataSourceWithContext>(TypeStr);
        
        [JsonIgnore]
        public IItemDataSourceSearchable DataSourceSearchable => ReflectionUtil.CreateInstance<IItemDataSourceSearchable>(TypeStr);

        [JsonIgnore]
        public IItemDataSourceWithHierarchy DataSourceWithHierarchy => ReflectionUtil.CreateInstance<IItemDataSourceWithHierarchy>(TypeStr);

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string searchText, string parentPath, string parentId, string initiallySelected)
        {
            if (context == null)
            {
                throw new ArgumentNullException("Context is null. At least set Portal property.");
            }

            IEnumerable<ListItem> data = null;

            var tokenizedParameters = new SettingsDictionary();

            // Group join: each passed parameter is paired with the first definition in Parameters
            // whose Id equals its key, or with null when none matches. Parameters without a
            // definition therefore still reach the tokenizer lookup, with a null definition.
            var allParameters = from pk in dataSourceParameters
                                join def in Parameters
                                    on pk.Key equals def.Id into def
                                select new
                                {
                                    pk.Key,
                                    pk.Value,
                                    Definition = def.FirstOrDefault()
                                };
            // Lazy defers resolving the tokenizer factory until the first parameter needs it, so
            // an empty parameter set never touches the container.
            var tokenizerFactory = new Lazy<IParameterTokenizerFactory>(() => ElveZa.Ioc.RootContainer.ServiceResolver.Invoke().Resolve<IParameterTokenizerFactory>(false));
            foreach (var p in allParameters)
            {
                var tokenizer = tokenizerFactory.Value.GetTokenizer(p.Definition);
                tokenizedParameters.Add(p.Key, tokenizer.Tokenize(context, p.Value));
            }

            // Branch order sets priority: search text wins over initiallySelected, which wins over
            // parentPath. For example, searchText "ab" with parentPath "/1" goes to the searchable
            // source when the type offers one; otherwise it falls through to the hierarchy checks.
            if (DataSourceSearchable != null && !searchText.IsNullOrEmpty())
            {
                data = DataSourceSearchable.GetData(appInfo, context, this, tokenizedParameters, containerParameters, searchText);
            }
            else if (DataSourceWithHierarchy != null && !initiallySelected.IsNullOrEmpty())
            {
                data = DataSourceWithHierarchy.GetInitiallySelected(appInfo, context, this, tokenizedParameters, containerParameters, initiallySelected);
            }
            else if (DataSourceWithHierarchy != null && !parentPath.IsNullOrEmpty())
            {
                data = DataSourceWithHierarchy.GetDescendents(appInfo, context, this, tokenizedParameters, containerParameters, parentPath, parentId);
            }
            else if (DataSourceWithContext != null)
            {
                data = DataSourceWithContext.GetData(appInfo, context, this, tokenizedParameters, containerParameters);
            }
            else if (DataSource != null)
            {
                // The plain interface receives only the portal from the context, together with the
                // tokenized parameters.
                data = DataSource.GetData(appInfo, context.Portal, this, tokenizedParameters);
            }
            else
            {
                throw new Exception("Invalid type for data source " + TypeStr);
            }
            return SortBySetting(data, this);
        }

        /// <summary>
        /// Same dispatch without an ActionContext: parameters are passed as given, not tokenized.
        /// The type must implement the plain IItemDataSource even when the searchable or hierarchy
        /// branch ends up being used.
        /// </summary>
        public IEnumerable<ListItem> GetDataWithoutContext(AppInfo appInfo, DotNetNuke.Entities.Portals.PortalSettings portal, string searchText, string parentPath, string parentId, string initiallySelected, SettingsDictionary settings = null)
        {
            if (DataSource == null)
            {
                throw new Exception("Invalid type for data source without context" + TypeStr);
            }

            IEnumerable<ListItem> data = null;

            if (DataSourceSearchable != null && !searchText.IsNullOrEmpty())
            {
                data = DataSourceSearchable.GetData(appInfo, portal, this, searchText, settings);
            }
            else if (DataSourceWithHierarchy != null && !initiallySelected.IsNullOrEmpty())
            {
                data = DataSourceWithHierarchy.GetInitiallySelected(appInfo, portal, this, initiallySelected, settings);
            }
            else if (DataSourceWithHierarchy != null && !parentPath.IsNullOrEmpty())
            {
                data = DataSourceWithHierarchy.GetDescendents(appInfo, portal, this, parentPath, parentId, settings);
            }
            else if (DataSource != null)
            {
                data = DataSource.GetData(appInfo, portal, this, settings);
            }
            else
            {
                throw new Exception("Invalid type for data source " + TypeStr);
            }
            return SortBySetting(data, this);
        }

        /// <summary>
        /// An OrderBy setting of "value" or "text", in any case, sorts by that property through
        /// deferred LINQ. Any other value, or no OrderBy key, returns the items in the source's own
        /// order; for example, OrderBy "Text" yields items ordered by Text.
        /// </summary>
        private static IEnumerable<ListItem> SortBySetting(IEnumerable<ListItem> listItems, ItemDataSourceDefinition dataSourceDefinition)
        {
            if (dataSourceDefinition.Settings.ContainsKey("OrderBy") && dataSourceDefinition.Settings["OrderBy"].Equals("value", StringComparison.OrdinalIgnoreCase))
            {
                return listItems.OrderBy(listItem => listItem.Value);
            }
            else if (dataSourceDefinition.Settings.ContainsKey("OrderBy") && dataSourceDefinition.Settings["OrderBy"].Equals("text", StringComparison.OrdinalIgnoreCase))
            {
                return listItems.OrderBy(listItem => listItem.Text);
            }
            return listItems;
        }
    }
}
