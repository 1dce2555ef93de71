/*
 * Restrictions that render as SQL WHERE fragments or as DataTable filter expressions: equality, a
 * disjunction of other restrictions, and membership in a list. The parametrized forms add each
 * value to a shared list and refer to it as "@" plus its index, so the command must be built from
 * that same list, in the same order. Literal values go through Table.EncodeSql.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SelteRo.Common.Orm.ActiveTable
{
    public class Eq : IRestriction, IDataExpressionRestriction, IParametrizedSqlRestriction
    {
        public string Name { get; private set; }

        public object Val { get; private set; }

        public Eq(string name, object val)
        {
            Name = name;
            Val = val;
        }

        /// <summary>
        /// An ODBC context gets the bare name, and every other context brackets it, so Name "Age"
        /// gives [Age].
        /// </summary>
        private string Column(eSqlContext context) => context == eSqlContext.OdbcSql ? Name : "[" + Name + "]";

        public string ToSql(eSqlContext context)
        {
            // In SQL, "= NULL" never matches, so a null value becomes an IS NULL test.
            if (Val == null)
                return Column(context) + " IS NULL";
            return Column(context) + " = " + Table.EncodeSql(Val, true, context);
        }

        public string ToParametrizedSql(eSqlContext context, List<object> sqlParameters)
        {
            if (Val == null)
                return Column(context) + " IS NULL";
            // The index is taken after the value is added, so with two parameters already present
            // the value becomes @2.
            sqlParameters.Add(Val);
            return Column(context) + " = @" + (sqlParameters.Count - 1);
        }

        public string ToDataExpression(DataColumnCollection columns)
        {
            if (!columns.Contains(Name))
                throw new Exception("The provided columns collection does not contain the '" + Name + "' column.");
            if (Val == null)
                return "[" + Name + "] IS NULL";
            // When the column's type differs from the value's type, the column side is converted
            // to the value's type, so both sides compare as one type.
            return Table.ConvertColumnToValueType(columns[Name], Val) + " = " + Table.EncodeSql(Val, true, eSqlContext.DataQuery);
        }
    }

    public class Or : IRestriction, IParametrizedSqlRestriction
    {
        public List<IRestriction> Restrictions { get; set; }

        public Or(params IRestriction[] restrictions)
        {
            Restrictions = new List<IRestriction>();
            if (restrictions != null)
                Restrictions.AddRange(restrictions);
        }

        public string ToSql(eSqlContext context)
        {
            return OrExpr((Restrictions ?? Enumerable.Empty<IRestriction>()).Select(r => r.ToSql(context)));
        }

        public string ToParametrizedSql(eSqlContext context, List<object> sqlParameters)
        {
            // Children that cannot parametrize fall back to literal SQL, so mixed lists still
            // work. The parameter list grows in the order of the children.
            return OrExpr((Restrictions ?? Enumerable.Empty<IRestriction>()).Select(r => r is IParametrizedSqlRestriction p
                ? p.ToParametrizedSql(context, sqlParameters) : r.ToSql(context)));
        }

        private static string OrExpr(IEnumerable<string> exprs)
        {
            // Blank children are dropped, so an empty Or nested inside adds no stray OR. If every
            // child is blank the result is "", which callers treat as no condition.
            var ret = string.Join(" OR ", exprs.Where(expr => !string.IsNullOrWhiteSpace(expr)));
            return string.IsNullOrWhiteSpace(ret) ? "" : "(" + ret + ")";
        }
    }

    public class In : IRestriction, IDataExpressionRestriction
    {
        public string Name { get; private set; }

        public IEnumerable List { get; private set; }

        public In(string name, IEnumerable list)
        {
            Name = name;
            List = list;
        }

        public string ToSql(eSqlContext context)
        {
            var left = context == eSqlContext.OdbcSql ? Name : "[" + Name + "]";
            // Each element is written as an encoded literal; no parameters are used here.
            return InExpr(left, List.Cast<object>().Select(o => Table.EncodeSql(o, true, context)));
        }

        public string ToDataExpression(DataColumnCollection columns)
        {
            if (!columns.Contains(Name))
                throw new Exception("The provided columns collection does not contain the '" + Name + "' column.");
            if (!List.Cast<object>().Any())
                return "1 = 0";
            // The column is converted only to the first element's type, so elements of other types
            // are compared against that type.
            var left = Table.ConvertColumnToValueType(columns[Name], List.Cast<object>().First());
            return InExpr(left, List.Cast<object>().Select(o => Table.EncodeSql(o, true, eSqlContext.DataQuery)));
        }

        /// <summary>
        /// An empty list matches nothing.
        /// </summary>
        private static string InExpr(string left, IEnumerable<string> values)
        {
            var vals = string.Join(",", values);
            // An empty "IN ()" is invalid, so an always-false test takes its place.
            return string.IsNullOrWhiteSpace(vals) ? "1 = 0" : left + " IN (" + vals + ")";
        }
    }
}
