using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Config
{
    /// <summary>
    /// A text in several languages, by culture code ("en-US"); "default" holds the text for any
    /// other culture.
    /// </summary>
    public class LocalizedContent : Dictionary<string, string>
    {
        public LocalizedContent() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// The text of the culture, else of its language ("en"), else the default, else the first.
        /// </summary>
        public string Get(string cultureCode)
        {
            cultureCode = cultureCode ?? "";
            if (TryGetValue(cultureCode, out var text))
                return text;
            var language = cultureCode.Split('-')[0];
            if (language.Length > 0 && TryGetValue(language, out text))
                return text;
            if (TryGetValue("default", out text))
                return text;
            return Values.FirstOrDefault();
        }
    }
}
