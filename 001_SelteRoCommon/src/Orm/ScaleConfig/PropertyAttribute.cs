using System;

namespace SelteRo.Common.Orm.ScaleConfig
{
    /// <summary>
    /// All options are optional: an unset Default is null, and IsJson and Importable are false.
    /// </summary>
    [Serializable]
    public class PropertyAttribute : Attribute
    {
        public PropertyAttribute()
        {
        }

        /// <summary>
        /// Value which will be used in case that particular property is empty/null. This value will not be used if fields are inherited, since the actual value might be loaded from a different configuration source
        /// </summary>
        public object Default { get; set; }

        /// <summary>
        /// Allow scaleconfig to serialize this property value, as json string
        /// </summary>
        public bool IsJson { get; set; }

        /// <summary>
        /// Indicate if this property can be Imported/Exported
        /// </summary>
        public bool Importable { get; set; }
    }
}
