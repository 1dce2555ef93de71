using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelteRo.Common
{
    public class SerializationOptions
    {
        public bool CamelCase { get; set; }
        public bool AddNonPublic { get; set; }
        public bool EscapeHtmlCharactersInStringValues { get; set; }
        public bool EscapeAllNonAsciiCharactersInStringValues { get; set; }
        public bool IgnoreNullValues { get; set; }

        /// <summary>
        /// Enums are written as their names unless this is set.
        /// </summary>
        public bool DisableEnumAsString { get; set; }

        /// <summary>
        /// The same setting seen from the other side: false writes enums as numbers.
        /// </summary>
        public bool EnumAsString
        {
            get => !DisableEnumAsString;
            set => DisableEnumAsString = !value;
        }

        public IEnumerable<JsonConverter> AdditionalConverters { get; set; }
        public TypeNameHandling TypeNameHandling { get; set; } = TypeNameHandling.None;
    }
}
