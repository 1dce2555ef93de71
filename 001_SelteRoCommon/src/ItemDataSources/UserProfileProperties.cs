/*
 * Lists a portal's profile property names, sorted by name, as list items whose text and value are
 * both the property name. The context overload takes the portal from the action context and
 * ignores the container parameters.
 */
namespace SelteRo.Common.ItemDataSources
{
	using System.Collections.Generic;
	using System.Linq;
	using Actions;
	using DotNetNuke.Entities.Portals;
	using DotNetNuke.Entities.Profile;
	using ElveZa.Lib.Helpers.Types;
	using ElveZa.Lists.Models;

	public class UserProfileProperties : IItemDataSource, IItemDataSourceWithContext
	{
		public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context,
			ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters,
			SettingsDictionary containerParameters)
		{
			return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
		}

		public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings,
			ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
		{
			// ToList builds the list at once, so callers get a fixed list rather than a query that
			// is run again each time it is enumerated.
			return ProfileController
				.GetPropertyDefinitionsByPortal(portalSettings.PortalId)
				.Cast<ProfilePropertyDefinition>()
				.OrderBy(p => p.PropertyName)
				.Select(prop => new ListItem(prop.PropertyName, prop.PropertyName))
				.ToList();
		}
	}
}
