using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SelteRo.Common
{
    /// <summary>
    /// An extension object for XSL templates: localized texts and tokens.
    /// </summary>
    public class XslUtils
    {
        private readonly Dictionary<string, object> localization;

        /// <summary>
        /// Texts from a .resx file: the value of each data entry by its name.
        /// </summary>
        public XslUtils(string localeFile)
        {
            localization = File.Exists(localeFile)
                ? XDocument.Load(localeFile).Root.Elements("data").ToDictionary(x => (string) x.Attribute("name"), x => (object) (string) x.Element("value"))
                : new Dictionary<string, object>();
        }

        public XslUtils(Dictionary<string, object> localization)
        {
            this.localization = localization ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// The localized text of the key, or the key itself when there is none.
        /// </summary>
        public string Localize(string key)
        {
            return localization.TryGetValue(key, out var value) && value != null ? value.ToString() : key;
        }

        public virtual string Tokenize(string content)
        {
            return TokenUtil.Tokenize(content);
        }
    }
}
