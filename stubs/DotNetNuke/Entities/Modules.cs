// Stand-in for DNN's DotNetNuke.Entities.Modules over the in-memory site.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.Tokens;

namespace DotNetNuke.Entities.Modules
{
    public class ModuleInfo : IPropertyAccess
    {
        public int ModuleID { get; set; } = -1;
        public int TabID { get; set; } = -1;
        public int PortalID { get; set; } = -1;
        public int ModuleDefID { get; set; }
        public int DesktopModuleID { get; set; }
        public string ModuleTitle { get; set; }
        public bool IsDeleted { get; set; }
        public bool InheritViewPermissions { get; set; }
        public Guid UniqueId { get; set; }
        public Hashtable ModuleSettings { get; } = new Hashtable();
        public ModulePermissionCollection ModulePermissions { get; } = new ModulePermissionCollection();
        public DesktopModuleInfo DesktopModule => Site.DesktopModules.FirstOrDefault(d => d.DesktopModuleID == DesktopModuleID);

        public CacheLevel Cacheability => CacheLevel.fullyCacheable;

        public string GetProperty(string propertyName, string format, CultureInfo formatProvider, UserInfo accessingUser, Scope accessLevel, ref bool propertyNotFound)
            => PropertyAccess.GetObjectProperty(this, propertyName, format, formatProvider, ref propertyNotFound);
    }

    public class DesktopModuleInfo
    {
        public int DesktopModuleID { get; set; }
        public string ModuleName { get; set; }
        public string FriendlyName { get; set; }
        public string FolderName { get; set; }
        public string Version { get; set; }
        public string BusinessControllerClass { get; set; }
    }

    public interface IModuleController
    {
        ModuleInfo GetModule(int moduleId, int tabId, bool ignoreCache);
        ModuleInfo GetModuleByUniqueID(Guid uniqueId);
        Dictionary<int, ModuleInfo> GetTabModules(int tabId);
        ArrayList GetModules(int portalId);
        IEnumerable<ModuleInfo> GetAllModules();
        ArrayList GetModulesByDefinition(int portalId, string friendlyName);
    }

    public class ModuleController : ServiceLocator<IModuleController, ModuleController>, IModuleController
    {
        /// <summary>
        /// ignoreCache has no effect here, since the site's module list is read directly, and a
        /// tabId of -1 matches a module on any tab, so the first module with that id is returned.
        /// </summary>
        public ModuleInfo GetModule(int moduleId, int tabId, bool ignoreCache)
            => Site.Modules.FirstOrDefault(m => m.ModuleID == moduleId && (tabId == -1 || m.TabID == tabId));

        public ModuleInfo GetModuleByUniqueID(Guid uniqueId) => Site.Modules.FirstOrDefault(m => m.UniqueId == uniqueId);

        public Dictionary<int, ModuleInfo> GetTabModules(int tabId) => Site.Modules.Where(m => m.TabID == tabId).ToDictionary(m => m.ModuleID);

        public ArrayList GetModules(int portalId) => new ArrayList(Site.Modules.Where(m => m.PortalID == portalId).ToList());

        public IEnumerable<ModuleInfo> GetAllModules() => Site.Modules.ToList();

        public ArrayList GetModulesByDefinition(int portalId, string friendlyName)
            => new ArrayList(Site.Modules.Where(m => m.PortalID == portalId && !m.IsDeleted && Site.ModuleDefinitions.Any(d => d.ModuleDefID == m.ModuleDefID && d.FriendlyName == friendlyName)).ToList());
    }

    public static class DesktopModuleController
    {
        public static DesktopModuleInfo GetDesktopModuleByFriendlyName(string friendlyName)
            => Site.DesktopModules.FirstOrDefault(d => d.FriendlyName == friendlyName);

        public static Dictionary<int, DesktopModuleInfo> GetDesktopModules(int portalId) => Site.DesktopModules.ToDictionary(d => d.DesktopModuleID);
    }

    public class ModuleInstanceContext
    {
        public ModuleInfo Configuration { get; set; }
    }

    /// <summary>
    /// Base of module controls: the module, its page and portal come from the module the host
    /// sets on it.
    /// </summary>
    public class PortalModuleBase : UserControl
    {
        public ModuleInstanceContext ModuleContext { get; } = new ModuleInstanceContext();
        public ModuleInfo ModuleConfiguration { get => ModuleContext.Configuration; set => ModuleContext.Configuration = value; }
        public int ModuleId => ModuleConfiguration?.ModuleID ?? -1;
        public int TabId => ModuleConfiguration?.TabID ?? -1;
        public int PortalId => ModuleConfiguration?.PortalID ?? PortalSettings?.PortalId ?? -1;
        public PortalSettings PortalSettings => PortalSettings.Current;
        public UserInfo UserInfo => UserController.Instance.GetCurrentUserInfo();
    }

    public class UserModuleBase : PortalModuleBase
    {
        /// <summary>
        /// Any setting the portal lacks reads as the string "False" here, whatever its key, unlike
        /// DNN's version, which fills missing user settings from its built-in defaults.
        /// </summary>
        public static object GetSetting(int portalId, string settingKey)
            => DotNetNuke.Site.PortalSettings.TryGetValue(portalId, out var settings) && settings.TryGetValue(settingKey, out var value) ? value : "False";
    }
}

namespace DotNetNuke.Entities.Modules.Definitions
{
    public class ModuleDefinitionInfo
    {
        public int ModuleDefID { get; set; }
        public int DesktopModuleID { get; set; }
        public string FriendlyName { get; set; }
        public string DefinitionName { get; set; }
    }

    public static class ModuleDefinitionController
    {
        public static Dictionary<string, ModuleDefinitionInfo> GetModuleDefinitionsByDesktopModuleID(int desktopModuleId)
            => Site.ModuleDefinitions.Where(d => d.DesktopModuleID == desktopModuleId).ToDictionary(d => d.FriendlyName);

        public static ModuleDefinitionInfo GetModuleDefinitionByFriendlyName(string friendlyName)
            => Site.ModuleDefinitions.FirstOrDefault(d => d.FriendlyName == friendlyName);
    }
}
