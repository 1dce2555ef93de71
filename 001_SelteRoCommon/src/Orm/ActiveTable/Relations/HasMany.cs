/*
 * Maps a list or dictionary property that holds child entities whose foreign key column points at
 * this entity's key. Load only places an empty lazy collection on each entity. DoneLoad then
 * fetches the children of all loaded parents in one query with an IN restriction, matches each
 * child to its parent by key, and adds it to that parent's collection. The relation is never
 * written on insert or update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace SelteRo.Common.Orm.ActiveTable.Relations
{
    /// <summary>
    /// Hashable wrapper for int or Guid keys; a key of any other type is kept as it is.
    /// </summary>
    internal struct PKey
    {
        /// <summary>
        /// At most one field is set, chosen by the runtime type of the key. A null key leaves all
        /// three null.
        /// </summary>
        private readonly int? intKey;
        private readonly Guid? guidKey;
        private readonly object otherKey;

        public PKey(object key)
        {
            intKey = null;
            guidKey = null;
            otherKey = null;

            if (key is Guid || key is Guid?)
            {
                guidKey = key as Guid?;
            }
            else if (key is int || key is int?)
            {
                intKey = key as int?;
            }
            else
            {
                otherKey = key;
            }
        }

        public object Key
        {
            get { return guidKey.HasValue ? guidKey : intKey as object ?? otherKey; }
        }
    }

    public class HasMany : EntityPropertyBase<HasManyAttribute>
    {
        private PropertyInfo ChildTableProp { get; set; }
        private PropertyInfo KeyProp { get; set; }
        public bool IsDictionary { get; set; }
        public Type OfType { get; set; }

        /// <summary>
        /// The element type is the property's second generic argument for a dictionary and the
        /// first otherwise. A ConcreteType replaces it when assignable to it. A dictionary also
        /// needs Attr.Key to name a public instance property of that type.
        /// </summary>
        public HasMany(Table table, PropertyInfo property) : base(table, property)
        {
            IsDictionary = typeof(IDictionary).IsAssignableFrom(Property.PropertyType);

            OfType = Property.PropertyType.GetGenericArguments()[IsDictionary ? 1 : 0];

            if (Attr.ConcreteType != null)
            {
                if (!OfType.IsAssignableFrom(Attr.ConcreteType))
                    throw new Exception("The specified ConcreteType on the HasMany attribute is not assignable to property type. "
                        + "ConcreteType: " + Attr.ConcreteType.FullName
                        + ", PropertyType: " + OfType.FullName);

                OfType = Attr.ConcreteType;
            }

            ChildTableProp = OfType.GetProperty("Table", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);

            if (IsDictionary)
            {
                if (string.IsNullOrEmpty(Attr.Key))
                    throw new ArgumentException("HasManyAttribute.Key must be provided when the collection is dictionary");

                KeyProp = OfType.GetProperty(Attr.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
                if (KeyProp == null)
                    throw new ArgumentException("HasManyAttribute.Key must be a valid property");
            }
        }

        public override bool CanInsert
        {
            get { return false; }
        }

        public override bool CanUpdate
        {
            get { return false; }
        }

        /// <summary>
        /// The lazy collection's element type comes from the declared property type, not from
        /// ConcreteType.
        /// </summary>
        public override void Load(QuerySession session, object obj, IDataReader fromDataReader)
        {
            if (IsDictionary)
            {
                Property.SetValue(obj, Activator.CreateInstance(
                    typeof(LazyDictionary<>).MakeGenericType(new[] { Property.PropertyType.GetGenericArguments()[1] })), null);
            }
            else
            {
                Property.SetValue(obj, Activator.CreateInstance(
                    typeof(LazyList<>).MakeGenericType(new[] { Property.PropertyType.GetGenericArguments()[0] })), null);
            }
        }

        /// <summary>
        /// Parents are indexed by their first key value, and with none loaded the method returns
        /// without querying. For example, keys 1, 2 and 3 give one query on ForeignKeyColumnName IN
        /// (1, 2, 3), plus Attr.Where when set, ordered by Attr.OrderBy with no limit.
        /// </summary>
        public override void DoneLoad(QuerySession session, IEnumerable entities)
        {
            Dictionary<PKey, object> gathered = new Dictionary<PKey, object>();

            // preload
            foreach (object item in entities)
            {
                var key = new PKey(Table.PrimaryKey.KeyFields.First().Property.GetValue(item, null));
                // A repeated key overwrites the earlier entry, so only the last such parent
                // receives children.
                gathered[key] = item;
            }

            if (gathered.Count == 0)
                return;

            // foreign keys
            var childTable = ChildTableProp.GetValue(null, null) as Table;

            var getAllByProperty = childTable.GetType().GetMethod("GetAllByProperty", new[] { typeof(QuerySession), typeof(string), typeof(int?), typeof(IRestriction[]) })
                .MakeGenericMethod(new[] { OfType });

            var restrictions = new List<IRestriction> { new In(Attr.ForeignKeyColumnName, gathered.Keys.Select(key => key.Key)) };
            if (!string.IsNullOrEmpty(Attr.Where))
                restrictions.Add(new Manual(Attr.Where));

            object childResult = getAllByProperty.Invoke(childTable, new object[] { session, Attr.OrderBy, null, restrictions.ToArray() });

            // The child's foreign key sits either in a plain field or in a BelongsTo relation, and
            // GetParentId prefers the field.
            var inverseMapping = childTable.BelongsToRelations.FirstOrDefault(x => x.Attr.ColumnName == Attr.ForeignKeyColumnName);

            var inverseField = childTable.Fields.FirstOrDefault(x => x.ColumnName == Attr.ForeignKeyColumnName);
            foreach (var childEntity in (IEnumerable)childResult)
            {
                PKey parentId = this.GetParentId(childEntity, inverseMapping, inverseField);

                // Each child's parent key must be among the gathered keys, or the indexer throws
                // KeyNotFoundException.
                var parentEntity = gathered[parentId];
                if (IsDictionary)
                {
                    // Entries are keyed by the key property's text, which is empty when the
                    // property is null; a repeated key replaces the earlier child.
                    var dictionaryKey = ConvertUtils.ToStringOrDefault(KeyProp.GetValue(childEntity, null), "");
                    (Property.GetValue(parentEntity, null) as IDictionary)[dictionaryKey] = childEntity;
                }
                else
                    (Property.GetValue(parentEntity, null) as IList).Add(childEntity);
            }
        }

        /// <summary>
        /// Reads the parent key from the child's foreign key field, or else from the related parent
        /// object, using this table's first key property.
        /// </summary>
        private PKey GetParentId(object childEntity, BelongsTo inverseMapping, Field inverseField)
        {
            if (inverseField != null)
                return new PKey(inverseField.Property.GetValue(childEntity, null));

            var parentObj = inverseMapping.Property.GetValue(childEntity, null);
            return new PKey(Table.PrimaryKey.KeyFields[0].Property.GetValue(parentObj, null));
        }

        /// <summary>
        /// Both overloads return null, since the children come from DoneLoad's own query rather
        /// than the parent's select.
        /// </summary>
        public override string GetQueryPart()
        {
            return null;
        }

        public override string GetQueryPart(bool addTablePrefix)
        {
            return null;
        }
    }
}
