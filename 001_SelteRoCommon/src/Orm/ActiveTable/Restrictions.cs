/*
 * Restriction classes that each render a WHERE-clause fragment for an eSqlContext. And combines
 * child restrictions. It checks which interfaces each child implements and asks it for table-aware
 * SQL, a DataColumn filter expression or parametrized SQL, falling back to plain ToSql. The other
 * classes build single predicates: equality or IN against a subquery, null checks, null-or-empty,
 * and a URL match over several spellings of the same address. Column names are wrapped in brackets
 * in every context except OdbcSql.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ApplicationBlocks.Data;
using SelteRo.Common.Dnn;

namespace SelteRo.Common.Orm.ActiveTable
{
    public class And : IRestriction, IRestrictionWithTable, IDataExpressionRestriction, IParametrizedSqlRestriction
    {
        /// <summary>
        /// Publicly settable; every render method treats a null list as empty.
        /// </summary>
        public List<IRestriction> Restrictions { get; set; }

        public And(params IRestriction[] restrictions)
        {
            Restrictions = new List<IRestriction>();
            if (restrictions != null)
                Restrictions.AddRange(restrictions);
        }

        #region IRestriction Members

        public string ToSql(eSqlContext context)
        {
            var restrictions = Restrictions ?? Enumerable.Empty<IRestriction>();

            return AndExpr(restrictions.Select(r => r.ToSql(context)));
        }

        #endregion

        #region IDataExpressionRestriction Members

        public string ToDataExpression(System.Data.DataColumnCollection columns)
        {
            var restrictions = Restrictions ?? Enumerable.Empty<IRestriction>();

            // A child without IDataExpressionRestriction is rendered with ToSql in the DataQuery
            // context, whatever the caller wanted.
            return AndExpr(restrictions
                .Select(r => r as IDataExpressionRestriction == null ? r.ToSql(eSqlContext.DataQuery) : (r as IDataExpressionRestriction).ToDataExpression(columns)));
        }
        #endregion

        #region IParametrizedSqlRestriction Members

        public string ToParametrizedSql(eSqlContext context, List<object> sqlParameters)
        {
            var restrictions = Restrictions ?? Enumerable.Empty<IRestriction>();
            // The same sqlParameters list goes to every child in order, so parameters are appended
            // in child order.
            return AndExpr(restrictions.Select(r => r as IParametrizedSqlRestriction == null
                    ? r.ToSql(context) : (r as IParametrizedSqlRestriction).ToParametrizedSql(context, sqlParameters)));
        }

        #endregion

        private string AndExpr(IEnumerable<string> exprs)
        {
            // Blank child outputs are dropped, so children "x=1", "" and "y=2" give "(x=1 AND
            // y=2)". When all are blank, the result is "" rather than "()", so an empty And adds
            // nothing.
            var ret = string.Join(" AND ", exprs.Where(expr => !string.IsNullOrWhiteSpace(expr)));
            if (Common.ConvertUtils.IsNullOrWhitespace(ret))
                return "";
            return "(" + ret + ")";
        }

        #region IRestrictionWithTable Members

        public string ToSql(Table table, eSqlContext context)
        {
            var restrictions = Restrictions ?? Enumerable.Empty<IRestriction>();

            return AndExpr(restrictions.Select(r => r as IRestrictionWithTable == null 
                    ? r.ToSql(context) : (r as IRestrictionWithTable).ToSql(table, context)));
        }

        #endregion
    }

    public class EqSubquery : IRestriction
    {
        public object Value { get; private set; }
        public string Subquery { get; private set; }

        public EqSubquery(object value, string subquery, params string[] args)
        {
            Value = value;
            // string.Format runs only when args are given, so a subquery containing literal braces
            // and no args is kept as written.
            this.Subquery = (args == null || args.Length == 0) ?
                subquery : string.Format(subquery, args);
        }

        public string ToSql(eSqlContext context)
        {
            // The encoded value sits on the left, giving for example "<encoded value> = (<subquery
            // with owner and prefix replaced>)".
            string val = Table.EncodeSql(Value, true, context);
            string subq = SqlUtil.ReplaceDbOwnerAndPrefix(Subquery);

            return val + " = (" + subq + ")";
        }
    }

    /// <summary>
    /// This generates a relative or absolute url sql where clause. Meaning that it will consider both
    /// the relative path as well as the absolute url
    /// </summary>
    public class EqUrl : IRestriction
    {
        private Or _urlAbsoluteOrRelative;

        public string Name { get; set; }
        public string UrlValue { get; set; }

        public EqUrl(string name, string urlAbsolute)
        {
            this.Name = name;
            this.UrlValue = urlAbsolute;

            // Four Eq restrictions on the same column are built: path plus query, full absolute
            // URI, host plus path, and "//" host plus path. They are collected in one Or, whose
            // ToSql is returned.
            Uri myUri = new Uri(UrlValue, UriKind.RelativeOrAbsolute);
            _urlAbsoluteOrRelative = new Or();

            _urlAbsoluteOrRelative.Restrictions.Add(new Eq(Name, myUri.PathAndQuery));
            _urlAbsoluteOrRelative.Restrictions.Add(new Eq(Name, myUri.AbsoluteUri));
            _urlAbsoluteOrRelative.Restrictions.Add(new Eq(Name, myUri.Host + myUri.PathAndQuery));
            _urlAbsoluteOrRelative.Restrictions.Add(new Eq(Name, "//" + myUri.Host + myUri.PathAndQuery));
        }

        #region IRestriction Members
        public string ToSql(eSqlContext context)
        {
            return _urlAbsoluteOrRelative.ToSql(context);
        }
        #endregion

    }

    public class InSubquery : IRestriction
    {
        public string Name { get; private set; }
        public string Subquery { get; private set; }

        public InSubquery(string name, string subquery, params string[] args)
        {
            Name = name;
            this.Subquery = (args == null || args.Length == 0) ?
                subquery : string.Format(subquery, args);
        }

        #region IRestriction Members

        public string ToSql(eSqlContext context)
        {
            // Name "Id" gives "[Id] IN (...)" in most contexts and "Id IN (...)" under OdbcSql.
            return (context==eSqlContext.OdbcSql ? Name : "[" + Name + "]")
                + " IN (" + SqlUtil.ReplaceDbOwnerAndPrefix(Subquery) + ")";
        }

        #endregion
    }

    public class IsNotNull : IRestriction
    {
        public string Name { get; private set; }

        public IsNotNull(string name)
        {
            this.Name = name;
        }

        #region IRestriction Members
        public string ToSql(eSqlContext context)
        {
            return (context == eSqlContext.OdbcSql ? Name : "[" + Name + "]")
                +" IS NOT NULL";
        }
        #endregion
    }

    public class IsNull : IRestriction
    {
        public string Name { get; private set; }

        public IsNull(string name)
        {
            this.Name = name;
        }

        #region IRestriction Members

        public string ToSql(eSqlContext context)
        {
            return (context == eSqlContext.OdbcSql ? Name : "[" + Name + "]")
                +" IS NULL";
        }

        #endregion
    }

    public class IsNullOrEmpty : IRestriction
    {
        public string Name { get; private set; }

        public IsNullOrEmpty(string name)
        {
            this.Name = name;
        }

        #region IRestriction Members

        public string ToSql(eSqlContext context)
        {
            // Default context, Name "Title": "([Title] IS NULL OR CAST([Title] AS NVARCHAR(MAX)) =
            // '')".
            string colRef = context == eSqlContext.OdbcSql ? Name : "[" + Name + "]";
            string colAsString = ColumnAsStringExpr(context, colRef);
            return "(" + colRef + " IS NULL OR " + colAsString + " = '')";
        }

        private string ColumnAsStringExpr(eSqlContext context, string columnName)
        {
            switch (context)
            {
                case eSqlContext.DataQuery:
                    // DataQuery targets DataColumn expression syntax, where conversion is written
                    // CONVERT(col, System.String).
                    return "CONVERT(" + columnName + ", System.String)";
                case eSqlContext.OdbcSql:
                    return "CAST(" + columnName + " AS VARCHAR)";
                default:
                    // Cast, so a number or date column is not compared as 0 or the base date.
                    return "CAST(" + columnName + " AS NVARCHAR(MAX))";
            }
        }

        #endregion
    }
}
