/*
 * Keeps a named setting as a string column with the type name that value should be read back as,
 * converting between the stored string and a typed object. The two value properties update each
 * other, so either side can be set. Save stamps the current user and time before the base save
 * writes the row.
 */
using System;
using System.Linq;
using System.Transactions;
using SelteRo.Common.Orm.ActiveTable;
using SelteRo.Common.Json;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;

namespace SelteRo.Common.Orm.TypeSettings
{
    public abstract class TypedSetting<T> : ActiveTableBase<T>
        where T : TypedSetting<T>
    {
        /// <summary>
        ///     Unique identifier
        /// </summary>
        [PrimaryKey(true)]
        [JsonProperty(LowercaseNames = true)]
        public int Id { get; set; }

        /// <summary>
        ///     Setting name
        /// </summary>
        [Field]
        [JsonProperty(LowercaseNames = true, For = "frontend")]
        public string Name { get; set; }

        /// <summary>
        ///     Type name of this setting
        /// </summary>
        [Field]
        [JsonProperty(LowercaseNames = true)]
        public string ValueType { get; set; }

        private string _ValueToString { get; set; }
        private object _Value { get; set; }

        /// <summary>
        ///     Value as string
        /// </summary>
        [Field(Name = "Value")]
        [JsonProperty(Ignore = true)]
        public string ValueToString
        {
            get => _ValueToString;
            set
            {
                _ValueToString = value;

                // The conversion reads ValueType, so ValueType must already name a resolvable type
                // when this setter runs; that type's default value is the fallback.
                _Value = ConvertUtils.Cast(value,
                    Type.GetType(ValueType),
                    ConvertUtils.GetDefault(Type.GetType(ValueType)),
                    true);
            }
        }

        /// <summary>
        ///     Actual value
        /// </summary>
        [JsonProperty(LowercaseNames = true, For = "frontend")]
        public object Value
        {
            get => _Value;
            set
            {
                _Value = value;
                // A null value is stored as a null string.
                _ValueToString = value?.ToString();
                // ValueType is only filled when it is still empty, so the first value fixes the
                // type: assigning 5 and then "x" keeps System.Int32.
                ValueType = ValueType ?? value?.GetType().FullName;
            }
        }

        /// <summary>
        ///     The user id who last modified this type
        /// </summary>
        [Field]
        [JsonProperty(LowercaseNames = true)]
        public int? LastModifiedBy { get; set; }

        /// <summary>
        ///     Last Modified date
        /// </summary>
        [Field]
        [JsonProperty(LowercaseNames = true)]
        public DateTimeOffset LastModifiedDate { get; set; }

        public override void Save()
        {
            var currentUserId = UserController.Instance.GetCurrentUserInfo().UserID;
            // A current user id of -1 is recorded as no user (null).
            if (currentUserId == -1)
                LastModifiedBy = null;
            else
                LastModifiedBy = currentUserId;

            // Both stamps are set before base.Save so they are written with the row.
            LastModifiedDate = DateTimeOffset.Now;

            base.Save();
        }
    }
}
