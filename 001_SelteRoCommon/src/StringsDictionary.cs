using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SelteRo.Common
{
    /// <summary>
    /// The serialization constructor below is needed because Dictionary implements ISerializable,
    /// and binary deserialization calls that constructor.
    /// </summary>
    [Serializable]
    public class StringsDictionary : Dictionary<string, string>, IXmlSerializable
    {
        public StringsDictionary()
        {
        }

        public StringsDictionary(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #region IXmlSerializable Members

        /// <summary>
        /// Not implemented
        /// </summary>
        /// <returns>null</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Generates an object from its XML representation
        /// </summary>
        /// <param name="reader"><see cref="XmlReader"/> stream from which the object is deserialized</param>
        public void ReadXml(XmlReader reader)
        {
            // A self-closing root has no end tag to read, so the dictionary stays empty and the
            // reader moves past the element.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            // The root name is kept so the loop stops at this element's own end tag and not at a
            // nested one.
            string rootName = reader.Name;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == rootName)
                {
                    reader.ReadEndElement();
                    break;
                }
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // The key is the "key" attribute WriteXml writes; elements without one are
                    // keyed by their name.
                    var key = reader.GetAttribute("key") ?? reader.Name;

                    string value = System.Web.HttpUtility.HtmlDecode(reader.ReadString());

                    // Add throws on a duplicate key, so an element name repeated inside the root
                    // fails the whole read.
                    this.Add(key.Trim(), value.Trim());
                }
            }
        }

        /// <summary>
        /// Converts an object into its XML representation
        /// </summary>
        /// <param name="writer"><see cref="XmlWriter"/> stream to which the object is serialized</param>
        public void WriteXml(XmlWriter writer)
        {
            // Each entry is written as an item element carrying its key as an attribute and its
            // value as text.
            foreach (var key in this.Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteAttributeString("key", key);
                writer.WriteValue(this[key]);

                writer.WriteEndElement();
            }
        }

        #endregion

        public T GetValue<T>(string name, T defaultValue = default(T))
        {
            // A missing key returns the default without attempting any conversion.
            if (!ContainsKey(name)) return defaultValue;

            return ConvertUtils.Cast<T>(this[name], defaultValue, true);
        }
    }
}
