// Stand-in for DNN's DotNetNuke.Entities.Tabs over the in-memory site.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.Tokens;

namespace DotNetNuke.Entities.Tabs
{
    public class TabInfo : IPropertyAccess
    {
        public int TabID { get; set; } = -1;
        public int PortalID { get; set; } = -1;
        public int ParentId { get; set; } = -1;
        public string TabName { get; set; }
        public string TabPath { get; set; }
        public int TabOrder { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsSecure { get; set; }
        public bool DisableLink { get; set; }
        public string IconFileLarge { get; set; }
        public string CultureCode { get; set; }
        public Hashtable TabSettings { get; } = new Hashtable();
        public TabPermissionCollection TabPermissions { get; } = new TabPermissionCollection();

        public string FullUrl
        {
            get
            {
                var alias = Site.Aliases.FirstOrDefault(a => a.PortalID == PortalID && a.IsPrimary)?.HTTPAlias ?? "localhost";
                return (IsSecure ? "https://" : "http://") + alias + (TabPath ?? "").Replace("//", "/");
            }
        }

        public CacheLevel Cacheability => CacheLevel.fullyCacheable;

        public string GetProperty(string propertyName, string format, CultureInfo formatProvider, UserInfo accessingUser, Scope accessLevel, ref bool propertyNotFound)
            => PropertyAccess.GetObjectProperty(this, propertyName, format, formatProvider, ref propertyNotFound);
    }

    public class TabCollection : Dictionary<int, TabInfo>
    {
        public List<TabInfo> WithParentId(int parentId) => Values.Where(t => t.ParentId == parentId).OrderBy(t => t.TabOrder).ToList();

        public List<TabInfo> AsList() => Values.OrderBy(t => t.TabOrder).ToList();
    }

    public interface ITabController
    {
        TabInfo GetTab(int tabId, int portalId, bool ignoreCache);
        TabInfo GetTabByName(string tabName, int portalId);
        TabCollection GetTabsByPortal(int portalId);
        void MoveTabAfter(TabInfo tab, int afterTabId);
        void MoveTabBefore(TabInfo tab, int beforeTabId);
        void UpdateTab(TabInfo updatedTab);
    }

    public class TabController : ServiceLocator<ITabController, TabController>, ITabController
    {
        public static TabInfo CurrentPage => PortalSettings.Current?.ActiveTab;

        public TabInfo GetTab(int tabId, int portalId, bool ignoreCache)
            => Site.Tabs.FirstOrDefault(t => t.TabID == tabId && (portalId == -1 || t.PortalID == portalId || t.PortalID == -1));

        public TabInfo GetTabByName(string tabName, int portalId)
            => Site.Tabs.FirstOrDefault(t => t.PortalID == portalId && string.Equals(t.TabName, tabName, System.StringComparison.OrdinalIgnoreCase));

        public TabCollection GetTabsByPortal(int portalId)
        {
            var ret = new TabCollection();
            foreach (var tab in Site.Tabs.Where(t => t.PortalID == portalId))
                ret[tab.TabID] = tab;
            return ret;
        }

        public void MoveTabAfter(TabInfo tab, int afterTabId) => Move(tab, afterTabId, 1);

        public void MoveTabBefore(TabInfo tab, int beforeTabId) => Move(tab, beforeTabId, -1);

        /// <summary>
        /// Only the moved tab changes here: it takes the other tab's parent and that tab's order
        /// plus or minus one. Its siblings keep their orders, unlike DNN, which renumbers them.
        /// </summary>
        private static void Move(TabInfo tab, int relativeTabId, int offset)
        {
            var relativeTo = Site.Tabs.First(t => t.TabID == relativeTabId);
            tab.ParentId = relativeTo.ParentId;
            tab.TabOrder = relativeTo.TabOrder + offset;
        }

        public void UpdateTab(TabInfo updatedTab)
        {
            var index = Site.Tabs.FindIndex(t => t.TabID == updatedTab.TabID);
            if (index >= 0)
                Site.Tabs[index] = updatedTab;
        }

        public static int GetTabByTabPath(int portalId, string tabPath, string cultureCode)
            => Site.Tabs.FirstOrDefault(t => t.PortalID == portalId && string.Equals(t.TabPath, tabPath, System.StringComparison.OrdinalIgnoreCase))?.TabID ?? -1;

        public static List<TabInfo> GetTabsBySortOrder(int portalId) => Site.Tabs.Where(t => t.PortalID == portalId).OrderBy(t => t.TabOrder).ToList();

        /// <summary>
        /// Reads the name and title of a page template's tab node into the tab.
        /// </summary>
        public static TabInfo DeserializeTab(XmlNode tabNode, TabInfo tab, int portalId, PortalTemplateModuleAction mergeTabs)
        {
            tab = tab ?? new TabInfo { PortalID = portalId };
            var name = tabNode.SelectSingleNode("name")?.InnerText;
            if (!string.IsNullOrEmpty(name))
                tab.TabName = name;
            return tab;
        }
    }
}
