/*
 * Lists a DNN portal's pages as ListItems, with text search, loading the children of one parent,
 * and initial selection. Every public overload funnels into GetItems. GetItems reads
 * includeChildren and byParent from the query string or settings, checks host and admin access,
 * picks the starting tabs and hands them to the recursive PopulatePages. Items are keyed by their
 * URL path, and ParentId holds the parent's URL, so any tree built from them matches on those
 * strings. The context overloads forward context.Portal and the data-source parameters and drop
 * the container parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SelteRo.Common.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Security.Permissions;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;


namespace SelteRo.Common.ItemDataSources
{
	public class PortalPages : ItemDataSourceWithHierarchy, IItemDataSource, IItemDataSourceWithContext, IItemDataSourceSearchable
	{
		public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
		{
			return GetItems(portalSettings, dataSourceDefinition, null, null, settings);
		}

		public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition,
			SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
		{
			return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
		}

		public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings,
			ItemDataSourceDefinition dataSourceDefinition, string searchText, SettingsDictionary settings = null)
		{
			return GetItems(portalSettings, dataSourceDefinition, searchText, null, settings);
		}

		public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition,
			SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string searchText)
		{
			return GetData(appInfo, context.Portal, dataSourceDefinition, searchText, dataSourceParameters);
		}

		public override IEnumerable<ListItem> GetDescendents(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string parentPath, string parentId, SettingsDictionary settings = null)
		{
			return GetItems(portalSettings, dataSourceDefinition, null, parentPath, settings);
		}

		public override IEnumerable<ListItem> GetDescendents(AppInfo appInfo, ActionContext context,
			ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters,
			string parentPath, string parentId)
		{
			return GetDescendents(appInfo, context.Portal, dataSourceDefinition, parentPath, parentId, dataSourceParameters);
		}

		/// <summary>
		/// With no initial value, all pages come back as built. Otherwise they are shaped into a
		/// tree by the inherited GetTreeStructure, and the GetInitialValue result is returned when
		/// it is non-empty, else the whole tree.
		/// </summary>
		public override IEnumerable<ListItem> GetInitiallySelected(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string initiallySelectedValue, SettingsDictionary settings = null)
		{
			var allTabs = GetItems(portalSettings, dataSourceDefinition, null, null, settings);
			if (initiallySelectedValue.IsNullOrEmpty())
			{
				return allTabs;
			}

			var treeStructure = GetTreeStructure(allTabs.ToList());
			var initialValue = GetInitialValue(treeStructure.ToList(), initiallySelectedValue);
			if (initialValue.Count() > 0)
			{
				return initialValue;
			}

			return treeStructure;
		}

		public override IEnumerable<ListItem> GetInitiallySelected(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition,
			SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string initiallySelectedValue)
		{
			return GetInitiallySelected(appInfo, context.Portal, dataSourceDefinition, initiallySelectedValue, dataSourceParameters);
		}

		#region Private methods

		/// <summary>
		/// Returns an empty list when portalSettings is null. ReturnPath is read only when the key
		/// is present. includeChildren defaults to "true", and text that bool.TryParse rejects
		/// becomes false.
		/// </summary>
		private IEnumerable<ListItem> GetItems(PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string searchText, string parentPath, SettingsDictionary settings)
		{
			var items = new List<ListItem>();
			if (portalSettings == null)
			{
				return items;
			}

			bool returnPath = false;
			if (settings != null && settings.ContainsKey("ReturnPath"))
			{
				returnPath = settings.GetValue("ReturnPath", false);
			}

			bool includeChildren;
			bool.TryParse(GetIncludeChildren(settings), out includeChildren);

			UserInfo currentUser = ServiceLocator<IUserController, UserController>.Instance.GetCurrentUserInfo();

			// Host and admin each narrow the list to the children of the //Host or //Admin page. A
			// user without the matching superuser or administrator role gets
			// UnauthorizedAccessException rather than an empty list. Host is checked first, so
			// when it is set the admin setting is never reached. Host pages are looked up under
			// portal id -1.
			var host = dataSourceDefinition?.Settings.GetValue<bool>("host", false) ?? false;
			var isSuperUser = currentUser?.IsSuperUser ?? false;
			if (host && isSuperUser)
			{
				var hostTabId = TabController.GetTabByTabPath(-1, "//Host", portalSettings.CultureCode);
				PopulatePages(items, ServiceLocator<ITabController, TabController>.Instance.GetTabsByPortal(-1).WithParentId(hostTabId), "", includeChildren, parentPath, searchText, returnPath);
				return items;
			}

			if (host)
			{
				throw new UnauthorizedAccessException("Access denied!");
			}
			
			var admin = dataSourceDefinition?.Settings.GetValue<bool>("admin", false) ?? false;
			var isAdmin = currentUser?.IsInRole(portalSettings.AdministratorRoleName) ?? false;
			if (admin && isAdmin)
			{
				var adminTabId = TabController.GetTabByTabPath(portalSettings.PortalId, "//Admin", portalSettings.CultureCode);
				PopulatePages(items, ServiceLocator<ITabController, TabController>.Instance.GetTabsByPortal(portalSettings.PortalId).WithParentId(adminTabId), "", includeChildren, parentPath, searchText, returnPath);
				return items;
			}

			if (admin)
			{
				throw new UnauthorizedAccessException("Access denied!");
			}

			// Only a positive id limits the list to that page's children. Zero, -1 or text that
			// cannot be parsed all list every page of the portal: the top pages, whose children
			// are added below them when children are included.
			int byParent = -1;
			// TryParse writes 0 on failure, replacing the -1 start value, and 0 takes the same
			// non-positive branch as -1.
			int.TryParse(GetByParentId(settings), out byParent);
			var tabs = ServiceLocator<ITabController, TabController>.Instance.GetTabsByPortal(portalSettings.PortalId);
			// With includeChildren false, AsList gives every tab at once, so nested pages appear
			// at top level with no indent.
			var list = byParent > 0 ? tabs.WithParentId(byParent) : includeChildren ? tabs.WithParentId(-1) : tabs.AsList();

			PopulatePages(items, list, "", includeChildren, parentPath, searchText, returnPath);

			// Filtering sees every level because, while searching, PopulatePages puts children in
			// the same flat list.
			if (!searchText.IsNullOrEmpty())
			{
				items = GetReleventTree(items, searchText);
			}

			return items;
		}

		/// <summary>
		/// Adds one item per visible tab and recurses into each tab's children with four more dots
		/// of indent, so levels read "", "....", "........". With a parentPath, the start tabs
		/// become the children of the page whose FullUrl equals it, if one exists. Recursion is
		/// then turned off, and HasChildren comes from counting direct children instead.
		/// contextPortalId is -1 when tabs is empty.
		/// </summary>
		private void PopulatePages(List<ListItem> items, List<TabInfo> tabs, string indent, bool includeChildren, string parentPath, string searchText, bool returnPath)
		{
			var contextPortalId = tabs.FirstOrDefault()?.PortalID ?? -1;
			if (!parentPath.IsNullOrEmpty())
			{
				var allTabs = TabController.GetTabsBySortOrder(contextPortalId);
				var parentTab = allTabs.FirstOrDefault(x => x.FullUrl == parentPath);
				includeChildren = false;
				if (parentTab != null)
				{
					tabs = ServiceLocator<ITabController, TabController>.Instance.GetTabsByPortal(parentTab.PortalID).WithParentId(parentTab.TabID);
				}
			}

			// Only pages the current user may view are listed.
			foreach (var tab in tabs.Where(x => x.IsDeleted == false && TabPermissionController.CanViewPage(x)))
			{
				var item = new ListItem()
				{
					Text = indent + tab.TabName,
					Value = tab.TabID,
					Path = GetPath(tab, returnPath),
					ParentPath = GetParentPath(tab),
					Icon =
					tab.IconFileLarge == null
					? null
					: HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/') + tab.IconFileLarge.TrimStart('~')
				};

				// Pages with a disabled link have an empty Path, so their ItemId is empty too.
				item.ItemId = item.Path;
				item.ParentId = item.ParentPath;

				var tabCount = 0;
				if (!parentPath.IsNullOrEmpty())
				{
					tabCount = ServiceLocator<ITabController, TabController>.Instance.GetTabsByPortal(tab.PortalID).WithParentId(tab.TabID).Count;
					if (tabCount > 0)
					{
						item.HasChildren = true;
					}
				}

				items.Add(item);
				if (includeChildren)
				{
					// When searching, children are appended to the flat items list with their
					// indent instead of to item.Children. item.Children then stays empty, so the
					// HasChildren check below does not fire.
					PopulatePages(searchText.IsNullOrEmpty() ? items : item.Children, ServiceLocator<ITabController, TabController>.Instance.GetTabsByPortal(tab.PortalID).WithParentId(tab.TabID), indent + "....", includeChildren, parentPath, searchText, returnPath);

					if (item.Children.Count > 0)
					{
						item.HasChildren = true;
					}
				}
			}
		}

		private string GetParentPath(TabInfo tab)
		{
			try
			{
				var url = tab.DisableLink ? "" : new Uri(tab.FullUrl + "/../").ToString();
				var grandParentUrl = new Uri(tab.FullUrl + "/../../").ToString();
				var wrongParent = (grandParentUrl == url);
				return (url == tab.FullUrl || wrongParent) ? "" : url.Trim('/');
			}
			catch
			{
				return tab.DisableLink ? "" : tab.FullUrl;
			}
		}

		/// <summary>
		/// The query string value wins over settings, and both fall back to "true". The caller
		/// parses the string.
		/// </summary>
		private string GetIncludeChildren(SettingsDictionary settings)
		{
			string includeChildren = null;
			if (HttpContext.Current != null && HttpContext.Current.Request.QueryString["includeChildren"] != null)
			{
				includeChildren = HttpContext.Current.Request.QueryString["includeChildren"];
			}

			if (settings != null && includeChildren.IsNullOrEmpty())
			{
				includeChildren = settings.GetValue("includeChildren", "true");
			}

			if (includeChildren.IsNullOrEmpty())
			{
				return "true";
			}

			return includeChildren;
		}

		/// <summary>
		/// The query string value wins over settings, and the fallback is "-1".
		/// </summary>
		private string GetByParentId(SettingsDictionary settings)
		{
			string byParentId = null;
			if (HttpContext.Current != null && HttpContext.Current.Request.QueryString["byParent"] != null)
			{
				byParentId = HttpContext.Current.Request.QueryString["byParent"];
			}

			if (settings != null && byParentId.IsNullOrEmpty())
			{
				byParentId = settings.GetValue("byParent", "-1");
			}

			if (byParentId.IsNullOrEmpty())
			{
				return "-1";
			}

			return byParentId;
		}

		/// <summary>
		/// Outside a web request, or when ReturnPath is set, the tab's TabPath is returned instead
		/// of its full URL.
		/// </summary>
		private string GetPath(TabInfo tab, bool returnPath)
		{
			if (tab.DisableLink)
			{
				return "";
			}

			if (HttpContext.Current == null || returnPath)
			{
				return tab.TabPath;
			}

			return tab.FullUrl;
		}

		#endregion
	}
}
