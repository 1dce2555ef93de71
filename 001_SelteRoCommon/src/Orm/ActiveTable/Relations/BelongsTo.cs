/*
 * Maps an entity property that refers to a parent entity through a foreign key column. Load puts a
 * stub parent holding only the key value into the property. DoneLoad then replaces each stub with
 * the full parent, taken from the session cache or else from a one-row query. GetValue goes the
 * other way and returns the parent's key for inserts and updates.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Reflection;

namespace SelteRo.Common.Orm.ActiveTable.Relations
{
    public class BelongsTo : EntityPropertyBase<BelongsToAttribute>
    {
        private PropertyInfo ParentTableProp { get; set; }

        public BelongsTo(Table table, PropertyInfo property) : base(table, property)
        {
            // Finds a static non-public Table property anywhere up the parent type's hierarchy and
            // reads it with a null instance.
            ParentTableProp = property.PropertyType.GetProperty("Table", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
        }

        public string Name
        {
            // Falls back to the property name when no column name is given.
            get { return string.IsNullOrEmpty(Attr.ColumnName) ? Property.Name : Attr.ColumnName; }
        }

        public override string GetQueryPart()
        {
            return GetQueryPart(false);
        }

        public override string GetQueryPart(bool addTablePrefix)
        {
            return addTablePrefix ? Table.TableName + "." + Name : Name;
        }

        public override bool CanInsert
        {
            // SqlIgnore keeps the column out of both inserts and updates.
            get { return !Attr.SqlIgnore; }
        }

        public override bool CanUpdate
        {
            get { return !Attr.SqlIgnore; }
        }

        /// <summary>
        /// Sets only the first primary key field of the stub, from the column named by Name. The
        /// parent type needs a parameterless constructor for Activator.CreateInstance.
        /// </summary>
        public override void Load(QuerySession session, object obj, IDataReader fromDataReader)
        {
            // A NULL key means no parent, and the property stays null.
            if (fromDataReader[Name] is DBNull)
                return;

            // get the foreign key value instance
            var other = Activator.CreateInstance(Property.PropertyType);
            (ParentTableProp.GetValue(null, null) as Table).PrimaryKey.KeyFields[0]
                .Property
                .SetValue(other, fromDataReader[Name], null);

            Property.SetValue(obj, other, null);
        }

        /// <summary>
        /// Runs after all rows are loaded. For each stub it asks the session cache first, then
        /// queries one row by key. When neither finds a parent, the property is set to null.
        /// </summary>
        public override void DoneLoad(QuerySession session, IEnumerable entities)
        {
            foreach (var loadedEntity in entities)
            {
                var entityOfType = Property.GetValue(loadedEntity, null);
                if (entityOfType != null)
                {
                    var parentTable = ParentTableProp.GetValue(null, null) as Table; // get the other entity table
                    var parentEntity = session.Get(parentTable, entityOfType); // get from cache

                    // retrieve from db if not found
                    if (parentEntity == null)
                    {
                        var keyValue = parentTable.PrimaryKey.KeyFields[0].Property.GetValue(entityOfType, null);
                        var propertyName = parentTable.PrimaryKey.KeyFields[0].ColumnName;

                        // GetMethod needs the exact parameter list to pick the overload, and the
                        // generic argument is the stub's runtime type.
                        var getAllByProperty = parentTable.GetType().GetMethod("GetAllByProperty", new[] { typeof(QuerySession), typeof(string), typeof(int?), typeof(IRestriction[]) })
                            .MakeGenericMethod(new[] { entityOfType.GetType() });

                        // Arguments are session, no order by, a limit of 1, and an equality on the
                        // key column.
                        var invokeResult = getAllByProperty.Invoke(parentTable, new[]
                            {
                                session, null, (object)1, new IRestriction[] { new Eq(propertyName, keyValue) }
                            })
                             as IList;

                        if (invokeResult.Count > 0)
                            parentEntity = invokeResult[0];
                    }

                    Property.SetValue(loadedEntity, parentEntity, null);
                }
            }
        }

        /// <summary>
        /// Returns the parent's first key value for the foreign key column, or null when no parent
        /// is set.
        /// </summary>
        public override object GetValue(object obj)
        {
            var otherVal = Property.GetValue(obj, null);
            if (otherVal == null)
                return null;

            return (ParentTableProp.GetValue(null, null) as Table).PrimaryKey.KeyFields[0]
                .Property
                .GetValue(otherVal, null); // the primary key value
        }
    }
}
