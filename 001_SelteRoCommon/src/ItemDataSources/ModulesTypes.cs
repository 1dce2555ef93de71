/*
 * Lists the desktop modules available to the portal, shown by friendly name and valued by
 * DesktopModuleID. Each gets a path of "/" plus that id, for example "/75".
 */
using SelteRo.Common.Actions;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.ItemDataSources
{
    public class ModulesTypes : IItemDataSource
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition def, SettingsDictionary settings = null)
        {
            return DesktopModuleController.GetDesktopModules(portalSettings.PortalId).Values.Select(m => new ListItem
            {
                Text = m.FriendlyName,
                Value = m.DesktopModuleID,                
                Path = $"/{m.DesktopModuleID}"
            });
        }
    }
}
