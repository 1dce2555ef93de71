/*
 * Sorts list items by the definition's "OrderBy" setting, case-insensitively: "value" sorts by
 * Value and "text" sorts by Text.
 */
using System.Collections.Generic;
using System.Linq;
using ElveZa.Lists.Models;

namespace SelteRo.Common.ItemDataSources
{
    public static class DataSourceUtils
    {
        public static IEnumerable<ListItem> SortBySetting(IEnumerable<ListItem> listItems, ItemDataSourceDefinition dataSourceDefinition)
        {
            if (dataSourceDefinition.Settings.ContainsKey("OrderBy") && dataSourceDefinition.Settings["OrderBy"].Equals("value", System.StringComparison.OrdinalIgnoreCase))
                return listItems.OrderBy(listItem => listItem.Value);
            else if (dataSourceDefinition.Settings.ContainsKey("OrderBy") && dataSourceDefinition.Settings["OrderBy"].Equals("text", System.StringComparison.OrdinalIgnoreCase))
                return listItems.OrderBy(listItem => listItem.Text);
            
            // When the setting is missing or holds any other value, the input sequence comes back
            // unsorted.
            return listItems;
        }
    }
}
