/*
 * Grants access when the page can be managed, otherwise when the module can be administered, and
 * finally to members of the portal's administrator role. A missing tab or module, or one whose id
 * is DNN's null integer, skips that check instead of failing.
 */
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Permissions;

namespace SelteRo.Common.Api.WebMethodAccess
{
    public class ModuleEditPermissionAccess : IWebMethodAccess
    {
        public bool HasAccess(PortalSettings portal, UserInfo user, TabInfo tabInfo, ModuleInfo moduleInfo)
        {
            // first check if page editable
            if (tabInfo != null && tabInfo.TabID != Null.NullInteger &&
                TabPermissionController.CanManagePage(tabInfo))
            {
                return true;
            }

            // no page, or page not editable, then check if module is editable.
            if (moduleInfo != null && moduleInfo.ModuleID != Null.NullInteger &&
                ModulePermissionController.CanAdminModule(moduleInfo))
            {

                return true;
            }

            return user != null && portal != null && user.IsInRole(portal.AdministratorRoleName);
        }
    }
}
