/*
 * Json.NET converter for ActionList<TInterface>. On read, it deserializes the JSON array as a
 * List<TConcrete> and wraps the items, cast to the interface, in a new ActionList. On write, it
 * passes the value back to the serializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common.Actions;
using Newtonsoft.Json;

namespace SelteRo.Common.Json.JsonNet
{
    public class ConcreteActionListTypeConverter<TInterface, TConcrete> : JsonConverter
        where TInterface : class, IActionInfoBase
        where TConcrete : TInterface
    {
        /// <summary>
        /// Only the exact closed type ActionList&lt;TInterface&gt; matches, not its subclasses.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(ActionList<TInterface>) == objectType;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            var actions = serializer.Deserialize<List<TConcrete>>(reader);
            return new ActionList<TInterface>(actions.Select(action => (TInterface) action));
        }

        public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
