/*
 * Marks a web method with its response type and access level, and decides access by delegating to
 * one checker class per level. Each attribute instance builds its own map from level to checker.
 * CanAccess then picks the checker for AccessLevel, which defaults to module view permissions.
 */
using SelteRo.Common.Api.WebMethodAccess;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Entities.Modules;
using System;
using System.Collections.Generic;

namespace SelteRo.Common.Api
{
    public class WebMethodAttribute : Attribute
    {
        private IDictionary<eAccessLevel, IWebMethodAccess> webMethodAccess { get; set; }
        public WebMethodAttribute()
        {
            webMethodAccess = new Dictionary<eAccessLevel, IWebMethodAccess>
            {
                {eAccessLevel.Public, new PublicAccess()},
                {eAccessLevel.AdministratorsOnly, new AdminOnlyAccess()},
                {eAccessLevel.SuperUsersOnly, new SuperUserAccess()},
                {eAccessLevel.BasedOnModuleViewPermissions, new ModuleViewPermissionAccess()},
                {eAccessLevel.BasedOnModuleEditPermissions, new ModuleEditPermissionAccess()},
                {eAccessLevel.BasedOnTabViewPermissions, new TabViewPermissionAccess()},
                {eAccessLevel.BasedOnTabEditPermissions, new TabEditPermissionAccess()},
            };
        }

        public eResponseType DefaultResponseType { get; set; }
        public eAccessLevel AccessLevel { get; set; } = eAccessLevel.BasedOnModuleViewPermissions;
        public bool Newtonsoft_DisableEnumAsString { get; set; }

        [Obsolete]
        public bool RequiredEditPermissions { get; set; }

        public bool CanAccess(PortalSettings portal, UserInfo user, TabInfo tabInfo)
        {
            // Without a module, the default module view level can succeed only through the
            // administrator fallback, since the module check fails on null.
            return CanAccess(portal, user, tabInfo, null);
        }

        public virtual bool CanAccess(PortalSettings portal, UserInfo user, TabInfo tabInfo, ModuleInfo moduleInfo)
        {
            // The obsolete RequiredEditPermissions flag upgrades the two view levels to their edit
            // counterparts by overwriting AccessLevel, so the change persists on this instance for
            // later calls and reads.
            if (RequiredEditPermissions && AccessLevel == eAccessLevel.BasedOnModuleViewPermissions)
            {
                AccessLevel = eAccessLevel.BasedOnModuleEditPermissions;
            }

            if (RequiredEditPermissions && AccessLevel == eAccessLevel.BasedOnTabViewPermissions)
            {
                AccessLevel = eAccessLevel.BasedOnTabEditPermissions;
            }

            // A level missing from the map throws instead of falling back to any checker.
            if (!webMethodAccess.ContainsKey(AccessLevel))
                throw new Exception($"No WebMethodAcces found for {AccessLevel} AccessLevel");

            return webMethodAccess[AccessLevel].HasAccess(portal, user, tabInfo, moduleInfo);
        }
    }
}
