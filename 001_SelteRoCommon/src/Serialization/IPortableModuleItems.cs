/*
 * Lists, exports and imports list items as a string, each with optional settings; import can
 * replace existing items.
 */
using ElveZa.Lists.Models;
using System.Collections.Generic;
 

namespace SelteRo.Common.Serialization {
    public interface IPortableModuleItems {
        List<ListItem> GetItems(SettingsDictionary settings = null);

        string Export(List<ListItem> itemsToExport, SettingsDictionary settings = null);

        void Import(string serializedItems, bool replaceExisting, SettingsDictionary settings = null);
    }
}
