// Stand-in for DNN's DotNetNuke.Services.Localization: resource strings read from the site's
// .resx files, and the site's locales.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;

namespace DotNetNuke.Services.Localization
{
    public class Localization
    {
        public static string GlobalResourceFile => "~/App_GlobalResources/GlobalResources.resx";
        public static string SharedResourceFile => "~/App_GlobalResources/SharedResources.resx";

        public static string GetString(string key) => GetString(key, SharedResourceFile);

        /// <summary>
        /// The value of the key in the resource file (a "~/" path under the site's root), with or
        /// without its ".Text" suffix; null when the file or the key is missing.
        /// </summary>
        public static string GetString(string key, string resourceFile)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(resourceFile))
                return null;
            var path = Path.Combine(Common.Globals.ApplicationMapPath, resourceFile.Replace("~/", "").TrimStart('/'));
            if (!File.Exists(path))
                return null;
            var data = XDocument.Load(path).Root?.Elements("data").ToList() ?? new List<XElement>();
            var name = key.Contains(".") ? key : key + ".Text";
            var entry = data.FirstOrDefault(d => (string) d.Attribute("name") == name) ?? data.FirstOrDefault(d => (string) d.Attribute("name") == key);
            return entry?.Element("value")?.Value;
        }
    }

    public class Locale
    {
        public int LanguageId { get; set; }
        public string Code { get; set; }
        public string Text { get; set; }
    }

    public interface ILocaleController
    {
        Locale GetCurrentLocale(int portalId);
        Locale GetLocale(string code);
    }

    public class LocaleController : ServiceLocator<ILocaleController, LocaleController>, ILocaleController
    {
        /// <summary>
        /// The thread's culture when the site has it, else the portal's default language.
        /// </summary>
        public Locale GetCurrentLocale(int portalId)
            => GetLocale(System.Threading.Thread.CurrentThread.CurrentCulture.Name) ?? GetLocale(PortalController.GetActivePortalLanguage(portalId));

        public Locale GetLocale(string code) => Site.Locales.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
    }
}
