// Stand-in for DNN's DotNetNuke.Security: roles, permissions and membership over the
// in-memory site.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Services.FileSystem;

namespace DotNetNuke.Security.Roles
{
    public enum SecurityMode
    {
        SecurityRole = 0,
        SocialGroup = 1,
        Both = 2
    }

    public enum RoleStatus
    {
        Pending = -1,
        Disabled = 0,
        Approved = 1
    }

    public class RoleInfo
    {
        public int RoleID { get; set; } = -1;
        public int PortalID { get; set; }
        public string RoleName { get; set; }
        public string Description { get; set; }
        public int RoleGroupID { get; set; } = -1;
        public bool IsPublic { get; set; }
        public bool AutoAssignment { get; set; }
        public SecurityMode SecurityMode { get; set; }
        public RoleStatus Status { get; set; } = RoleStatus.Approved;
    }

    public class RoleGroupInfo
    {
        public int RoleGroupID { get; set; }
        public int PortalID { get; set; }
        public string RoleGroupName { get; set; }
    }

    public interface IRoleController
    {
        RoleInfo GetRoleById(int portalId, int roleId);
        RoleInfo GetRoleByName(int portalId, string roleName);
        IList<RoleInfo> GetRoles(int portalId);
        IList<UserInfo> GetUsersByRole(int portalId, string roleName);
    }

    public class RoleController : ServiceLocator<IRoleController, RoleController>, IRoleController
    {
        public RoleInfo GetRoleById(int portalId, int roleId) => Site.Roles.FirstOrDefault(r => r.PortalID == portalId && r.RoleID == roleId);

        public RoleInfo GetRoleByName(int portalId, string roleName)
            => Site.Roles.FirstOrDefault(r => r.PortalID == portalId && string.Equals(r.RoleName, roleName, StringComparison.OrdinalIgnoreCase));

        public IList<RoleInfo> GetRoles(int portalId) => Site.Roles.Where(r => r.PortalID == portalId).ToList();

        public IList<UserInfo> GetUsersByRole(int portalId, string roleName)
            => Site.Users.Where(u => u.PortalID == portalId && u.Roles.Contains(roleName, StringComparer.OrdinalIgnoreCase)).ToList();

        public static RoleGroupInfo GetRoleGroup(int portalId, int roleGroupId)
            => Site.RoleGroups.FirstOrDefault(g => g.PortalID == portalId && g.RoleGroupID == roleGroupId);
    }
}

namespace DotNetNuke.Security.Permissions
{
    public class PermissionInfo
    {
        public int PermissionID { get; set; }
        public string PermissionCode { get; set; }
        public string PermissionKey { get; set; }
        public string PermissionName { get; set; }
    }

    public abstract class PermissionInfoBase
    {
        public int PermissionID { get; set; }
        public string PermissionKey { get; set; }
        public string PermissionName { get; set; }
        public int RoleID { get; set; } = -1;
        public string RoleName { get; set; }
        public int UserID { get; set; } = -1;
        public bool AllowAccess { get; set; }

        /// <summary>
        /// A permission given by id only takes its key and name from the permission it names.
        /// </summary>
        internal void Complete()
        {
            var permission = Site.Permissions.FirstOrDefault(p => p.PermissionID == PermissionID);
            PermissionKey = PermissionKey ?? permission?.PermissionKey;
            PermissionName = PermissionName ?? permission?.PermissionName;
        }
    }

    public class TabPermissionInfo : PermissionInfoBase
    {
        public int TabID { get; set; }
    }

    public class ModulePermissionInfo : PermissionInfoBase
    {
        public int ModuleID { get; set; }
    }

    public class TabPermissionCollection : CollectionBase, IEnumerable<TabPermissionInfo>
    {
        public TabPermissionInfo this[int index] => (TabPermissionInfo) List[index];

        public int Add(TabPermissionInfo value)
        {
            value.Complete();
            return List.Add(value);
        }

        public void Remove(TabPermissionInfo value) => List.Remove(value);

        public new IEnumerator<TabPermissionInfo> GetEnumerator() => InnerList.Cast<TabPermissionInfo>().GetEnumerator();
    }

    public class ModulePermissionCollection : CollectionBase, IEnumerable<ModulePermissionInfo>
    {
        public ModulePermissionInfo this[int index] => (ModulePermissionInfo) List[index];

        public int Add(ModulePermissionInfo value)
        {
            value.Complete();
            return List.Add(value);
        }

        public void Remove(ModulePermissionInfo value) => List.Remove(value);

        public new IEnumerator<ModulePermissionInfo> GetEnumerator() => InnerList.Cast<ModulePermissionInfo>().GetEnumerator();
    }

    public class PermissionController
    {
        public ArrayList GetPermissionByCodeAndKey(string permissionCode, string permissionKey)
            => new ArrayList(Site.Permissions.Where(p => p.PermissionCode == permissionCode && (permissionKey == null || p.PermissionKey == permissionKey)).ToList());

        public static ArrayList GetPermissionsByTab() => new ArrayList(Site.Permissions.Where(p => p.PermissionCode == "SYSTEM_TAB").ToList());
    }

    public class TabPermissionController
    {
        public static bool CanViewPage(TabInfo tab) => tab != null && Site.HasPermission(tab.TabPermissions, "VIEW", tab.PortalID);

        public static bool CanManagePage(TabInfo tab) => tab != null && Site.HasPermission(tab.TabPermissions, "EDIT", tab.PortalID);

        /// <summary>
        /// portalId is ignored here, so the first tab with that id anywhere on the site supplies
        /// the permissions, while DNN reads them from the given portal's tab permissions.
        /// </summary>
        public static TabPermissionCollection GetTabPermissions(int tabId, int portalId)
            => Site.Tabs.FirstOrDefault(t => t.TabID == tabId)?.TabPermissions ?? new TabPermissionCollection();
    }

    public class FolderPermissionController
    {
        /// <summary>
        /// Folders are viewable by all users, as the portal template sets them, except the Users
        /// tree that holds the users' own folders: only administrators view those here.
        /// </summary>
        public static bool CanViewFolder(FolderInfo folder) => folder != null
            && (!folder.FolderPath.StartsWith("Users/", StringComparison.OrdinalIgnoreCase) || Site.HasPermission(Enumerable.Empty<PermissionInfoBase>(), "READ", folder.PortalID));
    }

    public class ModulePermissionController
    {
        public static bool CanViewModule(ModuleInfo module) => module != null && Site.HasPermission(module.ModulePermissions, "VIEW", module.PortalID);

        public static bool CanEditModuleContent(ModuleInfo module) => module != null && Site.HasPermission(module.ModulePermissions, "EDIT", module.PortalID);

        public static bool CanAdminModule(ModuleInfo module) => CanEditModuleContent(module);

        /// <summary>
        /// tabId is ignored here, so the first module with that id supplies the permissions, or an
        /// empty collection is returned when there is none, while DNN reads them from the given
        /// tab's module permissions.
        /// </summary>
        public static ModulePermissionCollection GetModulePermissions(int moduleId, int tabId)
            => Site.Modules.FirstOrDefault(m => m.ModuleID == moduleId)?.ModulePermissions ?? new ModulePermissionCollection();
    }
}

namespace DotNetNuke.Security.Membership
{
    public enum UserCreateStatus
    {
        AddUser = 0,
        UsernameAlreadyExists = 1,
        UserAlreadyRegistered = 2,
        DuplicateEmail = 3,
        InvalidUserName = 9,
        UnexpectedError = 11,
        Success = 13
    }
}
