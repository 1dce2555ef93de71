/*
 * Builds a column-not-in-list restriction for SQL or for a DataColumn filter expression. Each
 * element is encoded and the results are joined with commas into a NOT IN list. When the joined
 * text is empty or whitespace, no clause is produced.
 */
using SelteRo.Common.Sql;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SelteRo.Common.Orm.ActiveTable
{
    public class NotIn : IRestriction, IDataExpressionRestriction
    {
        public string Name { get; private set; }

        public IEnumerable List { get; private set; }

        public NotIn(string name, IEnumerable list)
        {
            Name = name;
            List = list;
        }

        public string ToSql(eSqlContext context)
        {
            var left = context == eSqlContext.OdbcSql ? Name : "[" + Name + "]";
            // The enumerable is read once for each call, so a deferred sequence is evaluated again
            // every time.
            var right = List.Cast<object>().Select(o => Table.EncodeSql(o, true, context));
            return NotInExpr(left, right);
        }

        public string ToDataExpression(DataColumnCollection columns)
        {
            if (!columns.Contains(Name))
            {
                throw new Exception("The provided columns collection does not contain the '" + Name + "' column.");
            }

            // The first element picks the type conversion for the column, so the list must be
            // non-empty here; First throws on an empty sequence.
            var left = Table.ConvertColumnToValueType(columns[Name], List.Cast<object>().First());
            var right = List.Cast<object>().Select(o => Table.EncodeSql(o, true, eSqlContext.DataQuery));
            return NotInExpr(left, right);
        }

        public string NotInExpr(string left, IEnumerable<string> values)
        {
            var vals = String.Join(",", values);
            // An empty result lets callers leave the restriction out, for example when the list
            // has no elements in ToSql.
            if (ConvertUtils.IsNullOrWhitespace(vals))
            {
                return "";
            }

            return left + " NOT IN (" + vals + ")";
        }
    }
}
