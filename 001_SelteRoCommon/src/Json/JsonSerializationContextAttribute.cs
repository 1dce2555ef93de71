/*
 * Tags a property with serialization contexts. When serializing for a specific context,
 * JsonSerializer skips a tagged property that has no tag matching that context.
 */
using System;
using ElveZa.Lib.Helpers.Json;

namespace SelteRo.Common.Json
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class JsonSerializationContextAttribute : Attribute
    {
        public eSerializationContext SerializationContext { get; set; }

        public JsonSerializationContextAttribute(eSerializationContext serializationContext)
        {
            SerializationContext = serializationContext;
        }
    }
}
