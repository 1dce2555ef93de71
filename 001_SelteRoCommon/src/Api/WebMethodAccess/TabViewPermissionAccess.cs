/*
 * Grants access when the page can be viewed, otherwise to members of the portal's administrator
 * role. The module is never consulted, and a null tab or one with DNN's null id goes straight to
 * the role test.
 */
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Permissions;

namespace SelteRo.Common.Api.WebMethodAccess
{
    public class TabViewPermissionAccess : IWebMethodAccess
    {
        public bool HasAccess(PortalSettings portal, UserInfo user, TabInfo tabInfo, ModuleInfo moduleInfo)
        {
            // first check if tab is viewable
            if (tabInfo != null && tabInfo.TabID != Null.NullInteger &&
                TabPermissionController.CanViewPage(tabInfo))
            {
                return true;
            }

            return user != null && portal != null && user.IsInRole(portal.AdministratorRoleName);
        }
    }
}
