/*
 * Lists every portal known to the DNN portal controller as a ListItem. Text is the portal name,
 * Value the id as a string, and Path "/" plus the id, so portal 3 gives "/3". The first overload
 * does not use its arguments. The context overload forwards context.Portal and the data-source
 * parameters.
 */
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;


namespace SelteRo.Common.ItemDataSources
{
	public class Portals : IItemDataSource, IItemDataSourceWithContext
	{
		public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
		{
			return ServiceLocator<IPortalController, PortalController>.Instance.GetPortals().Cast<DotNetNuke.Abstractions.Portals.IPortalInfo>().Select(p => new ListItem { Text = p.PortalName, Value = p.PortalId.ToString(), Path = $"/{p.PortalId}" });
		}

		public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
		{
			return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
		}
	}
}
