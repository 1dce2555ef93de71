/*
 * Turns a portal's roles into list items whose value and path come from the role id, with role
 * details kept in each item's settings. When the GlobalRoles setting is on, three built-in entries
 * with fixed negative ids are appended after the portal's roles. The ActionContext overload
 * forwards to the PortalSettings overload.
 */
namespace SelteRo.Common.ItemDataSources
{
    using SelteRo.Common.Actions;
    using System.Collections.Generic;
    using System.Linq;
    using DotNetNuke.Security.Roles;
    using DotNetNuke.Framework;
    using DotNetNuke.Entities.Portals;
    using System;
    using ElveZa.Lists.Models;

    public class PortalRoles : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            // A role with group id -1 gets the string -1 as its group name; otherwise the group is
            // looked up and its name is stored, or null if no group is found.
            var roles = RoleController.Instance.GetRoles(portalSettings.PortalId)
                .Cast<RoleInfo>()
                .Select(r => new ListItem
                {
                    Text = r.RoleName,
                    Value = r.RoleID.ToString(),
                    Path = "/" + r.RoleID.ToString(),
                    Settings = new SettingsDictionary
                    {
                        { "Description", r.Description },
                        { "RoleGroupName", r.RoleGroupID == -1 ? "-1" : RoleController.GetRoleGroup(portalSettings.PortalId, r.RoleGroupID)?.RoleGroupName },
                        { "IsPublic", r.IsPublic },
                        { "AutoAssignment", r.AutoAssignment },
                        { "SecurityMode", (int)r.SecurityMode },
                        { "Status", (int)r.Status },
                    }
                }).ToList();

            // add global roles
            if (settings != null && settings.Keys.Contains("GlobalRoles") && ConvertUtils.ToBool(settings["GlobalRoles"], false))
            {
                // Added only when settings contain GlobalRoles and ConvertUtils.ToBool reads it as
                // true, with false as the default; the ids are -2, -3 and -1.
                roles.Add(new ListItem
                {
                    Text = "Superuser",
                    Value = "-2",
                    Path = "/-2",
                });
                roles.Add(new ListItem
                {
                    Text = "Unauthenticated Users",
                    Value = "-3",
                    Path = "/-3",
                });
                roles.Add(new ListItem
                {
                    Text = "All Users",
                    Value = "-1",
                    Path = "/-1",
                });
            }

            return roles;
        }

        /// <summary>
        /// containerParameters is not used, and dataSourceParameters is passed on as settings.
        /// </summary>
        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
            => GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
    }
}
