/*
 * Json.NET converter that reads a JSON array as a List<TConcrete> and converts it into a
 * List<TInterface>. Writing passes the value straight back to the serializer.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelteRo.Common.Json.JsonNet
{
    public class ConcreteListTypeConverter<TInterface, TConcrete> : JsonConverter
        where TConcrete: TInterface
    {
        public override bool CanConvert(Type objectType)
        {
            // Any type assignable to IList<TInterface> is accepted, yet ReadJson returns a
            // List<TInterface> in every case.
            return typeof(IList<TInterface>).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            var lst = serializer.Deserialize<List<TConcrete>>(reader);
            return lst.ConvertAll(item => (TInterface)item);
        }

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
