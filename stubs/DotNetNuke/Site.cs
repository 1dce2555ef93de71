// Stand-in for the DNN platform: the one small site that the stand-in's controllers read and
// write, held in memory in place of DNN's database.
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Common.Lists;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Definitions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Profile;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Security.Roles;
using DotNetNuke.Services.Installer.Packages;
using DotNetNuke.Services.Localization;
using DotNetNuke.Services.Scheduling;

namespace DotNetNuke
{
    internal static class Site
    {
        public const int AllUsersRoleId = -1;
        public const int UnauthenticatedRoleId = -3;

        public static readonly List<PortalInfo> Portals = new List<PortalInfo>();
        public static readonly List<PortalAliasInfo> Aliases = new List<PortalAliasInfo>();
        public static readonly List<TabInfo> Tabs = new List<TabInfo>();
        public static readonly List<ModuleInfo> Modules = new List<ModuleInfo>();
        public static readonly List<DesktopModuleInfo> DesktopModules = new List<DesktopModuleInfo>();
        public static readonly List<ModuleDefinitionInfo> ModuleDefinitions = new List<ModuleDefinitionInfo>();
        public static readonly List<UserInfo> Users = new List<UserInfo>();
        public static readonly List<RoleInfo> Roles = new List<RoleInfo>();
        public static readonly List<RoleGroupInfo> RoleGroups = new List<RoleGroupInfo>();
        public static readonly List<PermissionInfo> Permissions = new List<PermissionInfo>();
        public static readonly List<PackageInfo> Packages = new List<PackageInfo>();
        public static readonly List<ListEntryInfo> ListEntries = new List<ListEntryInfo>();
        public static readonly List<Locale> Locales = new List<Locale>();
        public static readonly List<ScheduleItem> Schedule = new List<ScheduleItem>();
        public static readonly List<ProfilePropertyDefinition> ProfileProperties = new List<ProfilePropertyDefinition>();
        public static readonly Dictionary<string, string> HostSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<int, Dictionary<string, string>> PortalSettings = new Dictionary<int, Dictionary<string, string>>();
        public static readonly object Lock = new object();

        static Site()
        {
            Portals.Add(new PortalInfo { PortalID = 0, PortalName = "My Website", HomeTabId = 1, AdministratorRoleId = 0, AdministratorRoleName = "Administrators", HomeDirectory = "Portals/0", CultureCode = "en-US", DefaultLanguage = "en-US" });
            Aliases.Add(new PortalAliasInfo { PortalAliasID = 1, PortalID = 0, HTTPAlias = "localhost", IsPrimary = true, CultureCode = "" });

            Roles.Add(new RoleInfo { RoleID = 0, PortalID = 0, RoleName = "Administrators", Description = "Administrators of this Website", RoleGroupID = -1 });
            Roles.Add(new RoleInfo { RoleID = 1, PortalID = 0, RoleName = "Registered Users", Description = "Registered Users", RoleGroupID = -1, AutoAssignment = true });

            Users.Add(new UserInfo { UserID = 1, PortalID = 0, Username = "host", DisplayName = "SuperUser Account", FirstName = "SuperUser", LastName = "Account", Email = "host@localhost", IsSuperUser = true });
            Users.Add(new UserInfo { UserID = 2, PortalID = 0, Username = "admin", DisplayName = "Administrator Account", FirstName = "Administrator", LastName = "Account", Email = "admin@localhost", Roles = new[] { "Administrators", "Registered Users" } });
            Users.Add(new UserInfo { UserID = 3, PortalID = 0, Username = "user", DisplayName = "Registered User", FirstName = "Registered", LastName = "User", Email = "user@localhost", Roles = new[] { "Registered Users" } });

            Permissions.Add(new PermissionInfo { PermissionID = 1, PermissionCode = "SYSTEM_TAB", PermissionKey = "VIEW", PermissionName = "View Tab" });
            Permissions.Add(new PermissionInfo { PermissionID = 2, PermissionCode = "SYSTEM_TAB", PermissionKey = "EDIT", PermissionName = "Edit Tab" });
            Permissions.Add(new PermissionInfo { PermissionID = 3, PermissionCode = "SYSTEM_MODULE_DEFINITION", PermissionKey = "VIEW", PermissionName = "View" });
            Permissions.Add(new PermissionInfo { PermissionID = 4, PermissionCode = "SYSTEM_MODULE_DEFINITION", PermissionKey = "EDIT", PermissionName = "Edit" });

            AddTab(new TabInfo { TabID = 1, PortalID = 0, TabName = "Home", TabPath = "//Home", ParentId = -1, TabOrder = 1 }, AllUsersRoleId);
            AddTab(new TabInfo { TabID = 2, PortalID = 0, TabName = "About Us", TabPath = "//Home//AboutUs", ParentId = 1, TabOrder = 3 }, AllUsersRoleId);
            AddTab(new TabInfo { TabID = 3, PortalID = 0, TabName = "Admin", TabPath = "//Admin", ParentId = -1, TabOrder = 5 }, 0);
            AddTab(new TabInfo { TabID = 4, PortalID = 0, TabName = "Site Settings", TabPath = "//Admin//SiteSettings", ParentId = 3, TabOrder = 7 }, 0);
            AddTab(new TabInfo { TabID = 5, PortalID = -1, TabName = "Host", TabPath = "//Host", ParentId = -1, TabOrder = 9 }, 0);
            AddTab(new TabInfo { TabID = 6, PortalID = -1, TabName = "Extensions", TabPath = "//Host//Extensions", ParentId = 5, TabOrder = 11 }, 0);

            DesktopModules.Add(new DesktopModuleInfo { DesktopModuleID = 1, ModuleName = "DNN_HTML", FriendlyName = "HTML", FolderName = "HTML", Version = "09.10.02", BusinessControllerClass = "DotNetNuke.Modules.Html.HtmlTextController, DotNetNuke.Modules.Html" });
            ModuleDefinitions.Add(new ModuleDefinitionInfo { ModuleDefID = 1, DesktopModuleID = 1, FriendlyName = "Text/HTML", DefinitionName = "Text/HTML" });
            AddModule(new ModuleInfo { ModuleID = 10, TabID = 1, PortalID = 0, ModuleTitle = "Welcome", ModuleDefID = 1, DesktopModuleID = 1, UniqueId = new Guid("6a1e5c0e-2d6b-4c49-9a0a-0a6a7f2f1c10") });
            AddModule(new ModuleInfo { ModuleID = 11, TabID = 2, PortalID = 0, ModuleTitle = "About", ModuleDefID = 1, DesktopModuleID = 1, UniqueId = new Guid("7b2f6d1f-3e7c-4d5a-8b1b-1b7b8a3a2d21") });

            Packages.Add(new PackageInfo { PackageID = 1, Name = "DotNetNuke.HTML", FriendlyName = "HTML", PackageType = "Module", Version = new Version(9, 10, 2) });
            Packages.Add(new PackageInfo { PackageID = 2, Name = "garvidex.DnnApiEndpoint", FriendlyName = "garvidex.DnnApiEndpoint", PackageType = "Module", Version = new Version(2, 4, 0) });

            ListEntries.Add(new ListEntryInfo { EntryID = 1, ListName = "Country", Value = "US", Text = "United States", ParentKey = "" });
            ListEntries.Add(new ListEntryInfo { EntryID = 2, ListName = "Country", Value = "CA", Text = "Canada", ParentKey = "" });
            ListEntries.Add(new ListEntryInfo { EntryID = 3, ListName = "Region", Value = "WA", Text = "Washington", ParentKey = "Country.US" });
            ListEntries.Add(new ListEntryInfo { EntryID = 4, ListName = "Region", Value = "ON", Text = "Ontario", ParentKey = "Country.CA" });

            Locales.Add(new Locale { LanguageId = 1, Code = "en-US", Text = "English (United States)" });

            ProfileProperties.Add(new ProfilePropertyDefinition { PropertyDefinitionId = 1, PortalId = 0, PropertyName = "FirstName", PropertyCategory = "Name", DataType = 349, Length = 50 });
            ProfileProperties.Add(new ProfilePropertyDefinition { PropertyDefinitionId = 2, PortalId = 0, PropertyName = "City", PropertyCategory = "Address", DataType = 349, Length = 50 });

            Schedule.Add(new ScheduleItem { ScheduleID = 1, TypeFullName = "DotNetNuke.Services.Search.SearchEngineScheduler, DOTNETNUKE", FriendlyName = "Search: Site Crawler", Enabled = true });

            HostSettings["SMTPServer"] = "localhost:25";
            HostSettings["SMTPAuthentication"] = "0";
            HostSettings["SMTPEnableSSL"] = "N";
            HostSettings["GUID"] = "4a8f9c2e-7d1b-4e3a-9f6c-2b5d8e1a7c3f";
            PortalSettings[0] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "SMTPmode", "h" } };

            // The portals' home folders and the host's folder are on the local disk.
            foreach (var portal in Portals)
                System.IO.Directory.CreateDirectory(portal.HomeDirectoryMapPath);
            System.IO.Directory.CreateDirectory(Common.Globals.HostMapPath);
        }

        private static void AddTab(TabInfo tab, int viewRoleId)
        {
            tab.TabPermissions.Add(new TabPermissionInfo { TabID = tab.TabID, PermissionID = 1, PermissionKey = "VIEW", PermissionName = "View Tab", RoleID = viewRoleId, UserID = -1, AllowAccess = true });
            tab.TabPermissions.Add(new TabPermissionInfo { TabID = tab.TabID, PermissionID = 2, PermissionKey = "EDIT", PermissionName = "Edit Tab", RoleID = 0, UserID = -1, AllowAccess = true });
            Tabs.Add(tab);
        }

        private static void AddModule(ModuleInfo module)
        {
            module.ModulePermissions.Add(new ModulePermissionInfo { ModuleID = module.ModuleID, PermissionID = 3, PermissionKey = "VIEW", PermissionName = "View", RoleID = AllUsersRoleId, UserID = -1, AllowAccess = true });
            module.ModulePermissions.Add(new ModulePermissionInfo { ModuleID = module.ModuleID, PermissionID = 4, PermissionKey = "EDIT", PermissionName = "Edit", RoleID = 0, UserID = -1, AllowAccess = true });
            Modules.Add(module);
        }

        public static PortalInfo Portal(int portalId) => Portals.FirstOrDefault(p => p.PortalID == portalId);

        /// <summary>
        /// Whether the user holds one of the roles a permission list grants the key to, as DNN
        /// reads role ids: -1 is everyone, -3 only anonymous visitors.
        /// </summary>
        public static bool HasPermission(IEnumerable<PermissionInfoBase> permissions, string key, int portalId)
        {
            var user = UserController.Instance.GetCurrentUserInfo();
            if (user.IsSuperUser)
                return true;
            var admins = Portal(portalId)?.AdministratorRoleName;
            if (admins != null && user.IsInRole(admins))
                return true;
            // Only granting entries are counted here: an entry with AllowAccess false never
            // blocks, whereas in DNN a denial overrides a grant to the same key.
            return permissions.Any(p => p.AllowAccess && p.PermissionKey == key &&
                (p.RoleID == AllUsersRoleId
                 || (p.RoleID == UnauthenticatedRoleId && user.UserID == -1)
                 || (p.UserID != -1 && p.UserID == user.UserID)
                 || (p.RoleID >= 0 && user.IsInRole(p.RoleName ?? Roles.FirstOrDefault(r => r.RoleID == p.RoleID)?.RoleName))));
        }
    }
}
