/*
 * Builds a list of container choices from the `.ascx` files found one folder below
 * `SkinController.RootContainer`, first under the host path and then under the current portal's
 * home directory. Each item's text is prefixed "Host: " or "Site: " and its value is "[G]" or
 * "[L]" followed by the root-relative file path. The context overload forwards to the portal
 * overload.
 */
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;
using DotNetNuke.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.UI.Skins;
using System.Collections.Generic;
using System.IO;

namespace SelteRo.Common.ItemDataSources
{
    public class Containers : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition,
                                             SettingsDictionary settings = null)
        {
            // Host entries come first and portal entries are appended after them, so the list
            // keeps that grouping.
            var skins = GetHostSkins(SkinController.RootContainer);
            skins.AddRange(GetPortalSkins(portalSettings, SkinController.RootContainer));
            return skins;
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition,
                                             SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }

        private static List<ListItem> GetHostSkins(string skinRoot)
        {
            var skins = new List<ListItem>();

            var skinFolderRoot = Globals.HostMapPath + skinRoot;

            if (Directory.Exists(skinFolderRoot))
            {
                var globalFolders = Directory.GetDirectories(skinFolderRoot);
                foreach (var folder in globalFolders)
                {
                    // Only host folders are filtered here. `EndsWith` is case-sensitive and tests
                    // the full path, so a folder such as "Blue_default" is skipped too, while
                    // "_Default" is not.
                    if (folder.EndsWith("_default")) continue;
                    AddSkinFiles(skins, skinRoot, folder, false);
                }
            }

            return skins;
        }

        private static List<ListItem> GetPortalSkins(PortalSettings portalInfo, string skinRoot)
        {
            var skins = new List<ListItem>();

            // A null portal adds nothing, so the result then holds host containers only.
            if (portalInfo != null)
            {
                var skinFolderRoot = portalInfo.HomeDirectoryMapPath + skinRoot;

                if (Directory.Exists(skinFolderRoot))
                {
                    var localFolders = Directory.GetDirectories(skinFolderRoot);
                    foreach (var folder in localFolders)
                    {
                        AddSkinFiles(skins, skinRoot, folder, true);
                    }
                }
            }

            return skins;
        }

        private static void AddSkinFiles(List<ListItem> skins, string skinRoot, string skinFolder, bool isPortal)
        {
            var files = Directory.GetFiles(skinFolder, "*.ascx");
            foreach (var file in files)
            {
                var skinName = Path.GetFileName(skinFolder);

                // Worked example for host folder "Blue": "Container.ascx" gives text "Host: Blue"
                // and "Wide.ascx" gives "Host: Blue - Wide", with value "[G]" + root +
                // "/Blue/Wide.ascx".
                var fileName = (isPortal ? "Site: " : "Host: ") +
                               FormatSkinName(skinName, Path.GetFileNameWithoutExtension(file));
                var type = isPortal ? "[L]" : "[G]";
                var value = type + skinRoot + "/" + skinName + "/" + Path.GetFileName(file);
                skins.Add(new ListItem(fileName, value));
            }
        }

        private static string FormatSkinName(string skinFolder, string skinFile)
        {
            // This check ignores case. It is reached by portal folders, which are never filtered,
            // and by host folders whose casing slipped past the case-sensitive skip.
            if (skinFolder.ToLower() == "_default") return skinFile;

            var fileName = skinFile.ToLower();
            // Generic file names collapse to just the folder name, so a folder's main container
            // reads as the folder itself.
            if (fileName == "skin" || fileName == "container" || fileName == "default") return skinFolder;

            return skinFolder + " - " + skinFile;
        }
    }
}
