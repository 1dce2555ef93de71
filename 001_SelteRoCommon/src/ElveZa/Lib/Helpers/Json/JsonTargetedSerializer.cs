/*
 * Builds JSON text by reflection, with classes opting in per named target through
 * JsonTargetAttribute and properties through JsonTargetedPropertyAttribute; the target name "*"
 * instead takes every public property not marked ScriptIgnore or JsonIgnore. Serialize dispatches
 * on the value's shape: strings go to JsonUtil, dictionaries become objects, other enumerables
 * arrays, and single objects are written property by property in SerializeSingleItem. Each
 * property value returns through SerializeObject, which picks a target, a ToJson method or plain
 * serialization, and recurses. The class attribute and the property list for each type, target and
 * serialization context are computed once and kept in two static caches, each behind its own
 * reader-writer lock and shared by all instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using ElveZa.Lib.Helpers.Types.Extensions;
using SelteRo.Common.Json;

namespace ElveZa.Lib.Helpers.Json {

    [Obsolete("Switch to using DTOs and mappers pattern")]
    public class JsonTargetedSerializer {
        /// <summary>
        /// A struct with only field-backed properties compares by value, so two keys with the same
        /// type string, target name and context find the same cache entry.
        /// </summary>
        private struct JsonCacheKey {
            public string TypeStr { get; set; }
            public string TargetName { get; set; }
            public eSerializationContext SerializationContextName { get; set; }
        }

        /// <summary>
        /// Also stores null when no class attribute matches, so a type without a target is only
        /// reflected on once per key.
        /// </summary>
        private static Dictionary<JsonCacheKey, JsonTargetAttribute> _targets = new Dictionary<JsonCacheKey, JsonTargetAttribute>();
        private static ReaderWriterLockSlim _lockTargets = new ReaderWriterLockSlim();

        // json properties
        private struct JsonProperty {
            /// <summary>
            /// Attribute is the property attribute chosen for the target; under "*" it is null for
            /// properties that carry none.
            /// </summary>
            public PropertyInfo Property { get; set; }
            public JsonTargetedPropertyAttribute Attribute { get; set; }
        }

        /// <summary>
        /// The cached lists are returned to callers as they are, so they are shared and must not be
        /// changed.
        /// </summary>
        private static Dictionary<JsonCacheKey, List<JsonProperty>> _jsonProperties = new Dictionary<JsonCacheKey, List<JsonProperty>>();
        private static ReaderWriterLockSlim _lockJsonProperties = new ReaderWriterLockSlim();

        /// <summary>
        /// An empty sequence gives "[]", because the trailing-comma check then sees the opening
        /// bracket instead of a comma.
        /// </summary>
        public string SerializeArray(IEnumerable arr, string targetName) {
            var sb = new StringBuilder();
            sb.Append("[");
            foreach (var element in arr) {
                sb.AppendFormat("{0},", Serialize(element, targetName));
            }
            if (sb[sb.Length - 1] == ',') {
                sb.Remove(sb.Length - 1, 1);
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// The shorter overloads default attrs to null and the context to All before reaching the
        /// four-argument form.
        /// </summary>
        public string Serialize(object o, string targetName) {
            return Serialize(o, targetName, eSerializationContext.All);
        }

        public string Serialize(object o, string targetName, eSerializationContext serializationContext) {
            return Serialize(o, targetName, null, serializationContext);
        }

        public string Serialize(object o, string targetName, JsonTargetedPropertyAttribute attrs) {
            return Serialize(o, targetName, attrs, eSerializationContext.All);
        }

        public string Serialize(object o, string targetName, JsonTargetedPropertyAttribute attrs, eSerializationContext serializationContext) {
            // An ignored value yields an empty string, not "null", so the caller writes nothing
            // for it.
            if (attrs != null && attrs.Ignore) {
                return "";
            }
            // Strings are caught first because a string is also an IEnumerable of characters and
            // would otherwise be written as an array.
            if (o is string) {
                return ElveZa.Lib.Helpers.Json.JsonUtil.SerializeObject(o);
            }
            // Null also takes this path, and SerializeSingleItem writes it as "null".
            if (!(o is IEnumerable)) {
                return SerializeSingleItem(o, targetName, attrs, serializationContext);
            }
            var retVal = new StringBuilder();
            var dict = o as IDictionary;
            if (dict != null) {
                // Dictionary keys are lowercased only through the LowercaseNames switch of the
                // attrs passed in.
                var lowercase = attrs != null ? attrs.LowercaseNames : false;
                retVal.Append('{');
                foreach (var key in dict.Keys) {
                    var keyAsStr = key.ToString();
                    // Keys whose text is empty are dropped along with their values.
                    if (string.IsNullOrEmpty(keyAsStr))
                        continue;
                    if (lowercase) {
                        // Only the first character changes, so the key "UserId" becomes "userId".
                        keyAsStr = keyAsStr[0].ToString().ToLowerInvariant() + keyAsStr.Substring(1);
                    }
                    // The key text is written by the JavaScriptSerializer-based Serialize, while
                    // the value goes back through SerializeObject with the same target, attrs and
                    // context.
                    retVal.AppendFormat("{0}:{1},", ElveZa.Lib.Helpers.Json.JsonUtil.Serialize(keyAsStr), SerializeObject(dict[key], targetName, attrs, serializationContext));
                }
                // An empty dictionary ends with '{' here, so nothing is removed and the result is
                // "{}".
                if (retVal[retVal.Length - 1] == ',') {
                    retVal.Remove(retVal.Length - 1, 1);
                }
                retVal.Append('}');
            }
            else {
                // Every other enumerable becomes an array whose items are each written by
                // SerializeObject.
                retVal.Append('[');
                foreach (var item in (IEnumerable)o) {
                    retVal.AppendFormat("{0},", SerializeObject(item, targetName, attrs, serializationContext));
                }
                if (retVal[retVal.Length - 1] == ',') {
                    retVal.Remove(retVal.Length - 1, 1);
                }
                retVal.Append(']');
            }
            return retVal.ToString();
        }

        /// <summary>
        /// Unless the target is "*", the object's class must carry a matching JsonTargetAttribute,
        /// or an ArgumentException is thrown; under "*" the target may be null.
        /// </summary>
        private string SerializeSingleItem(object o, string targetName, JsonTargetedPropertyAttribute attrParent, eSerializationContext serializationContext) {
            if (o == null) {
                return "null";
            }
            var retVal = new StringBuilder();
            var type = o.GetType();
            var target = GetTarget(type, targetName, serializationContext);
            if (targetName != "*" && target == null) {
                throw new ArgumentException("Target " + targetName + " not found for JSON serialization");
            }
            retVal.Append('{');
            // Properties come in the cached order from GetJsonProperties.
            foreach (var prop in GetJsonProperties(type, targetName, serializationContext)) {
                var attr = prop.Attribute;
                // Under a named target, properties marked Ignore are still in the cached list
                // because they have an attribute, so they are left out here.
                if (attr != null && attr.Ignore) {
                    continue;
                }
                var pi = prop.Property;
                var name = attr?.Name ?? pi.Name;
                // Any one of three switches lowercases the first letter of the name: the class
                // target's Lowercase, this property's LowercaseNames, or the enclosing property's
                // LowercaseNames passed down as attrParent.
                if (target != null && target.Lowercase || attr != null && attr.LowercaseNames || attrParent != null && attrParent.LowercaseNames) {
                    name = name.LowerFirstCharacter();
                }
                retVal.AppendFormat("{0}:", ElveZa.Lib.Helpers.Json.JsonUtil.SerializeObject(name));
                var value = pi.GetValue(o, null);
                if (value == null) {
                    // A null value is never written as null here; the JSON of what the New
                    // extension returns for the declared property type is written in its place.
                    retVal.AppendFormat("{0},", ElveZa.Lib.Helpers.Json.JsonUtil.SerializeObject(pi.PropertyType.New()));
                    continue;
                }
                // The Lowercase switch comes before every other case: the value's string form is
                // lowercased and written as a JSON string, whatever the property type.
                if (attr != null && attr.Lowercase) {
                    retVal.AppendFormat("{0},", ElveZa.Lib.Helpers.Json.JsonUtil.SerializeObject(value.ToStringOrDefault("").ToLower()));
                }
                else if (value is IEnumerable && value.GetType() != typeof(string) && !(value is IDictionary)) {
                    // Enumerables other than strings and dictionaries are written inline as
                    // arrays; each item inherits this property's attribute, or the parent's when
                    // the property has none. Dictionaries fall through to the last branch.
                    retVal.Append('[');
                    foreach (var item in (value as IEnumerable)) {
                        retVal.AppendFormat("{0},", SerializeObject(item, targetName, attr ?? attrParent, serializationContext));
                    }
                    if (retVal[retVal.Length - 1] == ',') {
                        retVal.Remove(retVal.Length - 1, 1);
                    }
                    retVal.Append("],");
                }
                else if (pi.PropertyType.IsEnum) {
                    // The target's EnumAsString applies only to properties with no attribute. A
                    // property whose attribute leaves EnumAsString false is written as a number
                    // even when the class target has EnumAsString set.
                    if (attr != null && attr.EnumAsString || attr == null && target != null && target.EnumAsString) {
                        retVal.AppendFormat("{0},", ElveZa.Lib.Helpers.Json.JsonUtil.SerializeObject(value.ToString()));
                    }
                    else {
                        // Written as its number, whatever the enum's underlying type.
                        retVal.AppendFormat("{0},", ((Enum)value).ToString("D"));
                    }
                }
                else {
                    // Nested objects, dictionaries and plain values all go through
                    // SerializeObject, carrying this property's attribute or the parent's.
                    retVal.AppendFormat("{0},", SerializeObject(value, targetName, attr ?? attrParent, serializationContext));
                }
            }
            // If no property was written, the last character is '{' and the result is "{}".
            if (retVal[retVal.Length - 1] == ',') {
                retVal.Remove(retVal.Length - 1, 1);
            }
            retVal.Append('}');
            return retVal.ToString();
        }
        /// <summary>
        /// Defaults the serialization context to All.
        /// </summary>
        private string SerializeObject(object o, string targetName, JsonTargetedPropertyAttribute attrs) {
            return SerializeObject(o, targetName, attrs, eSerializationContext.All);
        }

        /// <summary>
        /// Picks a writer in a fixed order: a class with a matching target goes back through
        /// Serialize, then a ToJson method supplies the text, then reference types fall back to
        /// their properties, and everything else goes to JsonUtil.
        /// </summary>
        private string SerializeObject(object o, string targetName, JsonTargetedPropertyAttribute attrs, eSerializationContext serializationContext) {
            if (o == null) {
                return "null";
            }
            if (GetTarget(o.GetType(), targetName, serializationContext) != null) {
                return Serialize(o, targetName, attrs, serializationContext);
            }
            // The empty type array matches only a public ToJson with no parameters; its return
            // value is cast to string and inserted into the output unchanged.
            var method = o.GetType().GetMethod("ToJson", new Type[] {});
            if (method != null) {
                return (string)method.Invoke(o, null);
            }
            if (!((o is string) || o.GetType().IsValueType)) {
               // Reference types without a target or ToJson are serialized by all public
               // properties, honouring ScriptIgnore and JsonIgnore. A collection keeps the target
               // name, so its items are serialized by their own targets.
               return Serialize(o, o is IEnumerable ? targetName : "*", attrs, serializationContext);
            }
            // Strings and value types, such as numbers, dates and enums, are written by Json.NET's
            // default settings, so enums in this path come out as numbers.
            return ElveZa.Lib.Helpers.Json.JsonUtil.SerializeObject(o);
        }

        /// <summary>
        /// Only attributes declared on the type itself count, because inherit is false. The first
        /// JsonTargetAttribute whose Name is empty or equals targetName, ignoring case, is taken,
        /// so an unnamed attribute matches every target.
        /// </summary>
        private static JsonTargetAttribute GetTarget(Type type, string targetName, eSerializationContext serializationContext) {
            var cacheKey = new JsonCacheKey { TypeStr = type.ToString(), TargetName = targetName, SerializationContextName = serializationContext };
            _lockTargets.EnterReadLock();
            try {
                if (_targets.ContainsKey(cacheKey)) {
                    return _targets[cacheKey];
                }
            }
            finally {
                _lockTargets.ExitReadLock();
            }
            // The read lock is released before the write lock is taken, because
            // ReaderWriterLockSlim does not allow entering a write lock while holding a read lock
            // under its default recursion policy. Two threads that both miss compute the same
            // attribute, and the second simply overwrites the first.
            _lockTargets.EnterWriteLock();
            try {
                _targets[cacheKey] = type.GetCustomAttributes(false).FirstOrDefault(x =>
                    x is JsonTargetAttribute && (string.IsNullOrEmpty(((JsonTargetAttribute)x).Name)
                    || ((JsonTargetAttribute)x).Name.Equals(targetName, StringComparison.OrdinalIgnoreCase))) as JsonTargetAttribute;
                return _targets[cacheKey];
            }
            finally {
                _lockTargets.ExitWriteLock();
            }
        }

        /// <summary>
        /// Uses the same read-then-write locking as GetTarget, storing the list under the write
        /// lock.
        /// </summary>
        private static List<JsonProperty> GetJsonProperties(Type type, string targetName, eSerializationContext serializationContext) {
			var cacheKey = new JsonCacheKey() { TypeStr = type.ToString(), TargetName = targetName, SerializationContextName = serializationContext };
            _lockJsonProperties.EnterReadLock();
            try {
                if (_jsonProperties.ContainsKey(cacheKey)) {
                    return _jsonProperties[cacheKey];
                }
            }
            finally {
                _lockJsonProperties.ExitReadLock();
            }
            _lockJsonProperties.EnterWriteLock();
            try {
                var retVal = new List<JsonProperty>();
                // Public instance properties, including inherited ones, are the starting set.
                IEnumerable<PropertyInfo> srcProps = type.GetProperties(BindingFlags.Instance | BindingFlags.Public);
				// Under a named target, only properties with a JsonTargetedPropertyAttribute for
				// any target are considered; the target match comes later.
				if (targetName != "*") {
					srcProps = srcProps.Where(x => Attribute.IsDefined(x, typeof(JsonTargetedPropertyAttribute)));
				}
                foreach (var prop in srcProps) {
                    if (targetName == "*") {
                        // Under "*", inherited ScriptIgnore or JsonIgnore attributes also exclude
                        // a property, because inherit is true here.
                        var ignored = prop.GetCustomAttributes(true).FirstOrDefault(x => x is ScriptIgnoreAttribute || x is JsonIgnoreAttribute);
                        if (ignored != null) {
                            continue;
                        }
                    }
                    var attr = GetAttribute(prop, targetName);
                    // A property whose attributes all name other targets is dropped under a named
                    // target.
                    if (targetName != "*" && attr == null) {
                        continue;
                    }
                    var isSerializationContextUsed = prop.GetCustomAttributes(false)
                        .Any(x => x is JsonSerializationContextAttribute);
                    var serializationContextAttr = GetSerializationContextAttribute(prop, targetName, serializationContext);
                    // A property carrying any JsonSerializationContextAttribute is kept only when
                    // the requested context is All or one of its context attributes names exactly
                    // that context. A property without one is kept in every context.
                    if (isSerializationContextUsed && serializationContext != eSerializationContext.All && serializationContextAttr == null) {
                        continue;
                    }
                    retVal.Add(new JsonProperty { Attribute = attr, Property = prop });
                }
                // An empty list is cached too, so a type with no matching properties is not
                // reflected on again.
                _jsonProperties[cacheKey] = retVal;
                return _jsonProperties[cacheKey];
            }
            finally {
                _lockJsonProperties.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns the first property attribute, in reflection order, whose For is empty or equals
        /// targetName ignoring case; null if none matches.
        /// </summary>
        private static JsonTargetedPropertyAttribute GetAttribute(PropertyInfo prop, string targetName) {
            return prop.GetCustomAttributes(false).FirstOrDefault(x =>
            {
                var attrX = x as JsonTargetedPropertyAttribute;
                return attrX != null && (string.IsNullOrEmpty(attrX.For) || attrX.For.Equals(targetName, StringComparison.OrdinalIgnoreCase));
            }) as JsonTargetedPropertyAttribute;
        }

        /// <summary>
        /// Returns the property's context attribute for exactly the requested context, or null.
        /// </summary>
        private static JsonSerializationContextAttribute GetSerializationContextAttribute(PropertyInfo prop, string targetName,
            eSerializationContext serializationContext) {
            return prop.GetCustomAttributes(false).FirstOrDefault(x =>
            {
                var attrX = x as JsonSerializationContextAttribute;
                return attrX != null && attrX.SerializationContext == serializationContext;
            }) as JsonSerializationContextAttribute;
        }
    }
}
