/*
 * Persists an action in the SelteRo_Actions table, storing its free-form Metadata dictionary as a
 * JSON text column. It also keeps a reference count, so deleting an action shared by several
 * owners lowers the count and saves until only the last reference remains.
 */
using SelteRo.Common.Orm.ActiveTable;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace SelteRo.Common.Actions
{
    [Table("SelteRo_Actions")]
    public abstract class CommonActionInfoBase<T> : ActionInfoBase<T>, ICommonActionInfoBase where T : IActionInfoBase
    {
        public CommonActionInfoBase()
            : base()
        {
            Metadata = new SettingsDictionary();
        }

        [Field()] public string ActionErrorMessage { get; set; }

        [Field()]
        [JsonIgnore]
        [ScriptIgnore]
        public string MetadataJson
        {
            get => JsonUtil.SerializeObject(Metadata, false);
            // Blank or whitespace column values are deserialized as "{}", an empty object, rather
            // than passed through as they are.
            set =>
                Metadata = JsonUtil.DeserializeObject<SettingsDictionary>(string.IsNullOrWhiteSpace(value) ? "{}" : value);
        }

        public SettingsDictionary Metadata { get; set; }

        [Field]
        [ScriptIgnore]
        [XmlIgnore()] [JsonIgnore]
        public int RefCount { get; set; } = 1;

        /// <summary>
        /// Example: with RefCount 3, Delete saves RefCount 2 and keeps the row, and only at
        /// RefCount 1 or less does the base delete run.
        /// </summary>
        public override void Delete()
        {
            // Ref counting makes sure that even when someone changes 1 object multiple actions are still attached to it
            if (RefCount > 1)
            {
                RefCount--;
                Save();
            }
            else
            {
                base.Delete();
            }
        }
    }
}
