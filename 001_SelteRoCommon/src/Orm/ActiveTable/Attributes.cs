/*
 * Attribute classes that map an entity type for the ActiveTable code: a table name on the class,
 * and primary key, field, GUID field, belongs-to and has-many markers on its properties. Most of
 * them only hold settings given by constructor or named arguments. TableAttribute alone computes a
 * value, building a bracketed, qualified table name when it is constructed.
 */
using System;
using System.Data;
using SelteRo.Common.Dnn;
using System.Linq.Expressions;
using Microsoft.ApplicationBlocks.Data;
using System.Data.SqlClient;

namespace SelteRo.Common.Orm.ActiveTable
{
    public class BelongsToAttribute : Attribute, IActiveTableAttribute
    {
        public string ColumnName { get; set; }
        public string OrderBy { get; set; }
        public bool SqlIgnore { get; set; }

        public BelongsToAttribute(string columnName)
        {
            ColumnName = columnName;
        }
    }

    public class FieldAttribute : Attribute, IActiveTableAttribute
    {
        public string Name { get; set; }
        public string Formula { get; set; }
        /// <summary>
        /// Null unless the DbType constructor is used; when set, Field.GetFormattedValue wraps the
        /// value in a SqlParameter of this type.
        /// </summary>
        public DbType? DbType { get; private set; }

        public FieldAttribute()
        {
        }

        public FieldAttribute(DbType dbType)
        {
            DbType = dbType;
        }
    }

    public class GuidFieldAttribute : FieldAttribute
    {
        public ConvertUtils.eGuidType GuidType { get; set; }

        public GuidFieldAttribute()
        {
        }
    }

    public class HasManyAttribute : Attribute, IActiveTableAttribute
    {
        public string ForeignKeyColumnName { get; set; }
        public string OrderBy { get; set; }
        public string Where { get; set; }
        public Type ConcreteType { get; set; }
        public string Key { get; set; }

        public HasManyAttribute(string foreignKeyColumnName)
        {
            ForeignKeyColumnName = foreignKeyColumnName;
        }
    }

    public class PrimaryKeyAttribute : Attribute, IActiveTableAttribute
    {
        public string Name { get; set; }
        public bool IsIdentity { get; set; }

        /// <summary>
        /// Defaults to identity, so a key the database fills in needs no argument.
        /// </summary>
        public PrimaryKeyAttribute(bool isIdentity = true)
        {
            IsIdentity = isIdentity;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute, IActiveTableAttribute
    {
        public string Name { get; private set; }
        public TableAttribute(string name)
        {
            // Brackets are stripped first so "Orders" and "[Orders]" give the same result:
            // DnnConfig.DbOwner + "[" + DnnConfig.ObjQualifier + "Orders]".
            name = name.Trim(new [] { '[', ']'});
            Name = DnnConfig.DbOwner + "[" + DnnConfig.ObjQualifier + name + "]";
        }

        public TableAttribute(string schema, string name)
        {
            // Trailing dots go before brackets, so ("[dbo].", "[Orders]") becomes "dbo" and
            // "Orders" and finally "[dbo].[Orders]".
            schema = schema.TrimEnd(new [] { '.' }).Trim(new[] { '[', ']' });
            name = name.Trim(new[] { '[', ']' });
            Name = "[" + schema + "].[" + name + "]";
        }
    }
}
