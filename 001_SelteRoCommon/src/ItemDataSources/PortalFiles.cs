/*
 * Lists files under the portal's home directory, or under a single restrict folder, as list items,
 * optionally filtered by file name text and by extension. Every public GetData overload ends in
 * GetItems, which stores the definition, app info and settings on the instance before
 * PopulateFiles runs, because the setting lookup reads them from there. An instance therefore
 * keeps the state of its last call. PopulateFiles walks subfolders depth-first into one shared
 * list, so files from subfolders come before the files of the folder that contains them.
 */
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.FileSystem;
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElveZa.Lib.Helpers.Types.Extensions;
using System.Web.UI;
using ElveZa.Lists.Models;

namespace SelteRo.Common.ItemDataSources
{
    public class PortalFiles : IItemDataSource, IItemDataSourceWithContext, IItemDataSourceSearchable
    {
        ItemDataSourceDefinition DataSourceDefinition { get; set; }
        SettingsDictionary Settings { get; set; }
        AppInfo AppInfo { get; set; }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition,
            SettingsDictionary settings = null)
        {
            return GetItems(appInfo, portalSettings, dataSourceDefinition, settings, null);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings,
            ItemDataSourceDefinition dataSourceDefinition, string searchText, SettingsDictionary settings = null)
        {
            return GetItems(appInfo, portalSettings, dataSourceDefinition, settings, searchText);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string searchText)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, searchText, dataSourceParameters);
        }

        private IEnumerable<ListItem> GetItems(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition,
            SettingsDictionary settings, string searchText)
        {
            DataSourceDefinition = dataSourceDefinition;
            AppInfo = appInfo;
            Settings = settings;
            // The Folder setting has slashes of both kinds trimmed, so "/docs/" becomes "docs";
            // empty means the home directory itself.
            string portalFolder = "";
            if (settings != null)
            {
                portalFolder = settings.GetValue("Folder", "").Trim('/', '\\');
            }

            List<ListItem> files = new List<ListItem>();
            // The same value is passed as the current folder and as the root, so item values are
            // later made relative to the configured folder.
            PopulateFiles(files, portalSettings, portalFolder, portalFolder, searchText);

            return files;
        }

        /// <summary>
        /// Looks in the call's settings first, then the definition's settings, then the request
        /// query string, and falls back to the default. The query string step needs a current HTTP
        /// request whenever neither dictionary has the key.
        /// </summary>
        private string FromSettingsOrContextOrSettingsDictionary(string name, string defaultValue)
        {
            if (Settings != null && Settings.ContainsKey(name))
            {
                return Settings.GetValue(name, defaultValue);
            }
            if (DataSourceDefinition != null && DataSourceDefinition.Settings.ContainsKey(name))
            {
                return DataSourceDefinition.Settings[name];
            }
            if (System.Web.HttpContext.Current.Request.QueryString[name] != null)
            {
                return System.Web.HttpContext.Current.Request.QueryString[name];
            }

            return defaultValue;
        }

        private void PopulateFiles(List<ListItem> items, PortalSettings portalSettings, string portalFolder, string root, string searchText)
        {
            // A value such as ".pdf;.docx" splits on commas or semicolons with empty parts
            // dropped; an empty list lets every file through. This is recomputed at each recursion
            // level.
            var fileTypes = FromSettingsOrContextOrSettingsDictionary("FileTypes", "").
                Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            string restrictFolder = TokenUtil.ReplaceCommonPaths(AppInfo, FromSettingsOrContextOrSettingsDictionary("RestrictFolder", ""));

            // The Folder setting applies only without a restrict folder; a restrict folder is a
            // virtual path mapped by the server instead.
            string folder = string.IsNullOrEmpty(restrictFolder) ? Path.Combine(portalSettings.HomeDirectoryMapPath, portalFolder) :
                System.Web.HttpContext.Current.Server.MapPath(restrictFolder);

            // A path with invalid characters or a missing directory adds nothing for this branch
            // instead of throwing.
            if (folder.IndexOfAny(Path.GetInvalidPathChars()) != -1 || !Directory.Exists(folder))
            {
                return;
            }

            // A restrict folder that only the request names stays inside the portal's home.
            var fromRequest = Settings?.ContainsKey("RestrictFolder") != true && DataSourceDefinition?.Settings.ContainsKey("RestrictFolder") != true;
            // Both sides go through GetFullPath, so segments such as ".." are resolved before the
            // case-insensitive prefix test.
            if (!string.IsNullOrEmpty(restrictFolder) && fromRequest
                && !(Path.GetFullPath(folder) + Path.DirectorySeparatorChar).StartsWith(Path.GetFullPath(portalSettings.HomeDirectoryMapPath), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only the home-based listing recurses; a restrict folder lists its own files alone.
            // "Cache" folders are skipped at every depth.
            if (string.IsNullOrEmpty(restrictFolder))
            {
                foreach (var dir in Directory.GetDirectories(folder))
                {
                    var dirName = Path.GetFileName(dir);
                    if (dirName.Equals("Cache", StringComparison.OrdinalIgnoreCase)) continue;
                    var newVPath = Path.Combine(portalFolder, dirName);
                    PopulateFiles(items, portalSettings, newVPath, root, searchText);
                }
            }

            var filesInFolder = Directory.GetFiles(folder);

            if (!String.IsNullOrEmpty(searchText))
            {
                // The search matches the file name only, case-insensitively; subfolders were
                // already traversed whatever the search text.
                filesInFolder = filesInFolder.Where(x => Path.GetFileName(x).IndexOf(searchText, StringComparison.OrdinalIgnoreCase) > -1).ToArray();
            }

            foreach (string filePath in filesInFolder)
            {
                // This is a plain suffix match, so "pdf" accepts the same files as ".pdf".
                if (fileTypes.Length > 0 &&
                    fileTypes.FirstOrDefault(x => filePath.EndsWith(x, StringComparison.OrdinalIgnoreCase)) == null)
                {
                    continue;
                }

                var item = new ListItem();
                string fileName = Path.GetFileName(filePath);

                if (string.IsNullOrEmpty(restrictFolder))
                {
                    // Example: root "docs", current folder "docs\sub" and file "a.pdf" give
                    // "docs/sub/a.pdf", the root plus slash is cut to "sub/a.pdf", and Path
                    // becomes "/sub/a.pdf". With an empty root a top-level file gives "/a.pdf".
                    string value = portalFolder.Replace('\\', '/') + "/" + fileName;
                    if (!String.IsNullOrEmpty(root))
                    {
                        value = value.Substring(root.Length + 1);
                    }
                    item.Text = value;
                    item.Value = value;
                    item.Path = "/" + value.TrimStart('/');
                }
                else
                {
                    // The text is the bare file name, while the value keeps the restrict folder as
                    // configured after token replacement: restrict folder "files" gives value
                    // "files/a.pdf" and Path "/files/a.pdf".
                    string value = restrictFolder.Replace('\\', '/') + "/" + fileName;
                    item.Text = fileName;
                    item.Value = value;
                    item.Path = "/" + value.TrimStart('/');
                }

                items.Add(item);
            }
        }
    }
}
