global using eSqlContext = SelteRo.Common.SqlUtil.eContext;

using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace SelteRo.Common.Orm.ActiveTable
{
    /// <summary>
    /// Marks the attributes that map an entity to its table.
    /// </summary>
    public interface IActiveTableAttribute
    {
    }

    /// <summary>
    /// One mapped property of an entity: how it is read from a row, selected and written.
    /// </summary>
    public interface IEntityProperty
    {
        void Load(QuerySession session, object obj, IDataReader fromDataReader);

        /// <summary>
        /// Runs once all entities of a query are loaded, to fill what needs other queries.
        /// </summary>
        void DoneLoad(QuerySession session, IEnumerable entities);

        /// <summary>
        /// The select-list part of the property, or null when it has no column.
        /// </summary>
        string GetQueryPart();
        string GetQueryPart(bool addTablePrefix);

        object GetValue(object obj);

        bool CanInsert { get; }
        bool CanUpdate { get; }
    }

    /// <summary>
    /// An entity whose primary key can change gives the key it was loaded with.
    /// </summary>
    public interface IPrimaryKeyValuesAccessor
    {
        bool TryGetInitialPrimaryKeyValue(string columnName, out object value);
    }

    /// <summary>
    /// A join added to a query of the primary table.
    /// </summary>
    public interface IExtent
    {
        void SetPrimaryTable(Table primaryTable);
        string ToSql(int extentId, eSqlContext context);
    }

    public interface IRestriction
    {
        string ToSql(eSqlContext context);
    }

    /// <summary>
    /// Writes its values as parameters: each is added to the list and named "@" + its index.
    /// </summary>
    public interface IParametrizedSqlRestriction : IRestriction
    {
        string ToParametrizedSql(eSqlContext context, List<object> sqlParameters);
    }

    /// <summary>
    /// A filter expression for DataTable.Select, with values converted to the columns' types.
    /// </summary>
    public interface IDataExpressionRestriction : IRestriction
    {
        string ToDataExpression(DataColumnCollection columns);
    }

    public interface IRestrictionWithTable : IRestriction
    {
        string ToSql(Table table, eSqlContext context);
    }
}
