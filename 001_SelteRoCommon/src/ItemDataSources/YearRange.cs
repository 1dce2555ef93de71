/*
 * Produces consecutive years around the current year as list items, shaped by the YearsBefore,
 * YearsAfter and Sorting settings.
 */
namespace SelteRo.Common.ItemDataSources
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using DotNetNuke.Entities.Portals;
	using ElveZa.Lib.Helpers.Types;
	using ElveZa.Lists.Models;

	internal class YearRange : IItemDataSource
	{
		public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings,
			ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
		{
			var yearsBefore = settings.GetValue<int>("YearsBefore", 20);
			var yearsAfter = settings.GetValue<int>("YearsAfter", 0);
			var sorting = settings.GetValue<string>("Sorting", "ASC");

			// With the defaults 20 and 0, the range starts 20 years back and holds 21 years,
			// ending with the current year.
			List<int> years = Enumerable.Range(DateTime.Now.AddYears(-yearsBefore).Year, yearsBefore + yearsAfter + 1).ToList();

			var list = new List<ListItem>();
			foreach (int year in years)
			{
				list.Add(new ListItem(year.ToString()));
			}

			// Only the exact, case-sensitive "DESC" reverses the order; any other value gives
			// ascending order.
			if (string.Equals(sorting, "DESC")) return list.OrderByDescending(x => (object)x.Value);

			return list.OrderBy(x => (object)x.Value);
		}
	}
}
