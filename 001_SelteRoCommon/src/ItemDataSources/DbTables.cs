/*
 * Lists the user tables and views of a SQL Server database by querying `sys.objects` joined to
 * `sys.schemas`, either all of them or those whose name matches a search. The connection string
 * comes from the "ConnectionString" setting and goes through `SqlUtil.GetConnectionString`. Items
 * are named with or without their schema prefix, depending on the definition's "GetSchema"
 * setting, and are returned sorted by text. The context overloads pass `dataSourceParameters` as
 * the settings.
 */
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;
using DotNetNuke.Entities.Portals;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace SelteRo.Common.ItemDataSources
{
    public class DbTables : IItemDataSource, IItemDataSourceWithContext, IItemDataSourceSearchable
    {
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition,
                                             SettingsDictionary settings = null)
        {
            var sqlCommand =
            "SELECT sys.objects.name AS name, sys.schemas.name AS schema_name FROM sys.objects INNER JOIN sys.schemas ON sys.objects.schema_id = sys.schemas.schema_id WHERE sys.objects.type='U' OR sys.objects.type='V'";

            // When `settings` is null this is null, not empty, because the `GetItems` default of
            // "" applies only when the argument is omitted.
            var connectionString = settings?.GetValue("ConnectionString", String.Empty);
            return GetItems(dataSourceDefinition, sqlCommand, connectionString);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition,
                                             SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, dataSourceParameters);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition,
            string searchText,
            SettingsDictionary settings = null)
        {
            var sqlCommand =
            "SELECT sys.objects.name AS name, sys.schemas.name AS schema_name FROM sys.objects INNER JOIN sys.schemas ON sys.objects.schema_id = sys.schemas.schema_id WHERE (sys.objects.type='U' OR sys.objects.type='V')\r\n" +
            "                                            AND (sys.objects.name like @search)";

            // Wrapping in % gives a substring match, and an empty search becomes "%%", which
            // matches everything. Any `%` or `_` the user types still acts as a LIKE wildcard. The
            // filter tests the object name only, never the schema.
            return GetItems(dataSourceDefinition, sqlCommand, settings?.GetValue("ConnectionString", String.Empty), "%" + searchText + "%");
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition,
                                             SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters,
                                             string searchText)
        {
            return GetData(appInfo, context.Portal, dataSourceDefinition, searchText, dataSourceParameters);
        }

        private IEnumerable<ListItem> GetItems(ItemDataSourceDefinition dataSourceDefinition, string sqlCommand, string connectionString = "",
                                               string searchPattern = null)
        {
            var dt = new DataTable("Tables");

            using (
                var conn = new SqlConnection(
                    SqlUtil.GetConnectionString(connectionString, true))
                )
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = sqlCommand;
                // Only the search query refers to `@search`, so the parameter is added only when a
                // pattern is supplied.
                if (searchPattern != null)
                    cmd.Parameters.AddWithValue("@search", searchPattern);

                // "GetSchema" is read from the definition's own Settings, not from the settings
                // passed to `GetData`.
                var getSchema = dataSourceDefinition.Settings.GetValue("GetSchema", false);
                
                conn.Open();
                // `Load` reads the whole result, and `CloseConnection` closes the connection when
                // the reader closes, before `using` disposes it.
                dt.Load(cmd.ExecuteReader(CommandBehavior.CloseConnection));
                
                var dataItems = new List<ListItem>();
                foreach (var row in dt.Rows.Cast<DataRow>())
                {
                    // With "GetSchema" set a row gives "dbo.Orders", otherwise just "Orders".
                    dataItems.Add(new ListItem(getSchema
                        ? $"{row["schema_name"]}.{row["name"]}"
                        : row["name"].ToString()));
                }

                // The sort runs over the fully built in-memory list, so enumerating it after the
                // connection is gone works. With schema names, items group by schema first.
                return dataItems.OrderBy(x => x.Text);
            }
        }
    }
}
