/*
 * Helpers for module import, lookup, permissions and definitions. GetImportNode reads module
 * content from import XML. If that fails, it tries a legacy shape where the content is
 * HTML-encoded inside a content element. GetEffectiveModule and GetModuleDefinition resolve their
 * target by numeric id or by name. SetPermissions is the only member that uses the logger passed
 * to the constructor. It rewrites the VIEW and EDIT grants in the module's in-memory
 * ModulePermissions collection and saves nothing, so the caller must persist the module.
 */
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Definitions;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Security.Roles;
using SelteRo.Common.Logging;
using ElveZa.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml;

namespace SelteRo.Common.Dnn
{
    public class ModuleApi
    {
        /// <summary>
        /// Logging delegate that SetPermissions calls for each removal, each addition and the final
        /// listing.
        /// </summary>
        private LoggerAction _fnLog;

        public ModuleApi(LoggerAction fnLog)
        {
            this._fnLog = fnLog;
        }

        /// <summary>
        /// Gets an import node, even if imported via another DNN (gets the content node, and extracts the inner xml, instead of importing from CDATA).
        /// </summary>
        /// <param name="rawXml">The raw xml.</param>
        /// <returns></returns>
        [Obsolete]
        public static XmlNode GetImportNode(String rawXml)
        {
            try
            {
                // An XmlException means rawXml is not in the form Globals.GetContent expects, so
                // the legacy shape is tried next.
                return Globals.GetContent(rawXml, "ActionGrid");
            }
            catch (XmlException)
            {
                XmlDocument xmlIn = new XmlDocument();
                // Wrapping rawXml in a legacy root lets it parse even with several top-level
                // nodes. The text of its content node is then HTML-decoded and parsed as the real
                // document. An exception from this first LoadXml is not caught here.
                xmlIn.LoadXml("<legacy>" + rawXml + "</legacy>");
                try
                {
                    XmlDocument xmlInContent = new XmlDocument();
                    xmlInContent.LoadXml(HttpUtility.HtmlDecode(xmlIn.SelectSingleNode("//content").InnerText.Trim()));
                    return xmlInContent.DocumentElement;
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to import content " + xmlIn.SelectSingleNode("//content").InnerText, ex);
                }
            }
        }

        /// <summary>
        /// Same steps as the obsolete overload, except the caller supplies the module name for
        /// Globals.GetContent instead of the fixed "ActionGrid".
        /// </summary>
        public static XmlNode GetImportNode(String rawXml, string moduleName)
        {
            try
            {
                return Globals.GetContent(rawXml, moduleName);
            }
            catch (XmlException)
            {
                XmlDocument xmlIn = new XmlDocument();
                xmlIn.LoadXml("<legacy>" + rawXml + "</legacy>");
                try
                {
                    XmlDocument xmlInContent = new XmlDocument();
                    xmlInContent.LoadXml(HttpUtility.HtmlDecode(xmlIn.SelectSingleNode("//content").InnerText.Trim()));
                    return xmlInContent.DocumentElement;
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to import content " + xmlIn.SelectSingleNode("//content").InnerText, ex);
                }
            }
        }

        /// <summary>
        /// Gets the module based either on instance ID or "moduleId", as specified in the moduleInfo definition
        /// </summary>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public static ModuleInfo GetEffectiveModule(int tabId, string moduleId)
        {
            // A non-numeric moduleId leaves iInstanceId at 0 after TryParse, so matching in
            // practice relies on the title.
            int iInstanceId = -1;
            int.TryParse(moduleId, out iInstanceId);

            foreach (var mod in ServiceLocator<IModuleController, ModuleController>.Instance.GetTabModules(tabId).Values)
            {
                // Deleted modules are skipped. The first remaining module on the tab whose id or
                // title matches (title compared case-insensitively) is returned; otherwise the
                // result is null.
                if (mod.IsDeleted)
                    continue;

                if (mod.ModuleID == iInstanceId || mod.ModuleTitle.Equals(moduleId, StringComparison.OrdinalIgnoreCase))
                    return mod;
            }

            return null;
        }

        /// <summary>
        /// Sets a group of permissions by name
        /// </summary>
        /// <param name="mod"></param>
        /// <param name="permissions">Key = Permission Name, value = roles seperated by commas</param>
        public void SetPermissions(ModuleInfo mod, IDictionary<String, String> permissions)
        {
            // Null or empty input leaves the module untouched.
            if (permissions == null || permissions.Count == 0)
                return;

            var perms = new List<PermissionInfo>();
            var pc = new PermissionController();
            // Only the module-definition VIEW and EDIT permissions are candidates, and either is
            // left out if the lookup finds nothing.
            var perm = pc.GetPermissionByCodeAndKey("SYSTEM_MODULE_DEFINITION", "VIEW").Cast<PermissionInfo>().FirstOrDefault();
            if (perm != null) perms.Add(perm);
            perm = pc.GetPermissionByCodeAndKey("SYSTEM_MODULE_DEFINITION", "EDIT").Cast<PermissionInfo>().FirstOrDefault();
            if (perm != null) perms.Add(perm);

            foreach (var key in permissions.Keys.Distinct())
            {
                PermissionInfo permissionInfo = null;
                // A key can match a candidate's permission key or its name, case-insensitively. If
                // both candidates match, the later one wins.
                foreach (var item in perms)
                    if (item.PermissionKey.Equals(key, StringComparison.OrdinalIgnoreCase)
                        || item.PermissionName.Equals(key, StringComparison.OrdinalIgnoreCase))
                        permissionInfo = item;

                // A key that matches neither candidate is skipped without logging.
                if (permissionInfo != null)
                {
                    _fnLog(eLogLevel.Debug, "Updating {0} module permission for mod {1}", key, mod.ModuleID);

                    // Clear existing permissions for EDIT/VIEW permissions
                    IEnumerable<ModulePermissionInfo> permList = mod.ModulePermissions.Where(x => x != null && x.PermissionID == permissionInfo.PermissionID);
                    // All existing grants for this permission, for every role and user, are
                    // removed first, so the outcome is exactly the listed roles. ToList copies the
                    // matches because the loop modifies the collection.
                    if (permList != null)
                    {
                        foreach (var item in permList.ToList())
                        {
                            _fnLog(eLogLevel.Debug, "Removing module permission {0} because it will be readded", item.PermissionName);
                            mod.ModulePermissions.Remove(item);
                        }
                    }

                    // Inherit dont work properly yet. Setting to false for now.
                    if (permissionInfo.PermissionKey.Equals("VIEW", StringComparison.OrdinalIgnoreCase))
                        mod.InheritViewPermissions = false;

                    // Read roles
                    foreach (var role in RoleControllerEx.GetRoleList(permissions[key], mod.PortalID))
                    {
                        _fnLog(eLogLevel.Debug, "Adding permission {0} for role {1} in module {2}", permissionInfo.PermissionName, role.RoleName, mod.ModuleID);

                        // Each role gets an allow grant with a null user id, so access is granted
                        // by role only. The roles come from RoleControllerEx.GetRoleList for the
                        // module's portal.
                        var p = new ModulePermissionInfo()
                        {
                            ModuleID = mod.ModuleID,
                            PermissionID = permissionInfo.PermissionID,
                            RoleID = role.RoleID,
                            UserID = DotNetNuke.Common.Utilities.Null.NullInteger,
                            AllowAccess = true
                        };
                        mod.ModulePermissions.Add(p);
                    }

                    // Runs after each key and logs the whole collection, including grants for
                    // other permissions.
                    foreach (ModulePermissionInfo item in mod.ModulePermissions)
                        _fnLog(eLogLevel.Debug, "Final module permission: permission {0} for role {1}", item.PermissionID, item.RoleID);
                }
            }
        }

        /// <summary>
        /// Gets a module definition information, by name or id
        /// </summary>
        /// <param name="identifier"></param>
        /// <returns></returns>
        public ModuleDefinitionInfo GetModuleDefinition(string identifier)
        {
            int defId = -1;

            if (int.TryParse(identifier, out defId))
            {
                // A numeric identifier is treated as a desktop module id, not a definition id. The
                // first definition of that desktop module is returned.
                var mods = ModuleDefinitionController.GetModuleDefinitionsByDesktopModuleID(defId).Values;
                if (mods == null || mods.Count == 0)
                    return null;

                return mods.First();
            }

            // A non-numeric identifier is tried first as a definition friendly name, then as a
            // desktop module friendly name, taking that module's first definition.
            ModuleDefinitionInfo ret = ModuleDefinitionController.GetModuleDefinitionByFriendlyName(identifier);
            if (ret != null)
                return ret;

            var desktopModule = DesktopModuleController.GetDesktopModuleByFriendlyName(identifier);
            if (desktopModule != null)
            {
                var mods = ModuleDefinitionController.GetModuleDefinitionsByDesktopModuleID(desktopModule.DesktopModuleID).Values;
                if (mods == null || mods.Count == 0)
                    return null;

                return mods.First();
            }

            return null;
        }
    }
}
