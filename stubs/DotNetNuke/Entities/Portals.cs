// Stand-in for DNN's DotNetNuke.Entities.Portals over the in-memory site.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Services.Tokens;

namespace DotNetNuke.Entities.Portals
{
    public class PortalInfo : IPortalInfo
    {
        public int PortalID { get; set; }
        public int PortalId => PortalID;
        public string PortalName { get; set; }
        public int HomeTabId { get; set; }
        public int AdministratorRoleId { get; set; }
        public string AdministratorRoleName { get; set; }
        public string HomeDirectory { get; set; }
        public string CultureCode { get; set; }
        public string DefaultLanguage { get; set; }
        public string HomeDirectoryMapPath => System.IO.Path.Combine(Common.Globals.ApplicationMapPath, HomeDirectory) + System.IO.Path.DirectorySeparatorChar;
    }

    public class PortalAliasInfo : IPortalAliasInfo
    {
        public int PortalAliasID { get; set; }
        public int PortalID { get; set; }
        public string HTTPAlias { get; set; }
        public string CultureCode { get; set; }
        public bool IsPrimary { get; set; }

        int IPortalAliasInfo.PortalAliasId { get => PortalAliasID; set => PortalAliasID = value; }
        int IPortalAliasInfo.PortalId { get => PortalID; set => PortalID = value; }
        string IPortalAliasInfo.HttpAlias { get => HTTPAlias; set => HTTPAlias = value; }
    }

    public class PortalAliasCollection : Dictionary<string, PortalAliasInfo>
    {
    }

    public class PortalSettings : IPortalSettings, IPropertyAccess
    {
        public PortalSettings(int portalId)
        {
            var portal = Site.Portal(portalId);
            PortalId = portalId;
            if (portal != null)
            {
                Load(portal);
                ActiveTab = TabController.Instance.GetTab(portal.HomeTabId, portalId, false);
                PortalAlias = Site.Aliases.FirstOrDefault(a => a.PortalID == portalId && a.IsPrimary);
            }
        }

        public PortalSettings(int tabId, PortalAliasInfo portalAlias)
        {
            PortalAlias = portalAlias;
            PortalId = portalAlias?.PortalID ?? -1;
            var portal = Site.Portal(PortalId);
            if (portal != null)
            {
                Load(portal);
                ActiveTab = TabController.Instance.GetTab(tabId > 0 ? tabId : portal.HomeTabId, PortalId, false);
            }
        }

        private void Load(PortalInfo portal)
        {
            PortalName = portal.PortalName;
            HomeTabId = portal.HomeTabId;
            AdministratorRoleId = portal.AdministratorRoleId;
            AdministratorRoleName = portal.AdministratorRoleName;
            HomeDirectory = Common.Globals.ApplicationPath + "/" + portal.HomeDirectory + "/";
            HomeDirectoryMapPath = portal.HomeDirectoryMapPath;
            CultureCode = portal.CultureCode;
            DefaultLanguage = portal.DefaultLanguage;
        }

        public static PortalSettings Current => HttpContext.Current?.Items["PortalSettings"] as PortalSettings;

        public int PortalId { get; set; }
        public string PortalName { get; set; }
        public int HomeTabId { get; set; }
        public TabInfo ActiveTab { get; set; }
        public PortalAliasInfo PortalAlias { get; set; }
        public string CultureCode { get; set; }
        public string DefaultLanguage { get; set; }
        public int AdministratorRoleId { get; set; }
        public string AdministratorRoleName { get; set; }
        public string HomeDirectory { get; set; }
        public string HomeDirectoryMapPath { get; set; }
        public string DefaultPortalAlias => Site.Aliases.FirstOrDefault(a => a.PortalID == PortalId && a.IsPrimary)?.HTTPAlias;

        public CacheLevel Cacheability => CacheLevel.fullyCacheable;

        public string GetProperty(string propertyName, string format, CultureInfo formatProvider, UserInfo accessingUser, Scope accessLevel, ref bool propertyNotFound)
            => PropertyAccess.GetObjectProperty(this, propertyName, format, formatProvider, ref propertyNotFound);
    }

    public interface IPortalController
    {
        PortalInfo GetPortal(int portalId);
        ArrayList GetPortals();
        IPortalSettings GetCurrentSettings();
        Dictionary<string, string> GetPortalSettings(int portalId);
    }

    public class PortalController : ServiceLocator<IPortalController, PortalController>, IPortalController
    {
        public PortalInfo GetPortal(int portalId) => Site.Portal(portalId);

        public ArrayList GetPortals() => new ArrayList(Site.Portals);

        public IPortalSettings GetCurrentSettings() => PortalSettings.Current;

        public Dictionary<string, string> GetPortalSettings(int portalId)
            => Site.PortalSettings.TryGetValue(portalId, out var settings) ? new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>();

        /// <summary>
        /// This gives the portal's default language, or "en-US" when the portal is unknown, whereas
        /// DNN's version first looks at the language the current request carries.
        /// </summary>
        public static string GetActivePortalLanguage(int portalId) => Site.Portal(portalId)?.DefaultLanguage ?? "en-US";

        /// <summary>
        /// Portal settings are held in clear text here, so there is nothing to decrypt.
        /// </summary>
        public static string GetEncryptedString(string settingName, int portalId, string passPhrase)
            => Site.PortalSettings.TryGetValue(portalId, out var settings) && settings.TryGetValue(settingName, out var value) ? value : "";
    }

    public interface IPortalAliasController
    {
        PortalAliasCollection GetPortalAliases();
        IEnumerable<PortalAliasInfo> GetPortalAliasesByPortalId(int portalId);
        PortalAliasInfo GetPortalAliasByPortalAliasID(int portalAliasId);
    }

    public class PortalAliasController : ServiceLocator<IPortalAliasController, PortalAliasController>, IPortalAliasController
    {
        public PortalAliasCollection GetPortalAliases()
        {
            var ret = new PortalAliasCollection();
            foreach (var alias in Site.Aliases)
                ret[alias.HTTPAlias.ToLowerInvariant()] = alias;
            return ret;
        }

        public IEnumerable<PortalAliasInfo> GetPortalAliasesByPortalId(int portalId) => Site.Aliases.Where(a => a.PortalID == portalId).ToList();

        public PortalAliasInfo GetPortalAliasByPortalAliasID(int portalAliasId) => Site.Aliases.FirstOrDefault(a => a.PortalAliasID == portalAliasId);
    }

    public enum PortalTemplateModuleAction
    {
        Ignore,
        Merge,
        Replace
    }
}
