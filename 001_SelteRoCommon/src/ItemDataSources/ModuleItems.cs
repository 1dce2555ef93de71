/*
 * Delegates item listing to an installed module. It finds the desktop module named by the
 * "DesktopModuleFriendlyName" setting, creates that module's business controller class as
 * IPortableModuleItems, and returns what the controller's GetItems gives for the nested "Settings"
 * dictionary.
 */
using SelteRo.Common.Serialization;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;
using System.Collections.Generic;

namespace SelteRo.Common.ItemDataSources
{
    public class ModuleItems : IItemDataSource
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition def, SettingsDictionary settings = null)
        {
            var itemsList = new List<ListItem>();

            var friendlyName = settings.GetValue<string>("DesktopModuleFriendlyName");
            var moduleSettings = new SettingsDictionary(settings.GetValue<Dictionary<string,object>>("Settings", new Dictionary<string,object>()));

            var desktopModule = DesktopModuleController.GetDesktopModuleByFriendlyName(friendlyName);

            // An unknown friendly name, or a controller instance that comes back null, returns an
            // empty list rather than failing.
            if (desktopModule == null)
            {
                return itemsList;
            }

            var portableObjectClassInstance = ReflectionUtil.CreateInstance<IPortableModuleItems>(desktopModule.BusinessControllerClass);

            if (portableObjectClassInstance != null)
            {
                itemsList = portableObjectClassInstance.GetItems(moduleSettings);
            }

            return itemsList;
        }
    }
}
