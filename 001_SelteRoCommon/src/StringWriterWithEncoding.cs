using System.IO;
using System.Text;

namespace SelteRo.Common
{
    /// <summary>
    /// A string writer with Encoding
    /// </summary>
    /// <remarks>
    /// Normally a StringWriter always uses Encoding.UTF16 which has two implications.
    /// 
    /// 1) The XML sent back doesn't have an encoding of UTF8 or UTF16. Rather it has
    /// no encoding which in turn means the caller has to guess what it is. Most likely
    /// the encoding specified in the HTTP headers, which may or may not match what we
    /// return.
    /// 
    /// 2) Any serializers that work with a StringWriter will also create a UTF-16 XML document.
    /// UTF-16 is very inefficient for transports that typically are UTF-8 based. This class
    /// allows overriding the Encoding value to return whatever encoding is passed into the
    /// constructor.
    /// 
    /// Usage:
    /// 
    /// var builder = new StringBuilder();
    /// var writer = new StringWriterWithEncoding(builder, new UTF8Encoding(false));
    /// 
    /// 
    /// XmlDocument doc = new XmlDocument();
    /// doc.LoadXml(xml);
    /// 
    /// // use an indenting formatter
    /// doc.WriteTo( new XmlTextWriter(writer) { Formatting = Formatting.Indented });
    /// </remarks>
    public class StringWriterWithEncoding : StringWriter
    {
        /// <summary>
        /// Held only to report through the Encoding property; the text itself is still kept in the
        /// StringBuilder as .NET strings.
        /// </summary>
        private Encoding encoding;

        public StringWriterWithEncoding(StringBuilder builder, Encoding encoding)
            : base(builder)
        {
            this.encoding = encoding;
        }

        /// <summary>
        /// XML writers read this property to choose the encoding named in the declaration, so the
        /// declared encoding follows the value passed in rather than UTF-16. Passing null makes
        /// this property return null.
        /// </summary>
        public override Encoding Encoding
        {
            get { return encoding; }
        }
    }
}
