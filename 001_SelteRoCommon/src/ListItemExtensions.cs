using System;
using ElveZa.Lists.Models;

namespace SelteRo.Common
{
    /// <summary>
    /// Extension classes for Dnn List Item class
    /// </summary>
    public static class ListItemExtensions
    {
        /// <summary>
        /// Expand all settings values for ListItem items
        /// </summary>
        /// <param name="item"></param>
        /// <param name="title"></param>
        /// <param name="setterAction"></param>
        public static void ExpandTokens(this ListItem item, string title, Action<string, string> setterAction)
        {
            // A missing item or settings collection quietly adds no tokens.
            if (item == null || item.Settings == null)
            {
                return;
            }

            foreach (string key in item.Settings.Keys)
            {
                // Each key becomes "title:key", so a ListItem titled "Color" with setting "Hex"
                // yields token "Color:Hex"; a null setting value throws here.
                setterAction(title + ":" + key, item.Settings[key].ToString());
            }
        }
    }
}
