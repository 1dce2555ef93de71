/*
 * Thin helpers over the DNN tab APIs: copying permission entries between collections, fetching a
 * tab through the tab controller, and reading a tab's AllowIndex setting.
 */
using SelteRo.Common;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;

namespace SelteRo.Common.Dnn
{
    public class TabControllerEx
    {

        public TabControllerEx()
        {
        }

        /// <summary>
        /// Builds a new entry for each original entry, copying the allow flag, role id, role name,
        /// tab id and permission id, and adds it to destination. The user id is not copied.
        /// </summary>
        public void CopyPermissions(TabPermissionCollection original, TabPermissionCollection destination)
        {
            if (destination == null)
                destination = new TabPermissionCollection();
            for (int i = 0; i < original.Count; i++)
            {
                var originalPermission = original[i];
                var copiedPermission = new TabPermissionInfo();
                copiedPermission.AllowAccess = originalPermission.AllowAccess;
                copiedPermission.RoleID = originalPermission.RoleID;
                copiedPermission.RoleName = originalPermission.RoleName;
                copiedPermission.TabID = originalPermission.TabID;
                copiedPermission.PermissionID = originalPermission.PermissionID;
                destination.Add(copiedPermission);
            }
        }

        public TabInfo GetTab(int TabId, int PortalId, bool ignoreCache)
        {
            // ignoreCache is passed through to the tab controller.
            return ServiceLocator<ITabController, TabController>.Instance.GetTab(TabId, PortalId, ignoreCache);
        }

        public bool IsTabAllowedForIndexing(TabInfo tab)
        {
            // Only a stored AllowIndex whose string form is exactly "False" blocks indexing. A
            // missing setting, or any other value including "false", allows indexing.
            if(tab.TabSettings.Count > 0 && tab.TabSettings.ContainsKey("AllowIndex") && tab.TabSettings["AllowIndex"].ToString() == "False")
            {
                return false;
            }
            return true;
        }

    }
}
