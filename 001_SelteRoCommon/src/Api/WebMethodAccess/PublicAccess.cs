/*
 * Grants every request regardless of portal, user, tab or module, so even a request with no user
 * passes.
 */
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;

namespace SelteRo.Common.Api.WebMethodAccess
{
    public class PublicAccess : IWebMethodAccess
    {
        public bool HasAccess(PortalSettings portal, UserInfo user, TabInfo tabInfo, ModuleInfo moduleInfo)
        {
            return true;
        }
    }
}
