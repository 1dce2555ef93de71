/*
 * Builds a list of portal users who hold any role switched on in the Roles dictionary of the
 * passed settings, leaving out super users, with each user listed once and ordered by display
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Security.Roles;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;

namespace SelteRo.Common.ItemDataSources
{
    internal class DnnUsers : IItemDataSource
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            var roles = settings.GetDictionary<object>("Roles");
            var users = new List<ListItem>();

            foreach (KeyValuePair<string, object> roleSetting in roles)
            {
                // Keys are role ids, and a role counts only when its value prints as true in any
                // case, so {"5":"True","7":false} queries role 5 alone; a key that is not a number
                // leaves roleId at 0.
                if (string.Equals(roleSetting.Value.ToString(), "true", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Add users with those roles
                    int.TryParse(roleSetting.Key, out int roleId);

                    var role = ServiceLocator<IRoleController, RoleController>.Instance.GetRoleById(portalSettings.PortalId, roleId);
                    // A role that no longer exists has no users.
                    if (role == null)
                        continue;
                    foreach (var user in ServiceLocator<IRoleController, RoleController>.Instance.GetUsersByRole(portalSettings.PortalId, role.RoleName))
                    {
                        if (!user.IsSuperUser)
                            users.Add(new ListItem(user.DisplayName, user.UserID.ToString()));
                    }
                }
            }

            // return Users definition.
            return users.GroupBy(user => user.Value).Select(user => user.First()).OrderBy(user => user.Text);
        }
    }
}
