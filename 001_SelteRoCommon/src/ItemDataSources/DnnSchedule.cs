/*
 * Lists DNN scheduled jobs as items, one per record from DnnScheduleInfo.GetAllByProperty,
 * ignoring the definition and all settings; the context overload forwards to the portal overload
 * with context.Portal.
 */
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common.Actions;
using SelteRo.Common.Dnn.Jobs;
using DotNetNuke.Entities.Portals;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;

namespace SelteRo.Common.ItemDataSources
{
    public class DnnSchedule : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            // The job's type name serves both as Value and, with a leading slash, as Path, while
            // ObjectDependencies travels in the item's Settings; the projection runs only when the
            // caller enumerates it.
            return DnnScheduleInfo.GetAllByProperty().Select(s => new ListItem()
            {
                ItemId = s.ScheduleId.ToString(),
                Text = s.FriendlyName,
                Path = "/" + s.TypeFullName,
                Value = s.TypeFullName,
                Settings = new SettingsDictionary()
                {
                    ["ObjectDependencies"] = s.ObjectDependencies
                }
            });
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }
    }
}
