/*
 * Lists the time zones known to the system as items, with the display name as text and a slash
 * plus the standard name as path. The item value depends on the ValueType setting. The context
 * overload forwards to the portal overload with the context's portal and the data source
 * parameters.
 */
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;
using System;
using System.Collections.Generic;
using DotNetNuke.Entities.Portals;
using SelteRo.Common.Actions;

namespace SelteRo.Common.ItemDataSources
{
    public class TimeZoneList : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            var sources = TimeZoneInfo.GetSystemTimeZones();
            var valueType = settings.GetValue<eValueType>("ValueType", eValueType.StandardName);
            var listItems = new List<ListItem>();
            foreach (var tzi in sources)
            {
                listItems.Add(new ListItem
                {
                    Text = tzi.DisplayName,
                    Value = ConvertValue(tzi, valueType),
                    Path = "/" + tzi.StandardName
                });
            }
            return listItems;
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }

        private object ConvertValue(TimeZoneInfo tzi, eValueType valueType)
        {
            switch (valueType)
            {
                // Offsets use the base UTC offset, so daylight saving time is not reflected.
                case eValueType.MinutesOffset:
                    return tzi.BaseUtcOffset.TotalMinutes;
                case eValueType.HoursOffset:
                    return tzi.BaseUtcOffset.TotalHours;
                case eValueType.HoursOffset60:
                    // HoursOffset60 writes the minutes after the decimal point: 5.75 hours becomes
                    // 5 plus 0.45, that is 5.45, and -3.5 becomes -3 minus 0.3, that is -3.3.
                    var integerPart = tzi.BaseUtcOffset.TotalHours > 0 ? Math.Floor(tzi.BaseUtcOffset.TotalHours) : Math.Ceiling(tzi.BaseUtcOffset.TotalHours);
                    var decimalPart = (tzi.BaseUtcOffset.TotalHours % 1) * .6;
                    return integerPart + decimalPart;
                default:
                    return tzi.StandardName;
            }
        }
    }
}
