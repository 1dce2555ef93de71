/*
 * Checks module usage, indexing permission and management rights through DNN's module, tab and
 * permission controllers. Each call queries the framework afresh, and the class keeps no state.
 */
using System;

using DotNetNuke.Entities.Modules;

using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Entities.Tabs;
using System.Security.Principal;

namespace SelteRo.Common.Dnn
{
    public class ModuleControllerEx
    {
        public bool IsModuleUsed(string moduleFriendlyName, bool includeDeleted)
        {
            // A module counts when its friendly name matches exactly (case-sensitive) and either
            // it is not deleted or includeDeleted is true. The first match returns true.
            foreach (var item in DotNetNuke.Framework.ServiceLocator<IModuleController, ModuleController>.Instance.GetAllModules())
                if (item.DesktopModule.FriendlyName == moduleFriendlyName && !item.IsDeleted | includeDeleted)
                    return true;

            return false;
        }

        public bool IsModuleInPortal(string moduleFriendlyName, int portalId)
        {
            return DotNetNuke.Framework.ServiceLocator<IModuleController, ModuleController>.Instance.GetModulesByDefinition(portalId, moduleFriendlyName).Count > 0;
        }

        /// <summary>
        /// Determines whether the module is allowed for Indexing by the host
        /// </summary>
        /// <param name="module"></param>
        /// <returns></returns>
        public bool IsModuleAllowedForIndexing(ModuleInfo module)
        {
            // Indexing is denied only when the AllowIndex setting's text is exactly "False". A
            // missing setting, or any other value such as "false", allows it.
            if (module.ModuleSettings.Count > 0 && module.ModuleSettings.ContainsKey("AllowIndex"))
                if (module.ModuleSettings["AllowIndex"].ToString() == "False")
                    return false;

            return true;
        }

        [Obsolete("Use IModulePermissionService.HasModuleEditAccess(moduleInfo, \"EDIT\")")]
        public bool CanManage(UserInfo userInfo, PortalSettings portalSettings, ModuleInfo module)
        {
            // Checks run in order. Portal administrators pass even for a null module. Next comes
            // page management, checked only if the tab has any permissions. Last comes module
            // content editing, checked only if the module has any permissions.
            if (userInfo.IsInRole(portalSettings.AdministratorRoleName))
                return true;

            if (module == null)
                return false;

            var tabPermissions = TabPermissionController.GetTabPermissions(module.TabID, module.PortalID);
            if (tabPermissions.Count > 0)
                if (TabPermissionController.CanManagePage(TabController.Instance.GetTab(module.TabID, module.PortalID, false)))
                    return true;

            var modPermissions = ModulePermissionController.GetModulePermissions(module.ModuleID, module.TabID);
            if (modPermissions.Count > 0 && ModulePermissionController.CanEditModuleContent(module))
                return true;

            return false;
        }        
    }
}
