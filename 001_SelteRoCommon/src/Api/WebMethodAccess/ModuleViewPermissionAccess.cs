/*
 * Grants view access from page and module permissions, with the portal's administrator role as the
 * last fallback.
 */
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Permissions;

namespace SelteRo.Common.Api.WebMethodAccess
{
    public class ModuleViewPermissionAccess : IWebMethodAccess
    {
        public bool HasAccess(PortalSettings portal, UserInfo user, TabInfo tabInfo, ModuleInfo moduleInfo)
        {
            // first check if page viewable
            if (tabInfo != null && tabInfo.TabID != Null.NullInteger)
            {
                // if tab is viewable..check if module is also viewable
                if (TabPermissionController.CanViewPage(tabInfo) && HasAccessOnModule(moduleInfo))
                {
                    return true;
                }
            }
            else if (HasAccessOnModule(moduleInfo))
            {
                return true;
            }
            

            return user != null && portal != null && user.IsInRole(portal.AdministratorRoleName);
        }

        private static bool HasAccessOnModule(ModuleInfo moduleInfo)
        {
            // A null module, or one with DNN's null module id, is never viewable here, so with a
            // tab present the page check alone cannot grant access.
            return moduleInfo != null && moduleInfo.ModuleID != Null.NullInteger &&
                   ModulePermissionController.CanViewModule(moduleInfo);
        }
    }
}
