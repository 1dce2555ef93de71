/*
 * Loads the global resource file as XML and picks the `data` entries whose name starts with
 * "EMAIL_" and ends with "_SUBJECT.Text". Each one becomes a list item with a title-cased label,
 * the raw key as its value, and "/key" as its path. Keys whose localized subject lookup returns
 * null are dropped.
 */
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SelteRo.Common.ItemDataSources
{
    public class DnnEmailTemplatesSource : IItemDataSource
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition,
                SettingsDictionary settings = null)
        {
            IList<ListItem> items = new List<ListItem>();

            // Takes everything before "DesktopModules" as the site root. If `BasePath` lacks that
            // segment, `IndexOf` returns -1 and `Substring` throws.
            var baseDir = appInfo.BasePath.Substring(0, appInfo.BasePath.IndexOf("DesktopModules"));
            // The "~/" prefix is removed so the virtual path combines as a relative path under the
            // root.
            var filePath = Path.Combine(baseDir, Localization.GlobalResourceFile.Replace("~/", ""));
            var content = XDocument.Load(filePath);

            if (content.Root != null)
            {
                var templateList = content.Root.Descendants("data")
                    .Where(IsEmailTemplate)
                    .Select(el => el.Attribute("name").Value).
                    ToList();

                foreach (var templateKey in templateList)
                {
                    var subject = Localization.GetString(templateKey, Localization.GlobalResourceFile);
                    var body = Localization.GetString(templateKey.Replace("_SUBJECT", "_BODY"), Localization.GlobalResourceFile);

                    if (subject != null)
                    {
                        items.Add(new ListItem { Text = FormatTemplateNice(templateKey), Value = templateKey, Path = $"/{templateKey}" });
                    }
                }
            }

            return items;
        }

        private bool IsEmailTemplate(XElement el)
        {
            // The match is case-sensitive, and each `data` element is expected to carry a name
            // attribute.
            return el.Attribute("name").Value.StartsWith("EMAIL_")
                   && el.Attribute("name").Value.EndsWith("_SUBJECT.Text");
        }

        private string FormatTemplateNice(string templateName)
        {
            // Example: "EMAIL_PASSWORD_REMINDER_SUBJECT.Text" becomes "password reminder" and then
            // "Password Reminder". Lowercasing first is needed because `ToTitleCase` leaves
            // all-caps words unchanged.
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(
                    templateName.Replace("EMAIL_", "")
                    .Replace("_SUBJECT.Text", "")
                    .Replace("_", " ").ToLower());
        }
    }
}
