/*
 * Builds a column-not-equal restriction, either as SQL for a given context or as a filter
 * expression checked against a DataColumnCollection. A null value turns into an IS NOT NULL test
 * in both forms; otherwise the column is compared with the value using "<>".
 */
using SelteRo.Common.Sql;
using System;

namespace SelteRo.Common.Orm.ActiveTable
{
    public class NotEq : IRestriction, IDataExpressionRestriction
    {
        public string Name { get; private set; }

        public object Val { get; private set; }

        public NotEq(string name, object val)
        {
            Name = name;
            Val = val;
        }

        public string ToSql(eSqlContext context)
        {
            // ODBC SQL leaves the column name unbracketed.
            var column = context == eSqlContext.OdbcSql ? Name : "[" + Name + "]";
            if (Val == null)
            {
                return IsNotNullExpr(column);
            }

            return CompareExpr(column, Table.EncodeSql(Val, true, context));
        }

        public string ToDataExpression(System.Data.DataColumnCollection columns)
        {
            // Lookup and output use the name from TableColumn, while the error message quotes the
            // raw name.
            var col = new TableColumn(Name);
            if (!columns.Contains(col.Name))
            {
                throw new Exception("The provided columns collection does not contain the '" + Name + "' column.");
            }

            if (Val == null)
            {
                return IsNotNullExpr(col.Name);
            }

            // The column is converted to the value's type before comparing, and the value is
            // encoded with DataQuery rules.
            var columnString = Table.ConvertColumnToValueType(columns[col.Name], Val);
            var valueString = Table.EncodeSql(Val, true, eSqlContext.DataQuery);
            return CompareExpr(columnString, valueString);
        }

        private string CompareExpr(string left, string right)
        {
            return left + " <> " + right;
        }
        
        private string IsNotNullExpr(string left)
        {
            return left + " IS NOT NULL";
        }
    }
}
