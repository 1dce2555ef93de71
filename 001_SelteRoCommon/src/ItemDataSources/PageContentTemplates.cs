/*
 * Collects page template files as items, first from the shared host folder under
 * Portals/_default/Templates and then from the portal's own Templates folder, so host entries come
 * first. Each file ending in ".page.template" becomes one item, and a same-named image beside it
 * becomes that item's icon.
 */
using System;
using System.IO;
using SelteRo.Common.Actions;
using System.Collections.Generic;
using ElveZa.Lists.Models;
using ElveZa.Lib.Helpers.Types;
using DotNetNuke.Common;
using DotNetNuke.Entities.Portals;

namespace SelteRo.Common.ItemDataSources
{
    public class PageContentTemplates : IItemDataSource, IItemDataSourceWithContext
    {
        /// <summary>
        /// These are checked in this order, and the first one that exists is used as the icon.
        /// </summary>
        static readonly string[] ImageFileTypes = { ".png", ".jpg", ".gif" };

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            var templates = new List<ListItem>();

            //Host Templates
            var hostTemplatesFolder = Path.Combine(Globals.ApplicationMapPath, "Portals", "_default", "Templates");
            var hostPath = Globals.ApplicationPath + "/Portals/_default/Templates";
            AppendTemplates(templates, hostTemplatesFolder, hostPath, true);

            //Local Templates
            var localTemplatesFolder = portalSettings.HomeDirectoryMapPath + "Templates";
            var localPath = portalSettings.HomeDirectory + "/Templates";
            AppendTemplates(templates, localTemplatesFolder, localPath, false);

            return templates;
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }


        private void AppendTemplates(List<ListItem> templates, string folder, string relativePath, bool isHost)
        {
            // A missing folder adds nothing, so a portal without its own templates gets only the
            // host ones.
            if (!Directory.Exists(folder))
            {
                return;
            }

            var files = Directory.GetFiles(folder);
            foreach (var file in files)
            {
                if (file.EndsWith(".page.template", StringComparison.OrdinalIgnoreCase))
                {
                    var fileName = Path.GetFileName(file);
                    // Text drops the suffix, and the value carries a [G] or [L] prefix so host and
                    // portal files with the same name stay distinct. For example, a local
                    // "Blog.page.template" gives text "Blog" and value "[L]Blog.page.template".
                    var item = new ListItem
                    {
                        Text = fileName.Substring(0, fileName.Length - ".page.template".Length),
                        Value = (isHost ? "[G]" : "[L]") + fileName,
                        Path = isHost ? "Host" : "Portal"
                    };

                    foreach (var mediaType in ImageFileTypes)
                    {
                        // Looks for Blog.png, then Blog.jpg, then Blog.gif in the same folder, and
                        // links the match by its web path rather than its disk path.
                        if (File.Exists(Path.Combine(folder, item.Text + mediaType)))
                        {
                            item.Icon = relativePath + "/" + item.Text + mediaType;
                            break;
                        }
                    }

                    templates.Add(item);
                }
            }
        }

    }
}
