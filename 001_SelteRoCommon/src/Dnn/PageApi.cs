/*
 * Wraps DNN page (tab) operations: checking for and granting administrator permissions, replacing
 * a page's permissions from a map of permission key or name to role list, resolving a page
 * identifier to a tab id, importing a page from a template file and moving a page relative to
 * another. The permission methods change only the in-memory TabPermissions collection of the
 * TabInfo passed in, and saving that collection is left to the caller. SetTabPermissions resolves
 * role lists through RoleControllerEx.GetRoleList and logs each step through the delegate given to
 * the constructor. ImportTemplate and SetLocation are static and use no logger.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelteRo.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework;
using DotNetNuke.Security;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Security.Roles;

namespace SelteRo.Common.Dnn
{
    public class PageApi
    {
        /// <summary>
        /// Logging callback taken at construction and called only by SetTabPermissions, with a
        /// level, a format string and its arguments.
        /// </summary>
        readonly SelteRo.Common.Logging.LoggerAction _fnLog;

        public PageApi(Logging.LoggerAction fnLog)
        {
            _fnLog = fnLog;
        }

        /// <summary>
        /// Returns true as soon as any entry on the tab targets the portal's administrator role,
        /// whatever its permission or allow flag; an empty collection gives false.
        /// </summary>
        public bool TabHasAdminPermissions(TabInfo tab, PortalSettings portal)
        {
            foreach (TabPermissionInfo perm in tab.TabPermissions)
            {
                if (perm.RoleID == portal.AdministratorRoleId)
                {
                    return true;
                }
            }
            return false;
        }

        public void AddDefaultTabPermissions(TabInfo tab, PortalSettings portal)
        {
            // Any existing admin-role entry counts as already set up, so nothing is added, and a
            // second call never duplicates entries.
            if (TabHasAdminPermissions(tab, portal))
                return;

            // Adds one allowed entry for the administrator role, with no user attached, for each
            // tab permission type the controller returns.
            foreach (PermissionInfo p in PermissionController.GetPermissionsByTab())
            {
                tab.TabPermissions.Add(new TabPermissionInfo()
                {
                    TabID = tab.TabID,
                    PermissionID = p.PermissionID,
                    RoleID = portal.AdministratorRoleId,
                    UserID = DotNetNuke.Common.Utilities.Null.NullInteger,
                    AllowAccess = true,
                });
            }
        }
        /// <summary>
        /// For each key in the map, finds the matching SYSTEM_TAB permission, removes every entry
        /// on the tab for that permission, then adds one allowed entry per role in the key's value.
        /// Keys that match no permission are skipped without logging. An empty or unresolvable role
        /// list therefore clears that permission from the tab. Example: {"VIEW": "All
        /// Users;Administrators"} replaces all view entries with two entries, role id -1 and the id
        /// of the Administrators role.
        /// </summary>
        public void SetTabPermissions(TabInfo tab, IDictionary<String, String> permissions)
        {
            if (permissions == null || permissions.Count == 0)
                return;

            // Loads the SYSTEM_TAB permissions once with a null key, so each map key can be
            // matched without a new lookup.
            var perms = new PermissionController().GetPermissionByCodeAndKey("SYSTEM_TAB", null);
            
            foreach (var perm_key in permissions.Keys)
            {
                PermissionInfo perm = null;
                // Matches either the permission key or its name, ignoring case; the loop does not
                // break, so if several permissions match, the last one is used.
                foreach (PermissionInfo item in perms)
                {
                    if (item.PermissionKey.Equals(perm_key, StringComparison.OrdinalIgnoreCase) ||
                        item.PermissionName.Equals(perm_key, StringComparison.OrdinalIgnoreCase))
                        perm = item;
                }

                // Falls back to a direct lookup by code and key when the key matched nothing in
                // the preloaded list.
                if (perm == null)
                    perm = new PermissionController().GetPermissionByCodeAndKey("SYSTEM_TAB", perm_key).ToArray().FirstOrDefault() as PermissionInfo;

                if (perm != null)
                {
                    _fnLog(ElveZa.Logging.eLogLevel.Debug, "Found page permission {0}", perm.PermissionName);

                    // Remove all existing entries for this permission
                    var tabPermToDelete = tab.TabPermissions.Where(x => x != null && x.PermissionID == perm.PermissionID);
                    if (tabPermToDelete!= null)
                    {
                        // ToList takes a snapshot so that entries can be removed from the
                        // collection while the loop runs.
                        foreach (var existingPerm in tabPermToDelete.ToList())
                        {
                            _fnLog(ElveZa.Logging.eLogLevel.Debug, "Removing permission {0} because it will be readded", existingPerm.PermissionName);
                            tab.TabPermissions.Remove(existingPerm);
                        }
                    }

                    // Add new entries
                    foreach (RoleInfo role in RoleControllerEx.GetRoleList(permissions[perm_key], tab.PortalID))
                    {
                        _fnLog(ElveZa.Logging.eLogLevel.Debug, "Adding permission {0} for role {1}", perm.PermissionName, role.RoleName);
                        tab.TabPermissions.Add(new TabPermissionInfo()
                        {
                            TabID = tab.TabID,
                            PermissionID = perm.PermissionID,
                            RoleID = role.RoleID,
                            UserID = DotNetNuke.Common.Utilities.Null.NullInteger,
                            AllowAccess = true,
                        });
                    }

                    // Logs the whole collection after each key, so the log shows the state after
                    // every replacement.
                    foreach (TabPermissionInfo p in tab.TabPermissions)
                    {
                        _fnLog(ElveZa.Logging.eLogLevel.Debug, "Final tab permission: permission {0} for role {1}", p.PermissionID, p.RoleID);
                    }
                }
            }

        }

        /// <summary>
        /// An empty identifier means the page of the current action context. Any other identifier
        /// goes to the overload below with the current thread culture. Throws InternalException
        /// when no identifier is given and the context has no page.
        /// </summary>
        public int GetEffectiveTabId(string pageIdentifier, Actions.ActionContext context)
        {
            if (String.IsNullOrEmpty(pageIdentifier))
            {
                if (context.Page != null)
                    return context.Page.TabID;

                throw new InternalException("Could not get current page. PageIdentifier: " + pageIdentifier, "Could not get current page", null);
            }

            return GetEffectiveTabId(context.PortalSettings, pageIdentifier, System.Globalization.CultureInfo.CurrentCulture.Name);
        }
        /// <summary>
        /// Tries three ways in order: a numeric string is returned as the tab id without checking
        /// that the tab exists, then a tab path for the culture, then a tab name in the portal.
        /// Returns -1 when nothing matches. Example: "42" gives 42 at once, while "About" falls
        /// through to the path and name lookups.
        /// </summary>
        public int GetEffectiveTabId(DotNetNuke.Abstractions.Portals.IPortalSettings portal, String page, String cultureCode)
        {
            int effectiveTab;
            if (int.TryParse(page, out effectiveTab))
                return effectiveTab;

            effectiveTab = TabController.GetTabByTabPath(portal.PortalId, page, cultureCode);
            // Only a positive id from the path lookup is accepted; zero or a negative value falls
            // through to the name lookup.
            if (effectiveTab > 0)
                return effectiveTab;

            var tabinfo = ServiceLocator<ITabController, TabController>.Instance.GetTabByName(page, portal.PortalId);
            if (tabinfo != null)
                return tabinfo.TabID;

            return -1;
        }

        /// <summary>
        /// Loads a template XML file and deserializes the first page under //portal/tabs into the
        /// given tab, replacing its modules. A [G] prefix maps the rest of the path into the
        /// application's default Templates folder and [L] maps it into the portal home directory's
        /// Templates folder; any other value is used as the path. Example: "[L]/Blog.template"
        /// becomes HomeDirectoryMapPath + "Templates\Blog.template".
        /// </summary>
        public static void ImportTemplate(PortalSettings portal, TabInfo intoTab, String templateFile)
        {
            if (String.IsNullOrEmpty(templateFile))
                throw new ArgumentNullException("Missing template file");

            if (templateFile.IndexOf("[G]") == 0)
            {
                // Substring(3) drops the prefix, and Trim removes leading and trailing slashes so
                // the joined path has a single separator.
                templateFile = DotNetNuke.Common.Globals.ApplicationMapPath + @"\Portals\_default\Templates\" + templateFile.Substring(3).Trim(new char[] { '/', '\\' });
            }
            else if (templateFile.IndexOf("[L]") == 0)
            {
                templateFile = portal.HomeDirectoryMapPath + @"Templates\" + templateFile.Substring(3).Trim(new char[] { '/', '\\' });
            }

            var templateXml = new System.Xml.XmlDocument();
            // A null resolver keeps the load from fetching external entities or DTDs.
            templateXml.XmlResolver = null;
            templateXml.Load(templateFile);

            var childPages = new List<System.Xml.XmlNode>();
            var tabNodes = templateXml.SelectSingleNode("//portal/tabs");

            if (tabNodes != null)
                childPages.AddRange(tabNodes.ChildNodes.Cast<System.Xml.XmlNode>());

            // Only the first child node is imported; any further pages in the template are
            // ignored.
            if (childPages.Count == 0)
                throw new Exception("Template contains no pages");

            TabController.DeserializeTab(
                    childPages[0],
                    intoTab,
                    portal.PortalId,
                    DotNetNuke.Entities.Portals.PortalTemplateModuleAction.Replace
                );
        }

        /// <summary>
        /// Placement of a page relative to another page, used by SetLocation.
        /// </summary>
        public enum ePageRelativeDirection
        {
            Before,
            After,
            Child,
        }

        /// <summary>
        /// With Child, relativeTo becomes the parent. With Before or After, forTab gets
        /// relativeTo's parent and becomes its sibling, and the tab controller then reorders it.
        /// The Child case, and any other value, saves the tab through UpdateTab.
        /// </summary>
        public static void SetLocation(
                TabInfo forTab,
                TabInfo relativeTo,
                ePageRelativeDirection relation
            )
        {
            forTab.ParentId = relation == ePageRelativeDirection.Child ? relativeTo.TabID : relativeTo.ParentId;

            if (relation == ePageRelativeDirection.After)
            {
                ServiceLocator<ITabController, TabController>.Instance.MoveTabAfter(forTab, relativeTo.TabID);
            }
            else if (relation == ePageRelativeDirection.Before)
            {
                ServiceLocator<ITabController, TabController>.Instance.MoveTabBefore(forTab, relativeTo.TabID);
            }
            else
            {
                ServiceLocator<ITabController, TabController>.Instance.UpdateTab(forTab);
            }
        }
    }
}
