/*
 * Newtonsoft calls ReadJson for each value declared as object, and ToObject walks the loaded token
 * tree recursively so nested objects and arrays follow the same rules. Options is read at every
 * object and array, and a null Options counts as every option off.
 */
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelteRo.Common;

namespace ElveZa.Lib.Helpers.Json.Converters
{
    /// <summary>
    /// Reads loosely typed JSON (values of type object) into plain .NET values: objects become
    /// dictionaries (a SettingsDictionary with ObjectToSettingsDictionary), arrays become an
    /// ArrayList (an object[] with ObjectToArray), and scalars their values.
    /// </summary>
    public class ObjectConverter : JsonConverter
    {
        public DeserializationOptions Options { get; set; }

        /// <summary>
        /// The converter only reads: with CanWrite false, Newtonsoft writes these values itself and
        /// never calls WriteJson.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(object);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // JToken.ReadFrom consumes the whole value at the reader's position and leaves the
            // reader after it, as a converter must.
            return ToObject(JToken.ReadFrom(reader));
        }

        private object ToObject(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    var dict = Options?.ObjectToSettingsDictionary == true
                        ? new SettingsDictionary()
                        : new System.Collections.Generic.Dictionary<string, object>();
                    foreach (var property in ((JObject) token).Properties())
                        dict[property.Name] = ToObject(property.Value);
                    return dict;
                case JTokenType.Array:
                    // Elements are converted before the container is chosen, so both forms hold
                    // the same values; e.g. [1,{"a":null}] gives 1 as a long and a dictionary with
                    // null under "a".
                    var items = token.Select(ToObject).ToArray();
                    return Options?.ObjectToArray == true ? (object) items : new ArrayList(items);
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    // Strings, numbers, booleans and dates come back as the reader parsed them
                    // into the JValue.
                    return ((JValue) token).Value;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
