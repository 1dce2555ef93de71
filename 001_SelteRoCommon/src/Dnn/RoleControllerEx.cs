/*
 * Turns a delimited list of role names or ids into distinct RoleInfo objects for a portal, and
 * looks up a role's name by id.
 */
using System;
using System.Collections.Generic;
using SelteRo.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework;
using DotNetNuke.Security.Roles;

namespace SelteRo.Common.Dnn
{
    public class RoleControllerEx
    {
        /// <summary>
        /// Entries are split on newline, semicolon or comma, trimmed, and empty entries are
        /// dropped. All Users (-1) and Unauthenticated Users (-3) are built locally when given by
        /// id or by name. Other numeric entries are looked up by id and the rest by name, and
        /// unknown roles are skipped. Results are keyed by role id, so duplicates collapse.
        /// Example: "All Users, -1, Editors" yields two roles when an Editors role exists.
        /// </summary>
        public static IEnumerable<RoleInfo> GetRoleList(string list, int portalId)
        {
            var retRoles = new Dictionary<int, RoleInfo>();

            foreach (var roleStr in StringExt.SplitAndTrim(list, new char[] { '\n', ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (roleStr == "-1" || roleStr.Equals("All Users", StringComparison.OrdinalIgnoreCase))
                {
                    retRoles[-1] = new RoleInfo()
                    {
                        RoleName = "All Users",
                        RoleID = -1
                    };
                    continue;
                }

                if (roleStr == "-3" || roleStr.Equals("Unauthenticated Users", StringComparison.OrdinalIgnoreCase))
                {
                    retRoles[-3] = new RoleInfo()
                    {
                        RoleName = "Unauthenticated Users",
                        RoleID = -3
                    };
                    continue;
                }

                int roleId;
                if (int.TryParse(roleStr, out roleId))
                {
                    var role = ServiceLocator<IRoleController, RoleController>.Instance.GetRoleById(portalId, roleId);
                    if (role != null)
                    {
                        retRoles[role.RoleID] = role;
                    }
                }
                else
                {
                    var role = ServiceLocator<IRoleController, RoleController>.Instance.GetRoleByName(portalId, roleStr);
                    if (role != null)
                    {
                        retRoles[role.RoleID] = role;
                    }
                }
            }
            return retRoles.Values;
        }

        /// <summary>
        /// Returns the name from the role controller's lookup by portal and role id.
        /// </summary>
        public virtual string GetRoleNameById(int roleId, int portalId)
        {
            return ServiceLocator<IRoleController, RoleController>.Instance.GetRoleById(portalId, roleId).RoleName;
        }
    }

}
