/*
 * Wraps ADO.NET, PetaPoco and the Microsoft data application block into static helpers for a
 * DotNetNuke-hosted module. These helpers resolve connection strings and provider factories from
 * configuration, run scripts and scalar queries, turn .NET values into SQL literal text, read
 * column and key metadata, and build and run SQL Server MERGE statements. Helpers that take a
 * connection string resolve it through GetConnectionString, GetDbProviderFactory and
 * GetDbConnection, then open and dispose their own connection. Overloads that take a DbConnection
 * use it as given and leave it open. The schema helpers are layered: GetOdbcTableInfo reads an
 * empty schema, GetOdbcIdColumns takes its primary key, ValidateTableExists counts a table without
 * a primary key as missing, and Merge and GenerateMergeSql depend on all three.
 */
using DotNetNuke.Common.Utilities;
using DotNetNuke.Data;
using DotNetNuke.Data.PetaPoco;
using SelteRo.Common.Dnn;
using SelteRo.Common.Sql;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.ApplicationBlocks.Data;
using Newtonsoft.Json.Linq;
using DotNetNuke.Entities.Users;
using Newtonsoft.Json;
using SelteRo.Common.Actions;
using SelteRo.Common.Logging;
using ElveZa.Logging;

// ReSharper disable InconsistentNaming

namespace SelteRo.Common
{
    public static class SqlUtil
    {
        /// <summary>
        /// Used by ParseQueryTimeout when no timeout is given; 600 seconds is the ten minutes named
        /// in its log message.
        /// </summary>
        private static readonly int DefaultQueryTimeoutPeriod = 600;

        /// <summary>
        /// Selects how EncodeSql quotes literals. Tsql adds the N prefix to quoted text, DataQuery
        /// renders DateTimeOffset as a CONVERT call, and OdbcSql uses plain single quotes.
        /// </summary>
        public enum eContext : int
        {
            Tsql = 0,
            DataQuery = 1,
            OdbcSql = 2,
        }

        public static string PetaPocoEscapeSql(string sqlString)
        {
            // PetaPoco reads @ followed by a name or number as a parameter, and @@ as a literal @;
            // for example "a@b" becomes "a@@b".
            return sqlString.Replace("@", "@@");
        }

        /// <summary>
        /// Returns a connection string, base on its logical name. If the name can't be found, returns the DNN connection string
        /// </summary>
        /// <param name="connStr">The name of the connection string or a raw connection string</param>
        /// <returns></returns>
        public static string GetConnectionString(string connStr, bool fallBackToDnnConnStr = true) 
        {
            // Null or empty input returns the DNN connection string when fallback is allowed;
            // otherwise the input comes back unchanged, so null stays null.
            if (String.IsNullOrEmpty(connStr))
            {
                if (fallBackToDnnConnStr)
                    connStr = DnnConfig.ConnStr;
                return connStr;
            }

            // A name found in the configuration returns its stored string; anything else is taken
            // as a raw connection string and returned as is, so the fallback flag only matters for
            // empty input.
            if (ConfigurationManager.ConnectionStrings[connStr] != null)
                return ConfigurationManager.ConnectionStrings[connStr].ConnectionString;
            return connStr;
        }

        /// <summary>
        /// Returns a DbConnection that can be used to connect to any datasource
        /// </summary>
        /// <param name="connStr"></param>
        /// <param name="fallBackToDnnConnStr"></param>
        /// <returns></returns>
        public static DbConnection GetDbConnection(string connStr, bool fallBackToDnnConnStr = true)
        {
            // Null is turned into an empty string so the configuration lookup and
            // GetConnectionString both get an empty string rather than null.
            connStr = connStr ?? String.Empty;
            // Only a named configuration entry gets a connection from its provider's factory; raw
            // strings and empty input fall through to a SqlConnection.
            if (ConfigurationManager.ConnectionStrings[connStr] != null)
            {
                var dbProviderFact = GetDbProviderFactory(connStr);
                if (dbProviderFact != null)
                {
                    var conn = dbProviderFact.CreateConnection();
                    // The name is known to be non-empty here, so GetConnectionString returns the
                    // configured string and the fallback flag has no effect.
                    conn.ConnectionString = GetConnectionString(connStr, fallBackToDnnConnStr);
                    return conn;
                }
            }
            
            // With empty input and fallback on, this is a SqlConnection on the DNN connection
            // string.
            return new SqlConnection(GetConnectionString(connStr, fallBackToDnnConnStr));
        }

        /// <summary>
        /// Parse QueryTimeout period and set the QueryTimeout 
        /// </summary>
        /// <param name="QueryTimeout">The QueryTimeout period (in seconds) specified by the user</param>
        public static int ParseQueryTimeout(string QueryTimeout, ActionContext context)
        {
            int QueryTimeoutPeriod = DefaultQueryTimeoutPeriod;
            // Only the exact text "0" takes this branch; "00" parses to zero, passes the negative
            // check and reaches the else branch, which returns 0.
            if (ConvertUtils.IsNullOrEmpty(QueryTimeout) || string.Equals(QueryTimeout, "0"))
            {
                context.Log(eLogLevel.Debug, "No value provided for Query Timeout. Query Timeout has been set to the default of 10 minutes (600 seconds).");
                return QueryTimeoutPeriod;
            }

            int parsedTimeOut;
            // Text that is not a whole Int32, such as "abc" or "1.5", throws rather than falling
            // back to the default.
            if (!Int32.TryParse(QueryTimeout, out parsedTimeOut))
                throw new Exception("The value provided for Query Timeout is invalid");
            if (parsedTimeOut < 0)
                throw new Exception("Query Timeout does not accept negative values.");
            // Values from 1 to 9 are raised to 10, so "5" gives 10, while "30" gives 30 unchanged.
            if (parsedTimeOut >= 1 && parsedTimeOut < 10)
            {
                QueryTimeoutPeriod = 10;
                context.Log(eLogLevel.Debug, "The value provided for Query Timeout ({0} seconds) is under 10 seconds. Query Timeout has been set to the accepted minimum of 10 seconds.", parsedTimeOut);
            }
            else
            {
                context.Log(eLogLevel.Debug, "Query Timeout has ben set to the value of {0} seconds.", parsedTimeOut);
                QueryTimeoutPeriod = parsedTimeOut;
            }

            return QueryTimeoutPeriod;
        }

        /// <summary>
        /// sql will be splitted using "GO"s and send to the DB as separate queries
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="connStr"></param>
        public static void ExecuteNoQuery(string sql, string connStr = null)
        {
            // A null connStr resolves to the DNN connection through GetDbConnection; every batch
            // shares this connection and one command object.
            using (DbConnection conn = GetDbConnection(connStr))
            {
                var cmd = conn.CreateCommand();
                conn.Open();

                var sb = new StringBuilder();
                // The appended GO makes sure the text after the last separator is sent as a final
                // batch.
                sql = sql + "\nGO";
                try
                {
                    // Splitting on both \n and \r with RemoveEmptyEntries means CRLF text yields
                    // no empty lines, and blank lines are dropped from the batches.
                    foreach (var line in sql.Split(new string[] {"\n", "\r"}, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A line is a separator only when it is just GO after trimming, in any
                        // case, so "GO 5" or GO followed by a comment stays inside the batch; for
                        // example "A\r\nGO\r\nB" runs "A" and then "B". If a batch throws, the
                        // later batches are not sent, and no transaction is opened here.
                        if (line.ToUpperInvariant().Trim() == "GO")
                        {
                            cmd.CommandText = sb.ToString();
                            // A script that already ends with GO leaves an empty batch.
                            if (cmd.CommandText.Trim().Length > 0)
                                cmd.ExecuteNonQuery();
                            sb = new StringBuilder();
                        }
                        else
                        {
                            // AppendLine restores the line break that Split removed, so multi-line
                            // statements keep their layout.
                            sb.AppendLine(line);
                        }
                    }
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Swaps the DNN {databaseOwner} and {objectQualifier} tokens for the configured values;
        /// null or empty SQL is returned unchanged.
        /// </summary>
        public static string ReplaceDbOwnerAndPrefix(string sql) {
            if (string.IsNullOrEmpty(sql)) return sql;
            return sql.Replace("{databaseOwner}", DnnConfig.DbOwner).Replace("{objectQualifier}", DnnConfig.ObjQualifier);
        }

        /// <summary>
        /// encodes text portions in a html case-safe way,
        /// so that transferring them back to DB does not result in a SQL Injection
        /// </summary>
        /// <param name="sqlString"></param>
        /// <returns></returns>
        public static string EncodeSql(object data, bool appendQuotes = true)
        {
            // Uses the Tsql context, so quoted text comes out as N'...'.
            return EncodeSql(data, appendQuotes, eContext.Tsql);
        }

        public static bool IsSqlSelect(string sqlQuery)
        {
            // Returns true when "select" appears anywhere before "from", ignoring case, and
            // Singleline lets .+ cross line breaks. Because it is a plain pattern, "selected_from"
            // also matches.
            return Regex.IsMatch(sqlQuery, @"select.+from", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// Dispatch is on the exact runtime type, so a derived type does not match. Numbers and
        /// booleans are never quoted whatever appendQuotes says. For example, "O'Brien" with quotes
        /// in the Tsql context gives N'O''Brien', and without quotes gives O''Brien.
        /// </summary>
        public static string EncodeSql(object data, bool appendQuotes, eContext context)
        {
            if (data == null)
                return "NULL";
            Type t = data.GetType();
            if (t == typeof(DBNull))
                return "NULL";
            string format = "{0}";
            if (appendQuotes)
            {
                format = "'" + format + "'";
                if (context == eContext.Tsql)
                    format = "N" + format;
            }
            if (t == typeof(string))
                return string.Format(format, data.ToString().Replace("'", "''"));
            if (t == typeof(char))
                return string.Format(format, data.ToString().Replace("'", "''"));
            // The text carries milliseconds and uses the invariant culture; the DateTime Kind is
            // not written, so no offset or UTC marker appears.
            if (t == typeof(DateTime))
                return string.Format(format, ((DateTime)data).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
            // DateTimeOffset does not use the quote format. DataQuery gets a CONVERT over the
            // round-trip "o" text, which includes the offset, and the other contexts go through
            // SafeDateTimeOffset.
            if (t == typeof(DateTimeOffset))
            {
                if (context == eContext.DataQuery)
                    return "CONVERT('" + ((DateTimeOffset)data).ToString("o", CultureInfo.InvariantCulture) + "', 'System.DateTimeOffset')";
                return SafeDateTimeOffset(appendQuotes, (DateTimeOffset)data);
            }

            // Reading .Value on SqlDateTime.Null throws SqlNullValueException, so only non-null
            // SqlDateTime values produce a literal here.
            if (t == typeof(SqlDateTime))
                return string.Format(format, ((SqlDateTime)data).Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
            if (t == typeof(Guid))
                return string.Format(format, data.ToString().Replace("'", "''"));
            // int.MinValue, and long.MinValue below, are treated as null markers and become NULL
            // instead of a number.
            if (t == typeof(int))
            {
                if ((int)data == int.MinValue)
                    return "NULL";
                return data.ToString();
            }
            if (t == typeof(long))
            {
                if ((long)data == long.MinValue)
                    return "NULL";
                return data.ToString();
            }
            // The "R" format writes enough digits for the text to parse back to the same double,
            // and the invariant culture keeps '.' as the decimal separator.
            if (t == typeof(double))
                return ((double)data).ToString("R", CultureInfo.InvariantCulture);
            if (t == typeof(decimal))
                return ((decimal)data).ToString(CultureInfo.InvariantCulture);
            // Booleans become the bit literals 0 and 1.
            if (t == typeof(bool))
            {
                if ((bool)data == false)
                    return "0";
                return "1";
            }

            // Query-string collections always come out as an N-prefixed quoted literal, whatever
            // appendQuotes and context say.
            if (t == typeof(NameValueCollection)) {
                return string.Format("N'{0}'", Common.UriUtil.BuildQueryString(data as NameValueCollection).Replace("'", "''"));
            }

            // Unboxing to int works only for enums whose underlying type is int; other underlying
            // types throw InvalidCastException.
            if (t.IsEnum)
                return ((int)data).ToString();

            // Any other type, such as float, short, byte or TimeSpan, throws.
            throw new Exception("Input data type " + t + " not supported for update");
        }

        /// <summary>
        /// Without appendQuotes the value is still wrapped in single quotes and keeps its offset.
        /// With appendQuotes it is converted to UTC first, so 10:00:00 at +02:00 becomes the "o"
        /// text for 08:00:00 with a trailing Z inside the datetime2 CAST, and the offset is lost.
        /// </summary>
        private static string SafeDateTimeOffset(bool appendQuotes, DateTimeOffset dateTimeOffset)
        {
            if (!appendQuotes)
                return "'" + dateTimeOffset.ToString("o", CultureInfo.InvariantCulture) + "'";

            // CAST is being used instead of CONVERT since convert can not use it (it will throw error:
            // Operand type clash: datetime is incompatible with datetimeoffset)
            return "CAST('" + dateTimeOffset.UtcDateTime.ToString("o", CultureInfo.InvariantCulture) + "' as datetime2)"; 
        }

        /// <summary>
        /// Maps SQL datatype to .NET datatypes, which DataTable can accept
        /// </summary>
        [Obsolete("Use DataColumn.DataType instead")]
        public static Type MapType(string sqlType)
        {
            // Matching is exact and case-sensitive, so "NVARCHAR", "smallint", "real" or "numeric"
            // return null, and callers must handle that.
            switch (sqlType)
            {
                case "bit":
                    return typeof(bool);
                case "int":
                    return typeof(int);
                case "bigint":
                    return typeof(long);
                case "float":
                    return typeof(double);
                case "smallmoney":
                case "money":
                case "decimal":
                    return typeof(decimal);
                case "nchar":
                case "char":
                case "nvarchar":
                case "varchar":
                case "text":
                case "ntext":
                    return typeof(string);
                case "uniqueidentifier":
                    return typeof(Guid);
                case "time":
                    return typeof(TimeSpan);
                case "date":
                case "datetime":
                case "datetime2":
                    return typeof(DateTime);
                case "datetimeoffset":
                    return typeof(DateTimeOffset);
                default:
                    return null;
            }

        }

        /// <summary>
        /// Returns the SQL DataType of a column
        /// </summary>
        /// <param name="table"></param>
        /// <param name="column"></param>
        /// <param name="schema"></param>
        /// <returns></returns>
        public static string GetSqlType(string table, string column, string schema = null)
        {
            // A null connection string falls back to the DNN connection through
            // GetConnectionString.
            return GetSqlType(table, column, schema, null);
        }

        public static string GetSqlType(string table, string column, string schema, string connectionString)
        {
            // @0, @1 and @2 are PetaPoco positional placeholders, filled in order with table,
            // column and schema.
            string sql = @"SELECT DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE 
                           FROM INFORMATION_SCHEMA.COLUMNS
                           WHERE 
                                TABLE_NAME = @0 AND 
                                COLUMN_NAME = @1 AND
                                TABLE_SCHEMA = @2";

            try
            {
                // The default schema is the DNN owner with trailing dots trimmed, so "dbo."
                // becomes "dbo". A null table or column becomes "", which matches no row, so the
                // result is "".
                using (IDataReader reader = PetaPocoHelper.ExecuteReader(GetConnectionString(connectionString), CommandType.Text, sql,
                    table ?? "", column ?? "", schema ?? DnnConfig.DbOwner.TrimEnd('.')))
                {
                    //we are supposed to have just one record
                    string formatedType = "";
                    // When several rows come back the last one wins; when none do, "" is returned.
                    while (reader.Read())
                    {
                        string dataType = reader["DATA_TYPE"].ToString();
                        // -1 stands for NULL metadata. Character length is used before precision
                        // as the size. For example, nvarchar with length 50 gives "nvarchar(50)",
                        // and decimal with precision 18 and scale 2 gives "decimal(18,2)". SQL
                        // Server reports nvarchar(max) with length -1, so it comes back as plain
                        // "nvarchar".
                        int characterMaxLength = reader["CHARACTER_MAXIMUM_LENGTH"] is DBNull ? -1 : Convert.ToInt32(reader["CHARACTER_MAXIMUM_LENGTH"]);
                        int numericPrecision = reader["NUMERIC_PRECISION"] is DBNull ? -1 : Convert.ToInt32(reader["NUMERIC_PRECISION"]);
                        int numericScale = reader["NUMERIC_SCALE"] is DBNull ? -1 : Convert.ToInt32(reader["NUMERIC_SCALE"]);
                        formatedType = FormatSqlType(dataType, characterMaxLength != -1 ? characterMaxLength : numericPrecision, numericScale);
                    }
                    return formatedType;
                }
            }
            catch (Exception)
            {
                // Any failure, including a connection error, gives null, which callers can tell
                // apart from "" for a column that was not found.
                return null;
            }
        }

        /// <summary>
        /// These type names are returned without a size even when INFORMATION_SCHEMA reports a
        /// precision; for example, int reports precision 10, yet the result is just "int".
        /// </summary>
        private static string[] exceptedTypes =
            new string[]
                {
                    "text","ntext",  "image",
                    "tinyint", "int" , "smallint", "bigint", "money" , "smallmoney" , "float", "real"
                };
        /// <summary>
        /// The name is lower-cased before the excepted-type check and is returned with its original
        /// casing. For example, ("varchar", 20, -1) gives "varchar(20)", ("INT", 10, 0) gives
        /// "INT", and any size of -1 returns the bare name.
        /// </summary>
        public static string FormatSqlType(string dataType, int size, int decimals)
        {
            if (size == -1 || exceptedTypes.Contains(dataType.ToLower()))
                return dataType;

            if (decimals == -1)
                return dataType + "(" + size.ToString() + ")";

            return dataType + "(" + size.ToString() + "," + decimals.ToString() + ")";
        }

        /// <summary>
        /// Checks to see if the column can accept NULLs.
        /// </summary>
        /// <param name="table">The table name where the column exists</param>
        /// <param name="column">The column name to check.</param>
        /// <param name="schema">Schema name. If null Dnn Database Owner will be used instead.</param>
        /// <returns>True or false depending on the </returns>
        public static bool? SqlColumnIsNullabble(string table, string column, string schema = null)
        {
            string sql = @"SELECT IS_NULLABLE 
                           FROM INFORMATION_SCHEMA.COLUMNS
                           WHERE 
                                TABLE_NAME = @0 AND 
                                COLUMN_NAME = @1 AND
                                TABLE_SCHEMA = @2";

            try
            {
                // Always queries the DNN connection, unlike GetSqlType, which accepts a connection
                // string.
                var isNullabble = PetaPocoHelper.ExecuteScalar<string>(DnnConfig.ConnStr, CommandType.Text, sql,
                    table ?? "", column ?? "", schema ?? DnnConfig.DbOwner.TrimEnd('.'));

                // Only the exact text "YES" yields true, any other value yields false, and an
                // exception yields null.
                return isNullabble == "YES";
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Returns the column name of the PK.
        /// </summary>
        /// <param name="tableName">The table name for which we need the ID column</param>
        /// <returns></returns>
        [Browsable(false)]
        [Obsolete("This method uses only SQL Server. Use GetOdbcIdColumn instead.")]
        public static string GetIdColumn(string connectionString, string tableName)
        {
            // The arguments swap order when passed on, and throwNotFound is true here.
            return GetOdbcIdColumn(tableName, connectionString);
        }

        public static DataColumnCollection GetColumns(string connectionString, string tableName)
        {
            // TOP 0 returns no rows but the full column schema. The table name is pasted into the
            // SQL text, and TOP is SQL Server syntax.
            return SqlHelper.ExecuteDataset(connectionString, CommandType.Text, "select top 0 * from " + tableName).Tables[0].Columns;
        }


        /// <summary>
        /// <para>GetDbProviderFactory fetches the DbProviderFactory of the named connection string,
        /// falling back to the provider of the DNN connection string.</para>
        /// </summary>
        public static DbProviderFactory GetDbProviderFactory(string connDbString)
        {
            // An unknown name, or a provider lookup that throws (for example, an unregistered
            // provider name), falls back to the DNN provider.
            try
            {
                var connDbSetting = ConfigurationManager.ConnectionStrings[connDbString];
                if (connDbSetting == null)
                    return FallbackToDnnDefaultProvider();
                return DbProviderFactories.GetFactory(connDbSetting.ProviderName);
            }
            catch
            {
                return FallbackToDnnDefaultProvider();
            }
        }

        /// <summary>
        /// Scans every configured entry for one whose connection string contains the DNN connection
        /// string and returns the provider of the first match. It returns null when nothing
        /// matches, and GetDbConnection then uses a SqlConnection.
        /// </summary>
        private static DbProviderFactory FallbackToDnnDefaultProvider()
        {
            // try to find the db factory matching our connection string
            foreach (ConnectionStringSettings connStr in ConfigurationManager.ConnectionStrings)
            {
                if (connStr.ConnectionString.IndexOf(DnnConfig.ConnStr) > -1)
                {
                    return System.Data.Common.DbProviderFactories.GetFactory(connStr.ProviderName);
                }
            }
            return null;
        }

        /// <summary>
        /// Gets an empty strongly typed data-table, whose column names, data types and constraints match the
        /// specified database table.
        /// </summary>
        /// <param name="tableName">The name of the physical database table.</param>
        /// <returns>An empty strongly typed data-table.</returns>
        [Obsolete]
        public static DataTable GetOdbcTableInfo(string tableName, string connDbString = null)
        {
            // Opens its own connection; any error is logged through DNN exception logging and
            // turned into null.
            using (DbConnection dbConnection = GetDbConnection(connDbString)) 
            {
                try
                {
                    dbConnection.Open();
                    return GetOdbcTableInfo(dbConnection, tableName);
                }
                catch (Exception ex)
                {
                    DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
                }
            }
            return null;
        }

        public static DataTable GetOdbcTableInfo(DbConnection dbConnection, string tableName)
        {
            try
            {
                // The factory is taken from the connection instance, so the adapter matches
                // whatever provider created the connection.
                var dbProvider = DbProviderFactories.GetFactory(dbConnection);
                if (dbProvider == null)
                    return null;
                var adapter = dbProvider.CreateDataAdapter();
                var dbCommand = dbConnection.CreateCommand();
                adapter.SelectCommand = dbCommand;
                // AddWithKey together with FillSchema fills in PrimaryKey and AutoIncrement, which
                // GetOdbcIdColumns and GetOdbcIdentityColumn read. WHERE 1=0 fetches no rows
                // without relying on TOP.
                adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                var table = new DataTable();
                dbCommand.CommandText = "SELECT * FROM " + tableName + " WHERE 1=0";
                adapter.FillSchema(table, SchemaType.Source);
                return table;
            }
            catch (Exception ex)
            {
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the column name of the PK.
        /// </summary>
        /// <param name="tableName">The table name for which we need the ID column</param>
        /// <returns></returns>
        [Obsolete]
        public static string GetOdbcIdColumn(string tableName, string connDbString = null) {
            // Passes throwNotFound as true.
            return GetOdbcIdColumn(tableName, true, connDbString);
        }

        [Obsolete]
        public static string GetOdbcIdColumn(string tableName, bool throwNotFound, string connDbString = null)
        {
            // Returns only the first key column of a composite key. A null list from a connection
            // failure, or an empty list, gives "".
            return GetOdbcIdColumns(tableName, throwNotFound, connDbString)?.FirstOrDefault()?.Name ?? "";
        }

        public static string GetOdbcIdColumn(DbConnection connection, string tableName, bool throwNotFound)
        {
            // No null check is needed on the list, because the connection overload returns a list
            // in every path that does not throw.
            return GetOdbcIdColumns(connection, tableName, throwNotFound).FirstOrDefault()?.Name ?? "";
        }

        [Obsolete]
        public static List<TableColumn> GetOdbcIdColumns(string tableName, bool throwNotFound, string connDbString = null)
        {
            // The catch below also traps the exceptions that throwNotFound raises inside, so
            // through this overload a missing table or key is logged and returned as null.
            using (DbConnection dbConnection = GetDbConnection(connDbString))
            {
                try
                {
                    dbConnection.Open();
                    return GetOdbcIdColumns(dbConnection, tableName, throwNotFound);
                }
                catch (Exception ex)
                {
                    DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
                }
            }

            return null;
        }

        public static List<TableColumn> GetOdbcIdColumns(DbConnection dbConnection, string tableName, bool throwNotFound)
        {
            // A null table means the schema could not be read, whether the table is missing or an
            // error was logged.
            var table = GetOdbcTableInfo(dbConnection, tableName);
            if (table == null)
            {
                if (throwNotFound)
                    throw new Exception("The " + tableName + " could not be found.");

                return new List<TableColumn>();
            }

            // Key columns keep the order of the DataTable PrimaryKey array.
            var primaryKeys = table.PrimaryKey?.Select(k => new TableColumn(k.ColumnName)).ToList() ?? new List<TableColumn>();

            // A table without a primary key counts as not found when throwNotFound is set;
            // otherwise an empty list is returned.
            if (throwNotFound && !primaryKeys.Any())
                throw new Exception("The " + tableName + " table does not have a primary key.");

            return primaryKeys;
        }


        /// <summary>
        /// Returns the name of the auto-increment column, or an empty string if there is none
        /// </summary>
        /// <param name="tableName">The table name for which we need the identity column</param>
        /// <returns></returns>
        public static string GetOdbcIdentityColumn(string tableName, string connDbString = null)
        {
            // Returns the first AutoIncrement column, or "" when there is none or the table cannot
            // be read.
            string idColumnName = "";

            DataTable table = GetOdbcTableInfo(tableName, connDbString);
            if (table != null)
            {
                foreach (DataColumn column in table.Columns)
                {
                    if (column.AutoIncrement)
                    {
                        return column.ColumnName;
                    }
                }
            }

            return idColumnName;
        }

        public static DataColumnCollection GetOdbcColumnsNames(string connectionString, string tableName)
        {
            // Never returns null; an unreadable table gives an empty column collection.
            DataTable table = GetOdbcTableInfo(tableName, connectionString);
            if (table == null)
                return new DataTable().Columns;
            return table.Columns;
        }


        public static string ExecuteScalarQuery(string sql, string connDbString = null)
        {
            string retVal = "";
            using (DbConnection conn = GetDbConnection(connDbString))
            {
                try
                {
                    var cmd = conn.CreateCommand();
                    conn.Open();
                    cmd.CommandText = sql;
                    // ExecuteScalar returns null when there are no rows, so the result is null; a
                    // NULL value comes back as DBNull, whose ToString gives "".
                    retVal = cmd.ExecuteScalar()?.ToString();
                }
                finally
                {
                    conn.Close();
                }
            }

            return retVal;
        }


        /// <summary>
        /// Returns an empty datatable with the same schema as the database table
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        [Obsolete]
        public static DataTable GetDataTable(string connectionString, string tableName)
        {
            // Through the string overload of ValidateTableExists, a missing table or one without a
            // key returns false rather than throwing, so this message is what callers see.
            if (!ValidateTableExists(connectionString, tableName))
                throw new Exception("Table " + tableName + " does not exist or does not have a primary key.");
            var table = new DataTable(tableName);
            // The adapter fills column definitions only, since TOP 0 returns no rows, and
            // SqlDataAdapter limits this overload to SQL Server.
            using (var adapter = new SqlDataAdapter("SELECT TOP 0 * FROM " + tableName, connectionString))
            {
                adapter.Fill(table);
            }
            return table;

        }

        /// <summary>
        /// Returns an empty datatable with the same schema as the database table
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static DataTable GetDataTable(DbConnection connection, string tableName)
        {
            // Validation runs with throwNotFound off, so a missing table or missing key both
            // surface as this exception.
            if (!ValidateTableExists(connection, tableName))
                throw new Exception("Table " + tableName + " does not exist or does not have a primary key.");
            
            var table = new DataTable(tableName);
            // The adapter comes from the connection's own provider, and the DataTable is named
            // after tableName.
            using (var adapter = DbProviderFactories.GetFactory(connection).CreateDataAdapter())
            {
                adapter.SelectCommand = connection.CreateCommand();
                adapter.SelectCommand.CommandText = "SELECT TOP 0 * FROM " + tableName;
                adapter.Fill(table);
            }
            return table;
        }

        public static bool IsIdentity(string connectionString, string tableName, string columName)
        {
            // Table validation stays on, so a missing table or column throws instead of returning
            // false.
            return IsIdentity(connectionString, tableName, columName, false);
        }

        [Obsolete]
        public static bool IsIdentity(string connectionString, string tableName, string columName, bool ignoreTableValidation)
        {
            // The string is passed straight to SqlConnection without GetConnectionString, so it
            // must be a raw SQL Server connection string, not a configuration name.
            using (SqlConnection conn = new SqlConnection(connectionString)) {
                conn.Open();
                return IsIdentity(conn, tableName, columName, ignoreTableValidation);
            }
        }

        public static bool IsIdentity(DbConnection connection, string tableName, string columnName, bool ignoreTableValidation)
        {
            if (!ignoreTableValidation)
            {
                // GetDataTable inside the validation throws for a missing table or key; a table
                // that lacks the column returns false and throws here.
                if (!ValidateTableSchema(connection, tableName, new List<TableColumn> { new TableColumn(columnName) }))
                    throw new Exception("Table " + tableName + " does not exist or does not have a primary key.");
            }

            using (var cmd = connection.CreateCommand())
            {
                // COLUMNPROPERTY returns 1 for an identity column, 0 otherwise and NULL when the
                // table or column is not found. Both names go in as N'...' literals through
                // EncodeSql, and ToBool is given false as the fallback argument.
                cmd.CommandText = "select columnproperty(object_id(" + EncodeSql(tableName) + ")," + EncodeSql(columnName) + ",'IsIdentity')";
                return ConvertUtils.ToBool(cmd.ExecuteScalar(), false);
            }
        }

        [Obsolete]
        public static bool ValidateTableExists(string connectionString, string tableName)
        {
            // A table counts as existing only when it has a primary key; the inner overload logs
            // and returns null on failure, which becomes "" and then false.
            if (ConvertUtils.IsNullOrWhitespace((GetOdbcIdColumn(tableName, true, connectionString))))
                return false;
            return true;
        }

        public static bool ValidateTableExists(DbConnection connection, string tableName)
        {
            if (ConvertUtils.IsNullOrWhitespace((GetOdbcIdColumn(connection, tableName, false))))
                return false;
            return true;
        }

        /// <summary>
        /// With withPrimaryKey false the check only requires that the schema can be read.
        /// </summary>
        public static bool ValidateTableExists(string connectionString, string tableName, bool withPrimaryKey) {
            if (withPrimaryKey)
                return ValidateTableExists(connectionString, tableName);
            if (GetOdbcTableInfo(tableName, connectionString) == null)
                return false;
            return true;
        }

        [Obsolete]
        static bool ValidateTableSchema(string connectionString, string tableName, IEnumerable<TableColumn> columnNames)
        {
            // Every listed column must be present; an empty list returns true, but GetDataTable
            // still throws first for a missing table.
            var tableSchema = GetDataTable(connectionString, tableName);
            foreach (var c in columnNames)
            {
                if (!tableSchema.Columns.Contains(c.Name))
                    return false;
            }
            return true;
        }


        static bool ValidateTableSchema(DbConnection connection, string tableName, IEnumerable<TableColumn> columnNames)
        {
            // Same check as the string overload, but it reads the schema through the caller's open
            // connection.
            var tableSchema = GetDataTable(connection, tableName);
            foreach (var c in columnNames)
            {
                if (!tableSchema.Columns.Contains(c.Name))
                    return false;
            }
            return true;
        }


        [Obsolete]
        public static DataTable CreateEmptyTempTable(DbConnection conn, string connectionString, string tableName, bool isGlobal)
        {
            // The connection string is ignored; only the open connection is used.
            return CreateEmptyTempTable(conn, tableName, isGlobal);
        }

        public static DataTable CreateEmptyTempTable(DbConnection conn, string tableName, bool isGlobal)
        {
            // The source table must have a primary key, or GetOdbcIdColumns throws. The Select is
            // lazy and is enumerated when the ALTER text is joined.
            var primaryKeys = GetOdbcIdColumns(conn, tableName, true).Select(tk => tk.SafeName);

            // The "N" format gives 32 hex digits, so each call gets a unique name. With isGlobal
            // the name gains a second #, making a global ## table that other sessions can see. A
            // local # table lives only in this connection's session, so conn must stay open while
            // the table is used.
            string tempName = "#TempMergeAction" + Guid.NewGuid().ToString("N");
            if (isGlobal)
                tempName = "#" + tempName;

            // SELECT TOP 0 INTO copies column definitions but not the primary key, so the key is
            // added in a second step.
            string command = "Select top 0 * into " + tempName + " from " + tableName;


            var sqlCommand = conn.CreateCommand();
            sqlCommand.CommandText = command;
            sqlCommand.ExecuteNonQuery();


            // The key must exist before GetDataTable runs, because its validation rejects a table
            // without a primary key.
            command = "ALTER TABLE " + tempName + " ADD PRIMARY KEY(" + string.Join(",", primaryKeys) + ")";

            var primaryKeyCommand = conn.CreateCommand();
            primaryKeyCommand.CommandText = command;
            primaryKeyCommand.ExecuteNonQuery();

            // The returned DataTable is named after the temp table, so it can be passed to
            // BulkInsert, which uses TableName as its destination.
            return GetDataTable(conn, tempName);
        }

        /// <summary>
        /// Converts a DataReader into a convenient dictionary
        /// Dinamic columns are case sensitive
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static Dictionary<string, object> GetDictionary(IDataRecord reader)
        {
            // Keys use the default case-sensitive comparer and NULL values stay as DBNull. Two
            // columns with the same name, as in a join returning two Id columns, make Add throw
            // ArgumentException.
            var columns = new Dictionary<string, object>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columns.Add(reader.GetName(i), reader.GetValue(i));
            }
            return columns;
        }

        /// <summary>
        /// Checks to see if a column exists on a datarecord
        /// The column name comparison is case insensitive
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static bool HasColumn(this IDataRecord dr, string columnName)
        {
            // A linear scan over the field names that stops at the first match.
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (dr.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        #region Bulk Insert

        /// <summary>
        /// Maps SQL Server error numbers to friendly text; only one number is mapped.
        /// </summary>
        private static Dictionary<int, string> messages = new Dictionary<int, string>
            {
                {8152, "Input text exceeds the allowed limit"},
            };

        /// <summary>
        /// Returns "" for a null exception or an unmapped number; the lookup uses ex.Number.
        /// </summary>
        public static string BeautifySqlErrorMessage(SqlException ex)
        {
            if (ex == null)
                return "";

            if (!messages.ContainsKey(ex.Number))
                return "";

            return messages[ex.Number];
        }

        public static string GetSqlText(SqlCommand cmd)
        {
            string retVal = cmd.CommandText;
            foreach (SqlParameter p in cmd.Parameters)
            {
                retVal = retVal.Replace(p.ParameterName, p.Value.ToString());
            }
            return retVal;
        }


        [Obsolete("Use IFileInfo.CreatedByUser directly")]
        public static int? GetFileAuthorID(int fileId)
        {
            // The DNN tokens are replaced before string.Format runs, since {databaseOwner} would
            // otherwise be read as a format item and throw FormatException; only {0} is left for
            // fileId.
            var sqlQry = string.Format(ReplaceDbOwnerAndPrefix("SELECT CreatedByUserID FROM {databaseOwner}[{objectQualifier}Files] WHERE FileId={0}"), fileId);

            // The (int?) cast accepts a boxed int or null.
            return (int?)SqlHelper.ExecuteScalar(DnnConfig.ConnStr, CommandType.Text, sqlQry);
        }
        #endregion

        /// <summary>
        /// Performs a fast bulk table insert
        /// </summary>
        /// <param name="connectionString">Database connection string</param>
        /// <param name="table">Table to insert into (schema must match datatable columns)</param>
        /// <param name="bulkCopyTimeout">Bulk copy time-out period</param>
        /// <param name="keepIdentity">Whether to keep identity columns on insert (default = false)</param>
        public static void BulkInsert(string connectionString, DataTable table, int bulkCopyTimeout, bool keepIdentity)
        {
            // KeepIdentity writes the DataTable's identity values as given; Default lets the
            // server assign new ones.
            SqlBulkCopyOptions copyOptions = keepIdentity ? SqlBulkCopyOptions.KeepIdentity : SqlBulkCopyOptions.Default;
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connectionString, copyOptions))
            {
                bulkCopy.BulkCopyTimeout = bulkCopyTimeout;
                // The destination is the DataTable's TableName, so it must be set. With no column
                // mappings, SqlBulkCopy maps columns by ordinal position.
                bulkCopy.DestinationTableName = table.TableName;
                bulkCopy.WriteToServer(table);
            }
        }

        /// <summary>
        /// Merges a source table to a destination table
        /// </summary>
        /// <param name="destinationConnectionString">Destination database connection string</param>
        /// <param name="targetTableName">Table name to merge into (columns must match source table)</param>
        /// <param name="sourceTableName">Table name to merge from (columns must match target table)</param>
        /// <param name="columnNames">Column names to use for merge (ID column should be excluded)</param>
        /// <param name="insertNewValues">Insert new values</param>
        /// <param name="updateExistingValues">Update existing values</param>
        /// <param name="deleteValuesNotMentioned">Delete values which are not present in new set</param>
        /// <param name="deleteSourceTable">Whether to delete source (normally temporary) table after merge</param>
        [Obsolete]
        public static void Merge(string connectionString, string targetTableName, string sourceTableName, IEnumerable<string> columnNames,
            bool insertNewValues, bool updateExistingValues, bool deleteValuesNotMentioned, bool deleteSourceTable)
        {
            // The connection string may be a configuration name or a raw string, and the
            // connection stays open for the validation, the MERGE and the optional drop.
            using (var dbConnection = GetDbConnection(connectionString))
            {
                dbConnection.Open();
                Merge(dbConnection, targetTableName, sourceTableName, columnNames, insertNewValues, updateExistingValues, deleteValuesNotMentioned, deleteSourceTable);
            }
        }

        /// <summary>
        /// Merges a source table to a destination table
        /// </summary>
        /// <param name="destinationConnectionString">Destination database connection string</param>
        /// <param name="targetTableName">Table name to merge into (columns must match source table)</param>
        /// <param name="sourceTableName">Table name to merge from (columns must match target table)</param>
        /// <param name="columnNames">Column names to use for merge (ID column should be excluded)</param>
        /// <param name="insertNewValues">Insert new values</param>
        /// <param name="updateExistingValues">Update existing values</param>
        /// <param name="deleteValuesNotMentioned">Delete values which are not present in new set</param>
        /// <param name="deleteSourceTable">Whether to delete source (normally temporary) table after merge</param>
        [Obsolete]
        public static void Merge(string connectionString, string targetTableName, string sourceTableName, IEnumerable<TableColumn> columnNames,
        bool insertNewValues, bool updateExistingValues, bool deleteValuesNotMentioned, bool deleteSourceTable)
        {
            using (var dbConnection = GetDbConnection(connectionString))
            {
                dbConnection.Open();
                Merge(dbConnection, targetTableName, sourceTableName, columnNames, insertNewValues, updateExistingValues, 
                    deleteValuesNotMentioned, deleteSourceTable);
            }
        }

        public static void Merge(DbConnection connection, string targetTableName, string sourceTableName, IEnumerable<string> columnNames,
        bool insertNewValues, bool updateExistingValues, bool deleteValuesNotMentioned, bool deleteSourceTable)
        {
            // Wraps each name in a TableColumn lazily and passes them on unchanged.
            var cols = columnNames.Select(c => new TableColumn(c));
            Merge(connection, targetTableName, sourceTableName, cols, insertNewValues, updateExistingValues, 
                deleteValuesNotMentioned, deleteSourceTable);
        }

        /// <summary>
        /// Merges a source table to a destination table
        /// </summary>
        /// <param name="destinationConnectionString">Destination database connection string</param>
        /// <param name="targetTableName">Table name to merge into (columns must match source table)</param>
        /// <param name="sourceTableName">Table name to merge from (columns must match target table)</param>
        /// <param name="columnNames">Column names to use for merge (ID column should be excluded)</param>
        /// <param name="insertNewValues">Insert new values</param>
        /// <param name="updateExistingValues">Update existing values</param>
        /// <param name="deleteValuesNotMentioned">Delete values which are not present in new set</param>
        /// <param name="deleteSourceTable">Whether to delete source (normally temporary) table after merge</param>
        public static void Merge(DbConnection connection, string targetTableName, string sourceTableName, IEnumerable<TableColumn> columnNames,
            bool insertNewValues, bool updateExistingValues, bool deleteValuesNotMentioned, bool deleteSourceTable)
        {
            // Both tables must exist and have a primary key, and the source must contain every
            // listed column; the third failure reuses the same message.
            if (!ValidateTableExists(connection, targetTableName))
                throw new Exception("Table " + targetTableName + " does not exist or does not have a primary key.");
            if (!ValidateTableExists(connection, sourceTableName))
                throw new Exception("Table " + sourceTableName + " does not exist or does not have a primary key.");
            if (!ValidateTableSchema(connection, sourceTableName, columnNames))
                throw new Exception("Table " + sourceTableName + " does not exist or does not have a primary key.");

            DbCommand sqlCommand = connection.CreateCommand();
            // The MERGE text is built by GenerateMergeSql on this same connection and then run as
            // one command.
            sqlCommand.CommandText = GenerateMergeSql(connection, targetTableName, sourceTableName, columnNames, insertNewValues, 
                updateExistingValues, deleteValuesNotMentioned);
            sqlCommand.ExecuteNonQuery();

            // The source is dropped only after the MERGE succeeds; if the MERGE throws, the source
            // table remains.
            if (deleteSourceTable)
            {
                string command = "Drop table " + sourceTableName;
                sqlCommand.CommandText = command;
                sqlCommand.ExecuteNonQuery();
            }
        }

        [Obsolete]
        public static string GenerateMergeSql(string connectionString, string targetTableName, string sourceTableName, IEnumerable<TableColumn> columnNames,
            bool insertNewValues, bool updateExistingValues, bool deleteValuesNotMentioned)
        {
            // An empty condition list makes GenerateMergeSqlInternal match on the target's primary
            // key; a null columnNames stays null.
            return GenerateMergeSql(new SqlMergeOptions(connectionString, targetTableName, sourceTableName, columnNames?.ToList(),
                new List<TableColumn>(), insertNewValues, updateExistingValues, deleteValuesNotMentioned));
        }

        public static string GenerateMergeSql(DbConnection connection, string targetTableName, string sourceTableName, IEnumerable<TableColumn> columnNames,
            bool insertNewValues, bool updateExistingValues, bool deleteValuesNotMentioned)
        {
            return GenerateMergeSql(new SqlMergeOptions(connection, targetTableName, sourceTableName, columnNames?.ToList(),
                new List<TableColumn>(), insertNewValues, updateExistingValues, deleteValuesNotMentioned));
        }

        public static string GenerateMergeSql(SqlMergeOptions options)
        {
            // A connection already set in options is used as given and must be open; the caller
            // keeps ownership of it.
            if (options.Connection != null) return GenerateMergeSqlInternal(options);
            using (var connection = GetDbConnection(options.ConnectionString))
            {
                connection.Open();
                options.Connection = connection;
                try
                {
                    return GenerateMergeSqlInternal(options);
                }
                finally
                {
                    // The connection is closed after this call, so the options must not keep it.
                    options.Connection = null;
                }
            }
        }
        private static string GenerateMergeSqlInternal(SqlMergeOptions options)
        {
            if (options.Connection == null)
            {
                throw new ArgumentException("Connection must be set.", nameof(options.Connection));
            }
            StringBuilder sb = new StringBuilder();
            var primaryKeys = GetOdbcIdColumns(options.Connection, options.TargetTableName, true);

            // IDENTITY_INSERT is needed only when a key column is an identity and is also among
            // the merged columns. IsIdentity runs with validation off because the key lookup above
            // has already checked the table.
            bool includeIdentityInsert = primaryKeys.Any(pk => IsIdentity(options.Connection, options.TargetTableName, pk.Name, true) && options.ColumnNames.Contains(pk));

            IEnumerable<TableColumn> allowUpdateColumns;
            // Where is lazy, so the filter runs when the UPDATE text is joined.
            if (!includeIdentityInsert)
                allowUpdateColumns = options.ColumnNames;
            else
            {
                // With identity insert, only non-primary keys are allowed for an update
                allowUpdateColumns = options.ColumnNames.Where(destCol => !primaryKeys.Any(pk => destCol.Equals(pk)));
            }

            if (includeIdentityInsert)
            {
                // IDENTITY_INSERT ON lets the INSERT branch write explicit identity values. The
                // matching OFF is appended after the MERGE in the same batch.
                sb.Append("SET IDENTITY_INSERT " + options.TargetTableName + " ON;");
            }

            // When no condition columns are given, the primary key is used, and this value is
            // written back into options.
            if (options.ConditionColumnNames == null || !options.ConditionColumnNames.Any()) {
                options.ConditionColumnNames = primaryKeys;
            }

            // SQL = never matches two NULLs, so each column also matches when both sides are NULL.
            // Columns are joined with AND; a column whose SafeName is X yields (T.X = S.X OR (T.X
            // IS NULL AND S.X IS NULL)).
            string tableMatchCondition = string.Join(" AND ", options.ConditionColumnNames.Select(x => $"(T.{x.SafeName} = S.{x.SafeName} OR (T.{x.SafeName} IS NULL AND S.{x.SafeName} IS NULL))"));

            // HOLDLOCK keeps range locks on the target for the whole statement. The source name is
            // wrapped in square brackets, so it must be a bare name; "dbo.X" would become [dbo.X].
            // The target name is used as given.
            sb.Append(@"MERGE " + options.TargetTableName + @" with (HOLDLOCK) AS T
                            USING [" + options.SourceTableName + @"] AS S
                            ON (" + tableMatchCondition + @") ");

            if (options.UpdateExistingValues)
            {
                // The SET list uses the filtered columns, so identity keys are not updated when
                // identity insert is on.
                var updateAssignments = string.Join(",", allowUpdateColumns.Select(c => "T." + c.SafeName + " = S." + c.SafeName));
                sb.Append(@"
                    WHEN MATCHED
                                THEN UPDATE SET " + updateAssignments + @" ");
            }

            if (options.InsertNewValues)
            {
                // The INSERT lists every merged column, including an identity key when identity
                // insert is on.
                var target = string.Join(",", options.ColumnNames.Select(c => c.SafeName));
                var values = string.Join(",", options.ColumnNames.Select(c => "S." + c.SafeName));
                sb.Append(" WHEN NOT MATCHED BY TARGET" + @"
                                        THEN INSERT(" + target + ") VALUES(" + values + @") ");
            }

            if (options.DeleteValuesNotMentioned)
            {
                // Deletes target rows that have no matching source row, across the whole target
                // table.
                sb.Append(@"WHEN NOT MATCHED BY SOURCE" + @"
                                        THEN DELETE");
            }

            // SQL Server requires a MERGE statement to end with a semicolon, and the OFF statement
            // follows it.
            sb.Append(";");

            if (includeIdentityInsert)
            {
                sb.Append("SET IDENTITY_INSERT " + options.TargetTableName + " OFF;");
            }

            // Returns the text only; Merge is what runs it.
            return sb.ToString();
        }
    }
}
