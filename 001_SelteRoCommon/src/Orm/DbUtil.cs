/*
 * Reads the column names a query returns, either from a reader already open or by running the
 * query on a connection. It also pulls the table name that follows FROM out of SQL text.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using SelteRo.Common.Dnn;

namespace SelteRo.Common.Orm
{
    public static class DbUtil
    {
        public static List<string> GetTableFields(IDataReader dr)
        {
            var ret = new List<string>();
            for (int i = 0; i < dr.FieldCount; i++)
                ret.Add(dr.GetName(i));
            return ret;
        }

        public static List<string> GetTableFields(IDataReader dr, SqlCommand comm)
        {
            var ret = new List<string>();
            for (int i = 0; i < dr.FieldCount; i++)
                ret.Add(dr.GetName(i));
            // The command is cancelled once the names are read, because only the reader's column
            // schema is used, not its rows.
            comm.Cancel();
            return ret;
        }

        public static List<string> GetTableFields(string connectionString, string query)
        {
            // A null or empty connection string means the DNN site's own connection.
            if (string.IsNullOrEmpty(connectionString)) connectionString = DnnConfig.ConnStr;

            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand comm = conn.CreateCommand())
                {
                    comm.CommandType = CommandType.Text;
                    comm.CommandText = query;
                    conn.Open();
                    using (var dr = comm.ExecuteReader())
                    {
                        return GetTableFields(dr, comm);
                    }
                }
            }
        }

        public static string GetTableName(string query)
        {
            // Each balanced parenthesised span is removed, so subqueries and function calls don't
            // supply a FROM clause.
            query = Regex.Replace(query, @"\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\)", "", RegexOptions.Singleline);
            // For "SELECT a FROM dbo.Users u WHERE x IN (SELECT y FROM t)" the subquery is
            // stripped first, so the match gives "dbo.Users". The name ends only at a space, so a
            // newline or comma after it stays in the result. With no FROM the failed match gives
            // an empty string.
            var res = Regex.Match(query, @"FROM\s+([^ ]+)", RegexOptions.IgnoreCase);
            return res.Groups[1].Value;
        }
    }
}
