/*
 * Extends SerializationOptions with deserialization settings: two flags, an optional Json.NET
 * contract resolver, and date parsing that defaults to DateTime.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SelteRo.Common
{
    public class DeserializationOptions : SerializationOptions
    {
        public bool ObjectToSettingsDictionary { get; set; }
        public bool ObjectToArray { get; set; }
        public IContractResolver ContractResolver { get; set; }
        public DateParseHandling DateParseHandling { get; set; } = DateParseHandling.DateTime;
    }
}
