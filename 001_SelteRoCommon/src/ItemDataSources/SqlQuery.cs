/*
 * Runs a configured SQL query and turns each row into a list item, reading columns by name or else
 * by position. The portal-only overloads wrap the portal settings in a minimal ActionContext with
 * empty container parameters and forward to the context overloads. Those all go through GetItems
 * with different parent and search arguments. Search and initial selection bind their text to
 * @searchText, then pass the rows to the tree helpers of ItemDataSourceWithHierarchy. A row's
 * column count decides how it is read: one column holds JSON, two hold text and value, three or
 * more hold hierarchy fields.
 */
using SelteRo.Common.Actions;
using ElveZa.Ioc;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;
using ElveZa.Lists.Services;
using ElveZa.Logging.Services;
using ElveZa.Tokens.Contracts;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using DotNetNuke.Entities.Portals;

namespace SelteRo.Common.ItemDataSources
{
    public class SqlQuery : ItemDataSourceWithHierarchy, IItemDataSource, IItemDataSourceWithContext, IItemDataSourceSearchable
    {
        /// <summary>
        /// Without a context, the settings are the data source's parameters and the portal's
        /// tokens apply.
        /// </summary>
        private static ActionContext PortalContext(AppInfo appInfo, PortalSettings portalSettings)
            => new ActionContext { AppInfo = appInfo, PortalSettings = portalSettings };

        /// <summary>
        /// These overloads always pass empty container parameters, so the query can only come from
        /// the data source settings. Missing settings become an empty dictionary.
        /// </summary>
        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
            => GetData(appInfo, PortalContext(appInfo, portalSettings), dataSourceDefinition, settings ?? new SettingsDictionary(), new SettingsDictionary());

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string searchText, SettingsDictionary settings = null)
            => GetData(appInfo, PortalContext(appInfo, portalSettings), dataSourceDefinition, settings ?? new SettingsDictionary(), new SettingsDictionary(), searchText);

        public override IEnumerable<ListItem> GetDescendents(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string parentPath, string parentId, SettingsDictionary settings = null)
            => GetDescendents(appInfo, PortalContext(appInfo, portalSettings), dataSourceDefinition, settings ?? new SettingsDictionary(), new SettingsDictionary(), parentPath, parentId);

        public override IEnumerable<ListItem> GetInitiallySelected(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, string initiallySelectedValue, SettingsDictionary settings = null)
            => GetInitiallySelected(appInfo, PortalContext(appInfo, portalSettings), dataSourceDefinition, settings ?? new SettingsDictionary(), new SettingsDictionary(), initiallySelectedValue);

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters)
        {
            // With no parent and no search, the query sees @parentId as -1 and empty @parentPath
            // and @searchText.
            return GetItems(context, dataSourceParameters, containerParameters, null, null, null);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string searchText)
        {
            var allItems = GetItems(context, dataSourceParameters, containerParameters, null, null, searchText);

            // An empty search returns the rows as read; otherwise they are arranged as a tree and
            // narrowed by GetReleventTree.
            if (searchText.IsNullOrEmpty())
            {
                return allItems;
            }

            var structure = GetTreeStructure(allItems.ToList(), "", "");
            return GetReleventTree(structure, searchText);
        }

        public override IEnumerable<ListItem> GetDescendents(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string parentPath, string parentId)
        {
            return GetItems(context, dataSourceParameters, containerParameters, parentPath, parentId, null);
        }

        public override IEnumerable<ListItem> GetInitiallySelected(AppInfo appInfo, ActionContext context, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string initiallySelectedValue)
        {
            var allItems = GetItems(context, dataSourceParameters, containerParameters, null, null, initiallySelectedValue);

            if (initiallySelectedValue.IsNullOrEmpty())
            {
                return allItems;
            }

            var treeStructure = GetTreeStructure(allItems.ToList(), "", "");
            var initialValue = GetInitialValue(treeStructure, initiallySelectedValue);
            // When the value is not found in the tree, the whole tree is returned instead of an
            // empty result.
            if (initialValue.Count() > 0)
            {
                return initialValue;
            }
            return treeStructure;
        }

        public IEnumerable<ListItem> GetItems(ActionContext context, SettingsDictionary dataSourceParameters, SettingsDictionary containerParameters, string parentPath, string parentId, string searchText)
        {
            // The connection string is tokenized with the context's token parameters, while the
            // query below uses the Sql token context.
            var connectionString = context.ApplyAllTokens(dataSourceParameters.GetValue("ConnectionString", ""), new TokenParameters(context));
            var tokenizeText = dataSourceParameters.GetValue<bool>("TokenizeText", false);
            var sqlQuery = GetSqlQuery(containerParameters, dataSourceParameters);
            // Owner and prefix replacement runs before token replacement, so values brought in by
            // tokens are not rewritten by it.
            sqlQuery = SqlUtil.ReplaceDbOwnerAndPrefix(sqlQuery);
            sqlQuery = context.ApplyAllTokens(sqlQuery, new TokenParameters { Context = TokenUtil.eTokenContext.Sql });

            // A non-empty LinkTo list on the container only affects rows parsed from JSON in the
            // one-column case.
            var containerIsLink = containerParameters.GetValue<System.Collections.ArrayList>("LinkTo", new System.Collections.ArrayList()).Count > 0;
            var items = new List<ListItem>();
            using (var con = SqlUtil.GetDbConnection(connectionString, true))
            {
                var cmd = con.CreateCommand();
                cmd.CommandText = sqlQuery;
                // The timeout is read as text so it may hold tokens; SqlUtil.ParseQueryTimeout
                // turns the result into the command timeout in seconds.
                var queryTimeout = dataSourceParameters.GetValue<string>("QueryTimeout", null);
                queryTimeout = context.ApplyAllTokens(queryTimeout);
                cmd.CommandTimeout = SqlUtil.ParseQueryTimeout(queryTimeout, context);
                // All three parameters are added on every call, whether or not the query refers to
                // them. Null arguments become -1 or empty strings.
                AddDbParameter(cmd, "@parentId", parentId ?? "-1");
                AddDbParameter(cmd, "@parentPath", parentPath ?? "");
                AddDbParameter(cmd, "@searchText", searchText ?? "");
                con.Open();
                using (var dr = cmd.ExecuteReader())
                {
                    // Column names are captured once per reader so GetValue can prefer a named
                    // column over its position.
                    var columnNames = new List<string>();
                    for (var i = 0; i < dr.FieldCount; i++)
                    {
                        columnNames.Add(dr.GetName(i));
                    }

                    while (dr.Read())
                    {
                        var item = new ListItem();
                        // The column count is the same for every row of a reader, so one query
                        // yields items of a single shape.
                        switch (dr.FieldCount)
                        {
                            case 1:
                                //Got only one column with the item output in json format.
                                var jsonParser = RootContainer.ServiceResolver.Invoke().Resolve<IListService>();

                                // The single column is parsed as JSON by the list service resolved
                                // from the container. TokenizeText does not apply here.
                                items.Add(jsonParser.ParseListItem(context, dr[0].ToString(), containerIsLink));
                                break;
                            case 2:
                                //Legacy List DataSource with only Text and Value columns
                                item.Text =  tokenizeText ? context.ApplyAllTokens(GetValue(dr, columnNames, "Text", 0)) : GetValue(dr, columnNames, "Text", 0);
                                item.Value = GetValue(dr, columnNames, "Value", 1);
                                // Two-column rows are flat: the path is the value with a leading
                                // slash, so value 5 gives /5.
                                item.Path = "/" + item.Value;
                                items.Add(item);
                                break;
                            default:
                                //3 Columns+ : Text, ID, ParentID
                                item.Text = tokenizeText ? context.ApplyAllTokens(GetValue(dr, columnNames, "Text", 0)) : GetValue(dr, columnNames, "Text", 0);
                                item.Value = GetValue(dr, columnNames, "Value", 1);

                                item.Path = GetValue(dr, columnNames, "Path", 2) ?? $"/{item.Value}";

                                // With exactly three columns, such as Text, Value and Path,
                                // positions 3 to 7 are absent. IsSelectable and HasChildren are
                                // then false and ParentPath, ItemId and ParentId stay null, unless
                                // a column with that exact name exists.
                                item.IsSelectable = (GetValue(dr, columnNames, "IsSelectable", 3) ?? "false").ToBool();
                                item.ParentPath = GetValue(dr, columnNames, "ParentPath", 4);
                                item.ItemId = GetValue(dr, columnNames, "ItemId", 5);
                                item.ParentId = GetValue(dr, columnNames, "ParentId", 6);
                                item.HasChildren = (GetValue(dr, columnNames, "HasChildren", 7) ?? "false").ToBool();

                                items.Add(item);
                                break;
                        }
                    }
                }
            }
            return items;
        }

        private string GetSqlQuery(SettingsDictionary containerParameters, SettingsDictionary dataSourceParameters)
        {
            var sqlQuery = "";
            var dataSource = new SettingsDictionary(containerParameters.GetValue<IDictionary<string, object>>("DataSource", new Dictionary<string, object>()));
            var innerParams = new SettingsDictionary(dataSource.GetValue<IDictionary<string, object>>("Parameters", new Dictionary<string, object>()));
            // The nested defaults set the precedence: the container's
            // DataSource.Parameters.SqlQuery, then DataSource.SqlQuery, then the data source's own
            // SqlQuery setting.
            sqlQuery = innerParams.GetValue<string>("SqlQuery", dataSource.GetValue<string>("SqlQuery", dataSourceParameters.GetValue<string>("SqlQuery", "")));
            // An empty or whitespace-only query fails here rather than at the database.
            if (!sqlQuery.IsNullOrWhitespace())
            {
                return sqlQuery;
            }
            throw new Exception("Empty Sql Query parameter received for the Sql Datasource field.");
        }

        private void AddDbParameter(System.Data.Common.DbCommand cmd, string name, string value)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            // Values are always strings and no DbType is set on the parameter.
            p.Value = value ?? "";
            cmd.Parameters.Add(p);
        }


        private string GetValue(DbDataReader dr, List<string> columnNames, string columnName, int index)
        {
            // Name matching is case-sensitive. A named column wins regardless of order; otherwise
            // the column at the given position is used, and null means neither exists. A database
            // null reads as an empty string, not null.
            if (columnNames.Contains(columnName))
            {
                return dr[columnName].ToString();
            }
            else if (dr.FieldCount > index)
            {
                return dr[index].ToString();
            }
            return null;
        }
    }
}
