/*
 * Maps one entity property to a database column. A generic base binds a PropertyInfo to its owning
 * Table and to the first attribute of type T found on it. It also supplies a shared routine that
 * reads a column from an IDataReader and converts the value to the property's type. Field handles
 * plain and formula columns and formats values for SQL. PrimaryKeyField handles key columns and
 * takes its writability from the PrimaryKey that creates it.
 */
using System;
using System.Reflection;
using System.Data;
using SelteRo.Common.Dnn;
using Microsoft.ApplicationBlocks.Data;
using System.Collections;
using System.Data.SqlClient;
using System.Linq;

namespace SelteRo.Common.Orm.ActiveTable
{
    public abstract class EntityPropertyBase<T> : IEntityProperty where T : class
    {
        public EntityPropertyBase(Table table, PropertyInfo property)
        {
            this.Table = table;
            this.Property = property;
            // Attr is null when the property lacks the attribute; the subclasses read Attr.Name
            // without a check, so they expect the attribute to be present.
            this.Attr = Attribute.GetCustomAttributes(property, typeof(T), true).FirstOrDefault() as T;
        }

        public Table Table { get; private set; }
        public PropertyInfo Property { get; private set; }
        public T Attr { get; private set; }

        #region IEntityProperty Members

        public abstract void Load(QuerySession session, object obj, IDataReader fromDataReader);
        public virtual void DoneLoad(QuerySession session, IEnumerable entities)
        {
        }
        public abstract string GetQueryPart();
        public abstract string GetQueryPart(bool addTablePrefix);

        public virtual object GetValue(object obj)
        {
            return Property.GetValue(obj, null);
        }

        public abstract bool CanInsert { get; }
        public abstract bool CanUpdate { get; }

        protected void Load(
            object obj, string colName,
            IDataReader fromDataReader
            )
        {
            // DBNull becomes ConvertUtils.GetDefault of the property type.
            object o = fromDataReader[colName];
            if (o is DBNull)
                o = ConvertUtils.GetDefault(Property.PropertyType);
            else if (o.GetType() != Property.PropertyType)
            {
                // A value that already matches the property type, or the underlying type of a
                // Nullable property (an Int32 read into an int? property), is assigned unchanged.
                // Anything else, such as an Int64 read into an int property, goes through
                // ConvertUtils.Cast, with the type's default as fallback.
                var nullable = Nullable.GetUnderlyingType(Property.PropertyType);
                if (nullable==null || nullable != o.GetType())
                    o = ConvertUtils.Cast(o, Property.PropertyType, ConvertUtils.GetDefault(Property.PropertyType), true);
            }
            Property.SetValue(obj, o, null);
        }
        #endregion

        public override string ToString()
        {
            if (Property != null)
                return Property.Name;
            return base.ToString();
        }
    }

    public class Field : EntityPropertyBase<FieldAttribute>
    {
        public Field(Table table, PropertyInfo property)
            : base(table, property)
        {
        }

        public string ColumnName
        {
            get
            {
                // Falls back to the property name when the attribute gives no Name.
                return string.IsNullOrEmpty(Attr.Name) ? Property.Name : Attr.Name;
            }
        }

        #region IEntityProperty Members

        public override string GetQueryPart()
        {
            return GetQueryPart(false);
        }

        public override string GetQueryPart(bool addTablePrefix)
        {
            // A formula becomes a computed select item, e.g. Formula "SELECT 1" with ColumnName
            // "Total" gives "(SELECT 1) as Total". The table prefix is ignored here, and CanInsert
            // and CanUpdate turn false, so the column is only read.
            if (!string.IsNullOrEmpty(Attr.Formula))
            {
                return string.Format("({0}) as {1}", SqlUtil.ReplaceDbOwnerAndPrefix(Attr.Formula), ColumnName);
            }
            return addTablePrefix ? Table.TableName + "." + ColumnName : ColumnName;
        }

        public override bool CanInsert {
            get
            {
                return string.IsNullOrEmpty(Attr.Formula);
            }
        }

        public override bool CanUpdate
        {
            get { return string.IsNullOrEmpty(Attr.Formula); }
        }

        public override void Load(QuerySession session, object obj, IDataReader fromDataReader)
        {
            Load(obj, ColumnName, fromDataReader);
        }

        #endregion

        public object GetFormattedValue(object model)
        {
            object val = base.GetValue(model);
            // GuidFieldAttribute is checked first; it has only a parameterless constructor, so its
            // DbType is never set. An explicit DbType yields a SqlParameter named after the
            // column; otherwise the raw value is returned.
            if (Attr is GuidFieldAttribute)
            {
                return ConvertUtils.CastGuid(val, (Attr as GuidFieldAttribute).GuidType);
            }
            else if (Attr.DbType != null)
            {
                return new SqlParameter
                {
                    ParameterName = ColumnName,
                    DbType = (DbType) Attr.DbType,
                    Value = val
                };
            }
            else
                return val;
        }
    }

    public class PrimaryKeyField : EntityPropertyBase<PrimaryKeyAttribute>
    {
        private readonly PrimaryKey primaryKey;

        public PrimaryKeyField(Table table, PrimaryKey pKey, PropertyInfo property)
            : base(table, property)
        {
            primaryKey = pKey;
        }

        public string ColumnName
        {
            get
            {
                return string.IsNullOrEmpty(Attr.Name) ? Property.Name : Attr.Name;
            }
        }

        #region IEntityProperty Members

        public override string GetQueryPart()
        {
            return GetQueryPart(false);
        }

        public override string GetQueryPart(bool addTablePrefix)
        {
            return addTablePrefix ? Table.TableName + "." + ColumnName : ColumnName;
        }

        public override void Load(QuerySession session, object obj, IDataReader fromDataReader)
        {
            Load(obj, ColumnName, fromDataReader);
        }

        /// <summary>
        /// The getter reads primaryKey.IsIdentity on each call, so it sees the value PrimaryKey
        /// sets after creating this field.
        /// </summary>
        public override bool CanInsert
        {
            // Writable unless the table key is identity. The attribute's identity flag counts only
            // for a single int or Guid key, and PrimaryKey has already weighed it.
            get { return !primaryKey.IsIdentity; }
        }

        public override bool CanUpdate
        {
            get { return !primaryKey.IsIdentity; }
        }

        #endregion

        /// <summary>
        /// Only for a writable key does an entity implementing IPrimaryKeyValuesAccessor get a
        /// chance to supply a stored initial value for this column; identity keys, or a failed
        /// lookup, return the current property value.
        /// </summary>
        public object GetInitialValue(object model)
        {
            if (CanUpdate)
            {
                var accessor = model as IPrimaryKeyValuesAccessor;
                object initialValue;
                if (accessor != null && accessor.TryGetInitialPrimaryKeyValue(ColumnName, out initialValue))
                    return initialValue;
            }
            return GetValue(model);
        }
    }
}
