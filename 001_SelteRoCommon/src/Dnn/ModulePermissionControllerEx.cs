/*
 * Wraps the static module permission lookup in a virtual instance method, which a subclass can
 * override.
 */
using DotNetNuke.Security.Permissions;

namespace SelteRo.Common.Dnn
{
    public class ModulePermissionControllerEx
    {
        private ModulePermissionController _controller = new ModulePermissionController();
        
        public virtual ModulePermissionCollection GetModulePermissions(int moduleId, int tabId)
        {
            return ModulePermissionController.GetModulePermissions(moduleId, tabId);
        }
    }
}
