/*
 * Contract for a data source that returns list items for an app, a DNN portal and a data source
 * definition, with optional settings, plus an enum of value kinds such as minute and hour offsets.
 */
using System.Collections.Generic;
using ElveZa.Lists.Models;
using SelteRo.Common.ItemDataSources;
using DotNetNuke.Entities.Portals;
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;

namespace SelteRo.Common.ItemDataSources { 
    public interface IItemDataSource {
        IEnumerable<ListItem> GetData(AppInfo appInfo,
            PortalSettings portalSettings,
            ItemDataSourceDefinition dataSourceDefinition,
            SettingsDictionary settings = null);
    }

    public enum eValueType {
        StandardName,
        MinutesOffset,
        HoursOffset,
        HoursOffset60
    }
}
