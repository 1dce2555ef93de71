/*
 * Lists the files of one portal folder, taken from the request's FolderId query value, optionally
 * narrowed by a FileTypes extension list from the query string and by a search text. Every
 * overload ends in GetItems. The portal and context arguments and the definition are not used
 * there, so the result depends on the request and on the current user's view permission on the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelteRo.Common.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.FileSystem;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;

namespace SelteRo.Common.ItemDataSources
{
    public class FilesInFolder : IItemDataSource, IItemDataSourceWithContext, IItemDataSourceSearchable
    {
        /// <summary>
        /// Extensions added when FileTypes contains images; for example, FileTypes=images;.pdf
        /// gives the list images, .pdf, .png, .jpg, .gif.
        /// </summary>
        private static readonly string[] ImageFileTypes = new []
        {
            ".png",
            ".jpg",
            ".gif"
        };

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            return GetFiles(portalSettings);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetFiles(context.Portal);
        }

        private IEnumerable<ListItem> GetFiles(PortalSettings portalSettings)
        {
            return GetItems(portalSettings, null);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string searchText,
            SettingsDictionary settings = null)
        {
            return GetItems(portalSettings, searchText);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters,
            string searchText)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, searchText, dataSourceParameters);
        }

        private IEnumerable<ListItem> GetItems(PortalSettings portalSettings, string searchText)
        {
            List<string> fileTypes = (HttpContext.Current.Request.QueryString["FileTypes"] ?? "").Split(new char[] {',', ';'}, StringSplitOptions.RemoveEmptyEntries).ToList();
            // The loop walks a copy because AddRange changes fileTypes, and changing a List while
            // it is being enumerated throws InvalidOperationException.
            foreach (string fileType in fileTypes.ToList())
            {
                if (fileType.Equals("images", StringComparison.OrdinalIgnoreCase))
                {
                    fileTypes.AddRange(ImageFileTypes);
                }
            }
            int intId = -1;
            // A missing or non-numeric FolderId yields an empty list rather than an error.
            if (!int.TryParse((HttpContext.Current.Request.QueryString["FolderId"] ?? ""), out intId))
            {
                return new List<ListItem>();
            }
            var dataSource = new List<ListItem>();

            var folder = FolderManager.Instance.GetFolder(intId);
            // Only a folder the current user may view is listed.
            if (folder == null || !FolderPermissionController.CanViewFolder((FolderInfo)folder))
            {
                return dataSource;
            }
            var files = FolderManager.Instance.GetFiles(folder);
            // A search keeps only files whose name contains the text, ignoring case.
            if (!searchText.IsNullOrEmpty())
            {
                files = FolderManager.Instance.GetFiles(folder).Where(x => x.FileName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) > -1);
            }
            foreach (FileInfo file in files)
            {
                // An empty type list keeps every file. Otherwise the name must end with one of the
                // entries, compared with case, so .png does not match PHOTO.PNG.
                if (fileTypes.Count <= 0 || fileTypes.FirstOrDefault(x => file.FileName.EndsWith(x)) != null)
                {
                    // Value holds the file id, Filter holds the folder id as text, and Path is an
                    // app-relative ~/ path built from the file's relative path.
                    dataSource.Add(new ListItem()
                    {
                        Text = file.FileName,
                        Value = file.FileId,
                        Filter = file.FolderId.ToString(),
                        Path = "~/" + file.RelativePath
                    });
                }
            }

            return dataSource;
        }
    }
}
