using System.Collections.Generic;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace SelteRo.Common.Orm.ScaleConfig
{
    /// <summary>
    /// Special setting that allows configuring a list of objects
    /// </summary>
    public class ObjectList<T> : SettingBase<T>
    {
        public ObjectList()
        {
        }

        /// <summary>
        /// The actual list of items
        /// </summary>
        public List<T> List { get; set; }


        /// <summary>
        /// The value should be stored as object, so we can still access the internal objects. Only when we save the configuration, we will output this object as Xml/Json
        /// </summary>
        [JsonIgnore]
        [ScriptIgnore]
        public override object ValueObj
        {
            // Each read re-serializes List. Each write replaces List, falling back to "[]" for the
            // deserialization.
            get => JsonUtil.Serialize(List);
            set => List = JsonUtil.Deserialize<List<T>>(ConvertUtils.ToStringOrDefault(value, "[]"));
        }

        /// <summary>
        /// Serialize the data
        /// </summary>
        public override void SerializeIn(System.Xml.XmlWriter Writer)
        {
            var xmlSerialize = new System.Xml.Serialization.XmlSerializer(typeof(T));
            // Name becomes the wrapper element, so it must be a valid XML name.
            Writer.WriteStartElement(Name);
            // The empty namespace set stops XmlSerializer from adding xmlns:xsi and xmlns:xsd to
            // every item element.
            var ns = new System.Xml.Serialization.XmlSerializerNamespaces(new[] { System.Xml.XmlQualifiedName.Empty });
            foreach (var item in List ?? new List<T>())
                xmlSerialize.Serialize(Writer, item, ns);
            Writer.WriteEndElement();
        }
    }
}
