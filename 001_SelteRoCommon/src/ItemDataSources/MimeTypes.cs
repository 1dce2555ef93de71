/*
 * Lists every entry of MimeType.TypesMap as a selectable item, shown as extension plus content
 * type and valued by the extension. For example, an entry ".pdf" with "application/pdf" gives text
 * ".pdf (application/pdf)" and value ".pdf".
 */
using SelteRo.Common.Actions;
using System.Collections.Generic;
using System.Linq;
using ElveZa.Lists.Models;
using static SelteRo.Common.IO.FileUtils;
using ElveZa.Lib.Helpers.Types;
using DotNetNuke.Entities.Portals;

namespace SelteRo.Common.ItemDataSources
{
    public class MimeTypes : IItemDataSource, IItemDataSourceWithContext
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            return MimeType.TypesMap.Select(mime => new ListItem
            {
                Text = mime.Extension + " (" + mime.ContentType + ")",
                Value = mime.Extension
            });
        }

        /// <summary>
        /// The context overload only forwards the portal; the settings passed on are not read.
        /// </summary>
        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }
    }
}
