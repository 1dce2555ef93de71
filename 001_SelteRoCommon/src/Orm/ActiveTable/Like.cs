/*
 * Builds a substring-match restriction on one column: a LIKE test against the value wrapped in %
 * wildcards, or an IS NULL test when the value is null. ToSql writes the encoded value into the
 * text for the DataQuery, T-SQL or ODBC context. ToParametrizedSql adds the pattern to a
 * caller-shared parameter list and refers to it by index, falling back to ToSql for null values
 * and for DataQuery. Wildcard characters in the value are bracketed so they match literally,
 * except in the ODBC form.
 */
using SelteRo.Common.Sql;
using System;
using System.Collections.Generic;

namespace SelteRo.Common.Orm.ActiveTable
{
    public class Like : IRestriction, IParametrizedSqlRestriction
    {
        /// <summary>
        /// Each of these characters is wrapped in brackets by EscapeSpecialCharacters, so "50%"
        /// becomes "50[%]".
        /// </summary>
        private static readonly char[] specialCharacters = new[] { '%', '*', '_' };

        public string Name { get; private set; }

        public string Val { get; private set; }

        public Like(string name, string val)
        {
            Name = name;
            Val = val;
        }

        public string ToSql(eSqlContext context)
        {
            // Brackets quote the column name in every context except ODBC SQL.
            if (Val == null)
            {
                if (context == eSqlContext.DataQuery)
                {
                    return string.Format("[{0}] IS NULL", Name);
                }
                if (context == eSqlContext.Tsql)
                {
                    return string.Format("[{0}] IS NULL", Name);
                }
                if (context == eSqlContext.OdbcSql)
                {
                    return string.Format("{0} IS NULL", Name);
                }
            }

            if (context == eSqlContext.DataQuery)
            {
                // Converting the column to a string lets the filter match non-text columns; the
                // value is encoded with T-SQL rules.
                return LikeExpr("CONVERT ([" + Name + "], System.String)",
                        "'%" + EscapeSpecialCharacters(Table.EncodeSql(Val, false, eSqlContext.Tsql)) + "%'");
            }
            if (context == eSqlContext.OdbcSql)
            {
                return LikeExpr(Name, "'%" + Table.EncodeSql(Val, false, context) + "%'");
            }

            // Any other context takes the T-SQL form, with the N prefix marking a Unicode literal.
            return LikeExpr("[" + Name + "]", "N'%" + EscapeSpecialCharacters(Table.EncodeSql(Val, false, eSqlContext.Tsql)) + "%'");
        }

        public string ToParametrizedSql(eSqlContext context, List<object> sqlParameters)
        {
            // DataQuery expressions take no parameters, so the value is written inline.
            if ((Val == null) || (context == eSqlContext.DataQuery))
            {
                return ToSql(context);
            }

            if (context == eSqlContext.OdbcSql)
            {
                // ODBC SQL still writes the value inline rather than adding a parameter.
                return LikeExpr(Name, "'%" + Table.EncodeSql(Val, false, context) + "%'");
            }
                
            // The parameter name is the value's index in the shared list, so it must be read after
            // the Add, e.g. a third value becomes @2.
            // A text value goes in as it is: a parameter needs no quote escaping.
            sqlParameters.Add("%" + EscapeSpecialCharacters(Val) + "%");
            return LikeExpr("[" + Name + "]", string.Format("@{0}", sqlParameters.Count - 1));
        }

        private string LikeExpr(string left, string right)
        {
            return left + " LIKE " + right;
        }

        /// <summary>
        /// None of the replacements inserts a listed character, so their order does not matter:
        /// "a_b" becomes "a[_]b".
        /// </summary>
        private string EscapeSpecialCharacters(string input)
        {
            foreach (var specialCharacter in specialCharacters)
            {
                input = input.Replace(specialCharacter.ToString(), string.Format("[{0}]", specialCharacter));
            }

            return input;
        }
    }
}
