/*
 * Builds JSON text by hand, driven by attributes. A class opts in to a named target with
 * JsonTargetAttribute, and its properties opt in with JsonPropertyAttribute; the target "*" writes
 * every public instance property not marked ScriptIgnore. Serialize turns dictionaries into
 * objects, other enumerables into arrays, and anything else into one object through
 * SerializeSingleItem, which calls SerializeObject for nested values. SerializeObject chooses
 * between a target, a ToJson method, the "*" fallback and JsonUtil. Target lookups and property
 * lists are cached in static dictionaries shared by all instances, each behind its own
 * reader-writer lock.
 */
using System;
using ElveZa.Lib.Helpers.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace SelteRo.Common.Json
{
    public class JsonSerializer
    {
        /// <summary>
        /// Key for both caches. As a struct it compares and hashes by field values, so the same
        /// type name, target and context find the same entry.
        /// </summary>
        private struct JsonCacheKey
        {
            public string TypeStr { get; set; }
            public string TargetName { get; set; }
            public eSerializationContext SerializationContextName { get; set; }
        }

        /// <summary>
        /// A property paired with the JsonPropertyAttribute chosen for the target. Under "*" the
        /// attribute is null when the property has none.
        /// </summary>
        private struct JsonProperty
        {
            public PropertyInfo Property { get; set; }
            public JsonPropertyAttribute Attribute { get; set; }
        }

        /// <summary>
        /// Null is stored too when a type has no matching target, so a failed lookup is not
        /// repeated.
        /// </summary>
        static Dictionary<JsonCacheKey, JsonTargetAttribute> _targets = new Dictionary<JsonCacheKey, JsonTargetAttribute>();
        static ReaderWriterLockSlim _lockTargets = new ReaderWriterLockSlim();
        static Dictionary<JsonCacheKey, List<JsonProperty>> _jsonProperties = new Dictionary<JsonCacheKey, List<JsonProperty>>();
        static ReaderWriterLockSlim _lockJsonProperties = new ReaderWriterLockSlim();

        /// <summary>
        /// Joins each item's Serialize output with commas and drops the last comma. For an empty
        /// sequence the check sees "[", so nothing is removed and the result is "[]".
        /// </summary>
        public string SerializeArray(IEnumerable arr, string targetName)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("[");
            foreach (object o in arr)
            {
                sb.AppendFormat("{0},", Serialize(o, targetName));
            }

            if (sb[sb.Length - 1] == ',')
                sb.Remove(sb.Length - 1, 1);

            sb.Append("]");
            return sb.ToString();
        }

        public string Serialize(object o, string targetName)
        {
            return Serialize(o, targetName, eSerializationContext.All);
        }

        public string Serialize(object o, string targetName, eSerializationContext serializationContext)
        {
            return Serialize(o, targetName, null, serializationContext);
        }

        public string Serialize(object o, string targetName, JsonPropertyAttribute attrs)
        {
            return Serialize(o, targetName, attrs, eSerializationContext.All);
        }

        /// <summary>
        /// An Ignore attribute yields an empty string. A value that is not enumerable is written as
        /// one object, a dictionary as an object keyed by its entries, and any other enumerable as
        /// an array.
        /// </summary>
        public string Serialize(object o, string targetName, JsonPropertyAttribute attrs, eSerializationContext serializationContext)
        {
            if (attrs != null && attrs.Ignore)
                return "";

            if (!(o is IEnumerable))
                return SerializeSingleItem(o, targetName, attrs, serializationContext);

            StringBuilder sb = new StringBuilder();

            if (o is IDictionary dict)
            {
                var lower = (attrs != null && attrs.LowercaseNames);
                sb.Append('{');

                foreach (var key in dict.Keys)
                {
                    var keyName = key.ToString();
                    // Keys with empty text are dropped, which also keeps keyName[0] from failing.
                    // LowercaseNames lowers only the first letter, so "FirstName" becomes
                    // "firstName".
                    if (string.IsNullOrEmpty(keyName))
                        continue;
                    
                    if (lower)
                        keyName = keyName[0].ToString().ToLowerInvariant() + keyName.Substring(1);

                    sb.AppendFormat("{0}:{1},", JsonUtil.Serialize(keyName), SerializeObject(dict[key], targetName, attrs, serializationContext));
                }
                if (sb[sb.Length - 1] == ',')
                    sb.Remove(sb.Length - 1, 1);

                sb.Append('}');

                return sb.ToString();
            }

            sb.Append('[');
            foreach (object item in (IEnumerable) o)
            {
                sb.AppendFormat("{0},", SerializeObject(item, targetName, attrs, serializationContext));
            }

            if (sb[sb.Length - 1] == ',')
                sb.Remove(sb.Length - 1, 1);

            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Writes one object from the cached property list for its type, target and context. Unless
        /// the target is "*", the type must carry a matching JsonTargetAttribute, or an
        /// ArgumentException is thrown. When no properties are written, the result is "{}".
        /// </summary>
        string SerializeSingleItem(object o, string targetName, JsonPropertyAttribute attrParent, eSerializationContext serializationContext)
        {
            if (o == null)
                return "null";

            StringBuilder sb = new StringBuilder();
            Type type = o.GetType();
            var lower = false;
            var target = GetTarget(type, targetName, serializationContext);
            if (targetName != "*" && target == null)
                throw new ArgumentException("Target " + targetName + " not found for JSON serialization");

            sb.Append('{');
            var jsonProperties = GetJsonProperties(type, targetName, serializationContext);

            foreach (JsonProperty p in jsonProperties)
            {
                var attr = p.Attribute;
                if (attr != null && attr.Ignore)
                    continue;

                PropertyInfo prop = p.Property;

                // The attribute's Name overrides the property name. Its first letter is lowered
                // when the target sets Lowercase, or when LowercaseNames is set on this property
                // or on the parent's attribute.
                string propName = attr != null && attr.Name != null ? attr.Name : prop.Name;
                lower = target != null && target.Lowercase;

                if (lower || (attr != null && attr.LowercaseNames) || (attrParent != null && attrParent.LowercaseNames))
                    propName = Strings.StringUtils.LowerFirstCharacter(propName);

                sb.AppendFormat("{0}:", JsonUtil.SerializeObject(propName, false));

                object val = prop.GetValue(o, null);

                // The checks run in order: null, then Lowercase (which writes any value as its
                // lowered string), then collections other than strings and dictionaries, then
                // enums, then everything else through SerializeObject.
                if (val == null)
                    sb.AppendFormat("{0},", JsonUtil.SerializeObject(ConvertUtils.GetDefault(prop.PropertyType), false));
                else if (attr != null && attr.Lowercase == true)
                    sb.AppendFormat("{0},", JsonUtil.SerializeObject(ConvertUtils.ToStringOrDefault(val,"").ToLower(), false));
                else if (val is IEnumerable && val.GetType() != typeof(string) && !(val is IDictionary))
                {
                    // Items inherit this property's attribute, or the parent's when it has none. A
                    // dictionary skips this branch and reaches SerializeObject, which writes it as
                    // an object.
                    sb.Append('[');
                    foreach (var v in (IEnumerable)val)
                        sb.AppendFormat("{0},", SerializeObject(v, targetName, attr != null ? attr : attrParent, serializationContext));

                    if (sb[sb.Length - 1] == ',')
                        sb.Remove(sb.Length - 1, 1);
                    sb.Append("],");
                }
                else if (prop.PropertyType.IsEnum)
                {
                    // An attribute with EnumAsString set to false overrides the target's setting.
                    // Without string output the value is cast to int, so a member defined as 2
                    // writes 2.
                    if ((attr != null && attr.EnumAsString) || (attr == null && target != null && target.EnumAsString))
                        sb.AppendFormat("{0},", JsonUtil.SerializeObject(val.ToString(), false));
                    else
                        sb.AppendFormat("{0},", ((int)val).ToString());
                }
                else
                {
                    sb.AppendFormat("{0},", SerializeObject(val, targetName, attr != null ? attr : attrParent, serializationContext));
                }
            }

            if (sb[sb.Length - 1] == ',')
                sb.Remove(sb.Length - 1, 1);

            sb.Append('}');
            return sb.ToString();
        }

        string SerializeObject(object o, string targetName, JsonPropertyAttribute attrs)
        {
            return SerializeObject(o, targetName, attrs, eSerializationContext.All);
        }

        /// <summary>
        /// A type with a matching target goes back through Serialize. A public parameterless ToJson
        /// method supplies its own text. Other reference types, except string, are written under
        /// "*", and strings and value types go to JsonUtil.
        /// </summary>
        string SerializeObject(object o, string targetName, JsonPropertyAttribute attrs, eSerializationContext serializationContext)
        {
            if (o == null)
                return "null";

            if (GetTarget(o.GetType(), targetName, serializationContext) != null)
                return Serialize(o, targetName, attrs, serializationContext);

            MethodInfo method = o.GetType().GetMethod("ToJson", Type.EmptyTypes);
            if (method != null)
                return (string)method.Invoke(o, null);

            if (!(o is string) && !o.GetType().IsValueType)
                return Serialize(o, "*", attrs, serializationContext);

            return JsonUtil.SerializeObject(o, false);
        }

        private static JsonTargetAttribute GetTarget(Type type, string targetName)
        {
            return GetTarget(type, targetName, eSerializationContext.All);
        }
        
        /// <summary>
        /// Checks the cache under the read lock, releases it, then computes and stores the value
        /// under the write lock. The two locks must not nest, because ReaderWriterLockSlim by
        /// default will not upgrade a held read lock. Two threads that miss together both compute
        /// the same value.
        /// </summary>
        private static JsonTargetAttribute GetTarget(Type type, string targetName, eSerializationContext serializationContext)
        {
            var key = new JsonCacheKey { TypeStr = type.ToString(), TargetName = targetName, SerializationContextName = serializationContext };

            _lockTargets.EnterReadLock();
            try
            {
                if (_targets.ContainsKey(key))
                    return _targets[key];
            }
            finally
            {
                _lockTargets.ExitReadLock();
            }

            _lockTargets.EnterWriteLock();
            try
            {
                // Only attributes declared on the type itself count, since inherit is false. An
                // empty Name matches every target, and any other name matches ignoring case.
                _targets[key] = (JsonTargetAttribute)type.GetCustomAttributes(false).FirstOrDefault(x => x is JsonTargetAttribute &&
                    (string.IsNullOrEmpty(((JsonTargetAttribute)x).Name) || ((JsonTargetAttribute)x).Name.Equals(targetName, StringComparison.OrdinalIgnoreCase)));
                return _targets[key];
            }
            finally
            {
                _lockTargets.ExitWriteLock();
            }
        }
        
        private static List<JsonProperty> GetJsonProperties(Type type, string targetName)
        {
            return GetJsonProperties(type, targetName, eSerializationContext.All);
        }
        
        /// <summary>
        /// Under "*" it takes every public instance property except those marked ScriptIgnore.
        /// Under a named target it takes only properties whose JsonPropertyAttribute has an empty
        /// For or one that names the target. It uses the same read-then-write locking as GetTarget.
        /// </summary>
        private static List<JsonProperty> GetJsonProperties(Type type, string targetName, eSerializationContext serializationContext)
        {
            var key = new JsonCacheKey {TypeStr = type.ToString(), TargetName = targetName, SerializationContextName = serializationContext};
            _lockJsonProperties.EnterReadLock();
            try
            {
                if (_jsonProperties.ContainsKey(key))
                    return _jsonProperties[key];
            }
            finally
            {
                _lockJsonProperties.ExitReadLock();
            }
            
            _lockJsonProperties.EnterWriteLock();
            try
            {
                List<JsonProperty> res = new List<JsonProperty>();

                IEnumerable<PropertyInfo> properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
                if (targetName != "*")
                    properties = properties.Where(x => Attribute.IsDefined(x, typeof(JsonPropertyAttribute)));

                foreach (PropertyInfo prop in properties)
                {
                    if (targetName == "*" && prop.GetCustomAttributes(true).FirstOrDefault(x => x is System.Web.Script.Serialization.ScriptIgnoreAttribute) != null)
                        continue;

                    JsonPropertyAttribute attr = GetAttribute(prop, targetName);

                    // Reached when every JsonPropertyAttribute on the property is scoped by For to
                    // other targets.
                    if (targetName != "*" && attr == null)
                        continue;

                    bool hasSerContextAttr = prop.GetCustomAttributes(false).Any(x => x is JsonSerializationContextAttribute);
                    JsonSerializationContextAttribute attrSerCtx = GetSerializationContextAttribute(prop, targetName, serializationContext);

                    // A property tagged only with context A is skipped when serializing for B, and
                    // written for A and for All. Untagged properties pass this check.
                    if (hasSerContextAttr && serializationContext != eSerializationContext.All && attrSerCtx == null)
                        continue;

                    res.Add(new JsonProperty { Attribute = attr, Property = prop });
                }

                _jsonProperties[key] = res;

                return _jsonProperties[key];
            }
            finally
            {
                _lockJsonProperties.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns a JsonPropertyAttribute whose For is empty or equals the target ignoring case,
        /// or null when none applies.
        /// </summary>
        private static JsonPropertyAttribute GetAttribute(PropertyInfo prop, string targetName)
        {
            return (JsonPropertyAttribute)prop.GetCustomAttributes(false).FirstOrDefault(x =>
            {
                JsonPropertyAttribute v = x as JsonPropertyAttribute;
                return v != null && (string.IsNullOrEmpty(v.For) || v.For.Equals(targetName, StringComparison.OrdinalIgnoreCase));
            });
        }

        private static JsonSerializationContextAttribute GetSerializationContextAttribute(PropertyInfo prop, string targetName, eSerializationContext serializationContext)
        {
            return (JsonSerializationContextAttribute)prop.GetCustomAttributes(false).FirstOrDefault(x =>
            {
                JsonSerializationContextAttribute v = x as JsonSerializationContextAttribute;
                return v != null && v.SerializationContext == serializationContext;
            });
        }
    }
}
