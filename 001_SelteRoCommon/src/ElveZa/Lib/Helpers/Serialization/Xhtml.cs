using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace ElveZa.Lib.Helpers.Serialization
{
    /// <summary>
    /// A string writer that declares UTF-8, the encoding XHTML output is written in.
    /// </summary>
    public class XhtmlStringWriter : StringWriter
    {
        public XhtmlStringWriter(StringBuilder sb) : base(sb)
        {
        }

        public override Encoding Encoding => Encoding.UTF8;
    }

    /// <summary>
    /// Writes XML as browsers read XHTML: elements that cannot be empty in HTML, such as div or
    /// script, always get their end tag; only void elements (br, img, ...) are closed as "/>".
    /// No XML declaration is written.
    /// </summary>
    public class XhtmlTextWriter : XmlTextWriter
    {
        private static readonly HashSet<string> VoidElements = new HashSet<string>
        {
            "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr"
        };

        private readonly Stack<string> elements = new Stack<string>();

        public XhtmlTextWriter(TextWriter writer) : base(writer)
        {
        }

        public override void WriteStartDocument()
        {
        }

        public override void WriteStartDocument(bool standalone)
        {
        }

        public override void WriteStartElement(string prefix, string localName, string ns)
        {
            elements.Push(localName);
            base.WriteStartElement(prefix, localName, ns);
        }

        public override void WriteEndElement()
        {
            var name = elements.Count > 0 ? elements.Pop() : null;
            if (name != null && VoidElements.Contains(name.ToLowerInvariant()))
                base.WriteEndElement();
            else
                base.WriteFullEndElement();
        }

        public override void WriteFullEndElement()
        {
            if (elements.Count > 0)
                elements.Pop();
            base.WriteFullEndElement();
        }
    }
}
