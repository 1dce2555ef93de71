/*
 * Maps an entity type to a SQL Server table, using its Table, PrimaryKey, Field, BelongsTo and
 * HasMany attributes. It builds parametrized select, insert, update, delete and save statements
 * and runs them on DNN's connection string. Each builder appends values to a shared list that
 * Command binds as @0, @1 and so on, so the SQL text and the list must come from the same calls.
 * Loading reads every row first, then calls DoneLoad on each property, then OnPostLoad.
 * ActiveTableBase<T> gives each entity type one lazily built Table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using SelteRo.Common.Dnn;
using SelteRo.Common.Orm.ActiveTable.Relations;

namespace SelteRo.Common.Orm.ActiveTable
{
    /// <summary>
    /// The mapping of an entity type to its table, and the SQL that reads and writes it. The
    /// table runs on DNN's database.
    /// </summary>
    public class Table
    {
        public Table(Type entityType)
        {
            EntityType = entityType;
            // Inherited attributes count as well. A type with no Table attribute cannot be mapped
            // and fails here.
            var tableAttr = (TableAttribute) Attribute.GetCustomAttribute(entityType, typeof(TableAttribute), true);
            if (tableAttr == null)
                throw new ArgumentException("The type " + entityType.FullName + " has no Table attribute.");
            TableName = tableAttr.Name;
            PrimaryKey = new PrimaryKey(this, entityType);

            // Key properties are removed first, so they are mapped only once, through PrimaryKey,
            // and never again as fields or relations.
            var properties = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => !Attribute.IsDefined(p, typeof(PrimaryKeyAttribute))).ToList();
            Fields = properties.Where(p => Attribute.IsDefined(p, typeof(FieldAttribute), true)).Select(p => new Field(this, p)).ToList();
            BelongsToRelations = properties.Where(p => Attribute.IsDefined(p, typeof(BelongsToAttribute), true)).Select(p => new BelongsTo(this, p)).ToList();
            HasManyRelations = properties.Where(p => Attribute.IsDefined(p, typeof(HasManyAttribute), true)).Select(p => new HasMany(this, p)).ToList();
        }

        public Type EntityType { get; private set; }
        public string TableName { get; private set; }
        public PrimaryKey PrimaryKey { get; private set; }
        public IEnumerable<Field> Fields { get; private set; }
        public IEnumerable<BelongsTo> BelongsToRelations { get; private set; }
        public IEnumerable<HasMany> HasManyRelations { get; private set; }

        /// <summary>
        /// This order (keys, fields, belongs-to, has-many) is also the order of the select columns,
        /// the insert columns and the update sets.
        /// </summary>
        public IEnumerable<IEntityProperty> Properties
            => PrimaryKey.KeyFields.Cast<IEntityProperty>().Concat(Fields).Concat(BelongsToRelations).Concat(HasManyRelations);

        public static string EncodeSql(object value, bool appendQuotes, eSqlContext context) => SqlUtil.EncodeSql(value, appendQuotes, context);

        /// <summary>
        /// A DataTable expression of the column, converted to the value's type when the types
        /// differ: CONVERT([Col], 'System.Int32').
        /// </summary>
        public static string ConvertColumnToValueType(DataColumn column, object value)
        {
            var name = "[" + column.ColumnName + "]";
            if (value == null || column.DataType == value.GetType())
                return name;
            // For example, an Int64 column compared with an Int32 value gives CONVERT([Id],
            // 'System.Int32').
            return "CONVERT(" + name + ", '" + value.GetType().FullName + "')";
        }

        /// <summary>
        /// Only keys, fields and belongs-to relations have a column. Has-many relations and any
        /// other property give null and are left out of inserts and updates.
        /// </summary>
        private static string ColumnOf(IEntityProperty property)
        {
            switch (property)
            {
                case PrimaryKeyField key: return key.ColumnName;
                case Field field: return field.ColumnName;
                case BelongsTo belongsTo: return belongsTo.Name;
                default: return null;
            }
        }

        private static object ValueOf(IEntityProperty property, object entity)
            => property is Field field ? field.GetFormattedValue(entity) : property.GetValue(entity);

        private static string Param(List<object> parameters, object value)
        {
            parameters.Add(value);
            return "@" + (parameters.Count - 1);
        }

        /// <summary>
        /// Each key column becomes one parametrized equality, and a composite key joins them with
        /// AND.
        /// </summary>
        private string KeyCondition(object entity, List<object> parameters)
            => string.Join(" AND ", PrimaryKey.KeyFields.Select(k => "[" + k.ColumnName + "] = " + Param(parameters, k.GetInitialValue(entity))));

        internal string BuildSelectSql(string orderBy, int? top, IRestriction[] restrictions, List<object> parameters)
        {
            var columns = Properties.Select(p => p.GetQueryPart(true)).Where(p => p != null);
            // A top of 5 gives "SELECT TOP 5 ..."; the TOP clause is left out when top is null.
            var sql = "SELECT " + (top.HasValue ? "TOP " + top.Value + " " : "") + string.Join(", ", columns) + " FROM " + TableName;
            // The restrictions are combined with And, and their values are added to parameters. An
            // empty result writes no WHERE clause.
            var where = new And(restrictions ?? new IRestriction[0]).ToParametrizedSql(eSqlContext.Tsql, parameters);
            if (!string.IsNullOrEmpty(where))
                sql += " WHERE " + where;
            // orderBy is inserted verbatim rather than as a parameter, so it must be a valid ORDER
            // BY list.
            if (!string.IsNullOrEmpty(orderBy))
                sql += " ORDER BY " + orderBy;
            return sql;
        }

        internal string BuildInsertSql(object entity, List<object> parameters)
        {
            var columns = Properties.Where(p => p.CanInsert && ColumnOf(p) != null).ToList();
            // For an identity key, OUTPUT returns the generated value as the command's scalar,
            // which Save writes back into the entity.
            var output = PrimaryKey.IsIdentity ? " OUTPUT INSERTED.[" + PrimaryKey.KeyFields[0].ColumnName + "]" : "";
            return "INSERT INTO " + TableName + " (" + string.Join(", ", columns.Select(p => "[" + ColumnOf(p) + "]")) + ")" + output
                + " VALUES (" + string.Join(", ", columns.Select(p => Param(parameters, ValueOf(p, entity)))) + ")";
        }

        internal string BuildUpdateSql(object entity, List<object> parameters)
        {
            // The set parameters are added before KeyCondition adds the key parameters, so the
            // indexes follow the order of the SQL text.
            var sets = Properties.Where(p => p.CanUpdate && ColumnOf(p) != null).Select(p => "[" + ColumnOf(p) + "] = " + Param(parameters, ValueOf(p, entity))).ToList();
            return "UPDATE " + TableName + " SET " + string.Join(", ", sets) + " WHERE " + KeyCondition(entity, parameters);
        }

        internal string BuildDeleteSql(object entity, List<object> parameters) => "DELETE FROM " + TableName + " WHERE " + KeyCondition(entity, parameters);

        /// <summary>
        /// An identity key still at its default (0 or an empty Guid) means a new row; a key the
        /// caller sets is updated when its row exists and inserted when it does not.
        /// </summary>
        internal string BuildSaveSql(object entity, List<object> parameters)
        {
            // For an identity key, only the key value decides between insert and update, and the
            // table is not queried: Id 0 inserts and Id 42 updates.
            if (PrimaryKey.IsIdentity)
            {
                var key = PrimaryKey.KeyFields[0].GetValue(entity);
                var isNew = key == null || key.Equals(0) || key.Equals(Guid.Empty);
                return isNew ? BuildInsertSql(entity, parameters) : BuildUpdateSql(entity, parameters);
            }

            // The key condition is built twice, once here and once in the update. For key (A, B)
            // the parameters run @0 and @1 for EXISTS, then the sets, then the update's own key
            // pair, then the insert values.
            var exists = "IF EXISTS (SELECT 1 FROM " + TableName + " WHERE " + KeyCondition(entity, parameters) + ") ";
            return exists + BuildUpdateSql(entity, parameters) + " ELSE " + BuildInsertSql(entity, parameters);
        }

        private static SqlCommand Command(string sql, List<object> parameters, SqlConnection connection)
        {
            var command = new SqlCommand(sql, connection);
            for (var i = 0; i < parameters.Count; i++)
            {
                // A caller's SqlParameter keeps its type settings but is renamed to its index, and
                // a null value is replaced by DBNull.
                if (parameters[i] is SqlParameter typed)
                {
                    typed.ParameterName = "@" + i;
                    typed.Value = typed.Value ?? DBNull.Value;
                    command.Parameters.Add(typed);
                }
                else
                    command.Parameters.AddWithValue("@" + i, parameters[i] ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// Loads the entities the restrictions select. Relations are filled once all rows are
        /// read, and OnPostLoad runs last.
        /// </summary>
        public List<TEntity> GetAllByProperty<TEntity>(QuerySession session, string orderBy, int? top, IRestriction[] restrictions)
        {
            session = session ?? new QuerySession();
            var parameters = new List<object>();
            var sql = BuildSelectSql(orderBy, top, restrictions, parameters);
            var ret = new List<TEntity>();
            using (var connection = new SqlConnection(DnnConfig.ConnStr))
            using (var command = Command(sql, parameters, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // TEntity needs a public parameterless constructor. Each property reads
                        // its own columns from the current row.
                        var entity = Activator.CreateInstance<TEntity>();
                        foreach (var property in Properties)
                            property.Load(session, entity, reader);
                        session.Add(this, entity);
                        ret.Add(entity);
                    }
                }
            }

            // This runs after the reader and connection are closed, so relations can run their own
            // queries over all the loaded entities at once.
            foreach (var property in Properties)
                property.DoneLoad(session, ret);
            // OnPostLoad runs last, once relations are filled. Entities that do not implement
            // IActiveTableEntity are skipped.
            foreach (var entity in ret.OfType<IActiveTableEntity>())
                entity.OnPostLoad();
            return ret;
        }

        public void Save(object entity)
        {
            var parameters = new List<object>();
            var sql = BuildSaveSql(entity, parameters);
            using (var connection = new SqlConnection(DnnConfig.ConnStr))
            using (var command = Command(sql, parameters, connection))
            {
                connection.Open();
                // For an identity insert, the scalar is the OUTPUT key. Otherwise there is no
                // result set and the scalar is null.
                var key = command.ExecuteScalar();
                // Only identity keys are written back. The value is stored as returned, so the
                // property's type must match the column's type.
                if (PrimaryKey.IsIdentity && key != null && key != DBNull.Value)
                    PrimaryKey.KeyFields[0].Property.SetValue(entity, key, null);
            }
        }

        public void Delete(object entity)
        {
            var parameters = new List<object>();
            using (var connection = new SqlConnection(DnnConfig.ConnStr))
            using (var command = Command(BuildDeleteSql(entity, parameters), parameters, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }

    internal interface IActiveTableEntity
    {
        void OnPostLoad();
    }

    /// <summary>
    /// Base of the entities a table holds: T is the entity type itself.
    /// </summary>
    public abstract class ActiveTableBase<T> : IActiveTableEntity
    {
        /// <summary>
        /// There is one Table per closed T, built on first use, so the reflection runs once per
        /// entity type.
        /// </summary>
        private static readonly Lazy<Table> table = new Lazy<Table>(() => new Table(typeof(T)));

        protected static Table Table => table.Value;

        public static Table TableAccess => table.Value;

        public bool IsDeleted { get; set; }

        public virtual void OnPostLoad()
        {
        }

        public virtual void Save()
        {
            Table.Save(this);
        }

        public virtual void Delete()
        {
            Table.Delete(this);
            // The flag is set only after the delete returns; if it throws, the flag stays false.
            IsDeleted = true;
        }

        public static IList<T> GetAllByProperty(string orderBy = null, int? top = null, params IRestriction[] criteria)
        {
            return Table.GetAllByProperty<T>(new QuerySession(), orderBy, top, criteria);
        }

        public static T GetOneByProperty(string orderBy = null, params IRestriction[] criteria)
        {
            // The query asks for TOP 1, so only the first row by orderBy is loaded, and the result
            // is null when nothing matches.
            return GetAllByProperty(orderBy, 1, criteria).FirstOrDefault();
        }

        /// <summary>
        /// A key for caching a query: the entity type, order, count and restrictions.
        /// </summary>
        protected static string BuildCacheKey(string orderBy, int? top, IRestriction[] criteria)
        {
            // The restrictions are rendered as literal SQL, so different values give different
            // keys. A null orderBy or top leaves an empty segment between the bars.
            return typeof(T).FullName + "|" + orderBy + "|" + top + "|" + new And(criteria).ToSql(eSqlContext.Tsql);
        }
    }
}
