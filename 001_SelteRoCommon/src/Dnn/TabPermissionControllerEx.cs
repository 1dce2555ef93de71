/*
 * Returns a tab's permission collection for a portal through an overridable instance method.
 */
using DotNetNuke.Security.Permissions;

namespace SelteRo.Common.Dnn
{
    public class TabPermissionControllerEx
    {
        private TabPermissionController _controller = new TabPermissionController();

        public virtual TabPermissionCollection GetTabPermissions(int tabId, int portalId)
        {
            return TabPermissionController.GetTabPermissions(tabId, portalId);
        }
    }
}
