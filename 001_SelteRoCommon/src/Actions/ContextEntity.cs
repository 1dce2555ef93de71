using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelteRo.Common.Actions.Result;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using SelteRo.Common.Criteria;

namespace SelteRo.Common.Actions
{
    /// <summary>
    /// One record with an Id, a Name and named fields. Fields and SpecialFields look up keys
    /// ignoring case.
    /// </summary>
    public class ContextEntity
    {
        /// <summary>
        /// The 'Table' value of the 'SpecialContext:SerializeCSV' & 'SpecialContext:SerializeExcel' actions.
        /// <para>The property 'ActionContext.Properties[ActionContext.CurrentEntityInListPropertyName]' is always a 'ContextEntity'</para>
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Typically used as the primary key of a database record.
        /// </summary>
        public object Id { get; set; }

        /// <summary>
        /// A case-insensitive <see cref="IDictionary{TKey,TValue}"/> containing all fields of the object.
        /// Providing a dictionary instead of a property list allows some operations to be performed faster.
        /// <para>These fields are part of <see cref="ContextCollection.Properties"/>.</para>
        /// </summary>
        public IDictionary<string, ContextField> Fields { get; set; }

        /// <summary>
        /// <para>This dictionary contains special fields that act as virtual properties.
        /// Unlike normal Fields these fields are not be part of <see cref="ContextCollection.Properties"/>.</para>
        /// </summary>
        public IDictionary<string, ContextField> SpecialFields { get; set; }

        public ContextEntity()
        {
            Fields = new Dictionary<string, ContextField>(StringComparer.OrdinalIgnoreCase);
            SpecialFields = new Dictionary<string, ContextField>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// entityProps maps a field name to a column name. Example: {"Email": "Mail"} copies
        /// Fields["Email"] into dataRow["Mail"]. Throws when a mapped field is absent from Fields.
        /// </summary>
        public void FillDataRow(DataRow dataRow, IDictionary<string, string> entityProps)
        {
            foreach (string key in entityProps.Keys)
            {
                if (!Fields.ContainsKey(key))
                    throw new Exception(string.Format("The entity does not contain a property named \"{1}\"", Name, key));

                dataRow[entityProps[key]] = GetConvertedValue(dataRow, entityProps, key);
            }
        }

        private object GetConvertedValue(DataRow dataRow, IDictionary<string, string> entityProps, string key)
        {
            var column = dataRow.Table.Columns[entityProps[key]];

            // Null when the row's table has no column of that name.
            if (column == null)
                return null;

            var type = column.DataType;
            var contextField = Fields[key]?.ValueObj;

            // A column that rejects DBNull always gets a cast value, with type.New() as the
            // fallback argument, and never DBNull.
            if (!column.AllowDBNull)
            {
                return contextField.Cast(type, type.New(), true);
            }

            if (contextField == null)
            {
                return DBNull.Value;
            }

            // Empty or whitespace text bound for a string column is stored as DBNull, not as blank
            // text.
            if (contextField.ToString().IsNullOrWhitespace() && type == typeof(string))
                return DBNull.Value;

            return contextField.Cast(type, type.New(), true) ?? DBNull.Value;
        }

        /// <summary>
        /// Each field is copied through ContextField.Clone into a new case-insensitive dictionary.
        /// SpecialFields are not copied, so the clone starts with none. Id is shared, not copied.
        /// </summary>
        public ContextEntity Clone()
        {
            return new ContextEntity()
            {
                Id = Id,
                Name = Name,
                Fields = Fields.Select(kvp => new KeyValuePair<string, ContextField>(kvp.Key, kvp.Value.Clone()))
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase)
            };
        }
    }

    public class ContextField
    {
        private object _valueObj;

        public string Name { get; set; }
        public string Id { get; set; }

        public SettingsDictionary Data { get; set; }

        public Type Type { get; set; }

        /// <summary>
        /// Setting the value clears <see cref="OverrideToString"/>.
        /// </summary>
        public object ValueObj
        {
            get { return _valueObj; }
            // Because this clears OverrideToString, set OverrideToString after the value, not
            // before.
            set
            {
                _valueObj = value;
                OverrideToString = null;
            }
        }

        public string OverrideToString { get; set; }

        public ContextField()
        {
            Data = new SettingsDictionary();
        }

        /// <summary>
        /// Some fields may provide extra metadata via the '<see cref="Data"/>' Dictionary.
        /// </summary>
        /// <param name="inputType">The value found in "Data["InputTypeStr"]"</param>
        public bool IsFieldOfType(string inputType)
        {
            if (Data != null && Data.ContainsKey("InputTypeStr"))
            {
                // Compares ignoring case. A missing or null entry gives false.
                return Data["InputTypeStr"]?.ToString().Equals(inputType, StringComparison.OrdinalIgnoreCase) ?? false;
            }

            return false;
        }

        /// <summary>
        /// Gets the entity field type.
        /// </summary>
        public string GetFieldType()
        {
            return Data.GetValue("InputTypeStr", (string)null);
        }

        public override string ToString()
        {
            return OverrideToString ?? ValueObj.ToStringOrDefault();
        }

        /// <summary>
        /// Data is copied into a new dictionary, but ValueObj is shared. OverrideToString is not
        /// carried over.
        /// </summary>
        internal ContextField Clone()
        {
            return new ContextField()
            {
                Id = Id,
                Name = Name,
                Type = Type,
                Data = new SettingsDictionary(Data),
                ValueObj = ValueObj
            };
        }
    }
}
