/*
 * Json.NET converter that claims exactly the type TConcrete and reads it by deserializing as
 * TConcrete. Writing hands the value straight back to the serializer.
 */
using System;
using Newtonsoft.Json;

namespace SelteRo.Common.Json.JsonNet
{
    public class ConcreteTypeConverter<TConcrete> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TConcrete);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            return serializer.Deserialize<TConcrete>(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
