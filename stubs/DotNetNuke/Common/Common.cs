// Stand-in for DNN's DotNetNuke.Common and DotNetNuke.Common.Utilities: the site's paths, URLs,
// configuration and data cache.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.Cache;

namespace DotNetNuke.Common
{
    public static class Globals
    {
        /// <summary>
        /// The site's root folder: the setting "ApplicationMapPath", else the folder "Website"
        /// beside the running program.
        /// </summary>
        public static string ApplicationMapPath { get; } =
            ConfigurationManager.AppSettings["ApplicationMapPath"] ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website");

        /// <summary>
        /// The site runs at the root of its host, as DNN does when installed there.
        /// </summary>
        public static string ApplicationPath => "";

        public static string HostMapPath => Path.Combine(ApplicationMapPath, "Portals", "_default") + Path.DirectorySeparatorChar;

        public static Version DataBaseVersion { get; } = new Version(9, 10, 2);

        public static PortalSettings GetPortalSettings() => PortalSettings.Current;

        public static string NavigateURL(int tabId)
        {
            var tab = Site.Tabs.FirstOrDefault(t => t.TabID == tabId);
            return tab != null ? tab.FullUrl : ApplicationPath + "/Default.aspx?tabid=" + tabId;
        }

        public static string LoginURL(string returnUrl, bool overrideSetting)
            => ApplicationPath + "/Login" + (string.IsNullOrEmpty(returnUrl) ? "" : "?returnurl=" + returnUrl);

        /// <summary>
        /// Parses module content: the document element, or the node named by the content type.
        /// Content that is no XML throws XmlException.
        /// </summary>
        public static XmlNode GetContent(string content, string contentType)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(content);
            return string.IsNullOrEmpty(contentType) ? xmlDoc.DocumentElement : xmlDoc.SelectSingleNode(contentType);
        }
    }
}

namespace DotNetNuke.Common.Utilities
{
    public static class Null
    {
        public const int NullInteger = -1;
    }

    /// <summary>
    /// The site's configuration. The connection string is the setting "SiteSqlServer", which
    /// points at this machine.
    /// </summary>
    public static class Config
    {
        public static string GetConnectionString()
            => ConfigurationManager.ConnectionStrings["SiteSqlServer"]?.ConnectionString
               ?? "Data Source=localhost;Initial Catalog=dnn;User ID=dnn;Password=dnn;Connect Timeout=2";

        public static string GetDataBaseOwner() => ConfigurationManager.AppSettings["databaseOwner"] ?? "dbo.";

        public static string GetObjectQualifer() => ConfigurationManager.AppSettings["objectQualifier"] ?? "";

        public static string GetDecryptionkey() => ConfigurationManager.AppSettings["DecryptionKey"] ?? "";
    }

    public class DataCache
    {
        public static void ClearCache() => CachingProvider.Instance().PurgeCache();

        public static void ClearUserCache(int portalId, string userName)
            => CachingProvider.Instance().Remove(string.Format("UserInfo|{0}|{1}", portalId, userName));
    }
}

namespace DotNetNuke.Common.Lists
{
    public class ListEntryInfo
    {
        public int EntryID { get; set; }
        public string ListName { get; set; }
        public string Value { get; set; }
        public string Text { get; set; }
        public string ParentKey { get; set; }
    }

    public class ListController
    {
        /// <summary>
        /// Entries of a list; the parent key ("List.Value") narrows them to one parent's.
        /// </summary>
        public IEnumerable<ListEntryInfo> GetListEntryInfoItems(string listName, string parentKey = "")
            => Site.ListEntries.Where(e => e.ListName == listName && (string.IsNullOrEmpty(parentKey) || e.ParentKey == parentKey)).ToList();
    }
}

namespace DotNetNuke.Application
{
    public class Application
    {
        public string Name => "DNNCORP.CE";
    }

    public class DotNetNukeContext
    {
        public static DotNetNukeContext Current { get; } = new DotNetNukeContext();

        public Application Application { get; } = new Application();
    }
}
