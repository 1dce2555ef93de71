/*
 * Renames or drops JSON properties for Json.NET, per declaring type. It checks a map from each
 * type to member-name/JSON-name pairs as each property contract is built. Members that are not in
 * the map keep the default contract.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SelteRo.Common.Json
{
    public class DynamicMappingResolver : DefaultContractResolver
    {
        private Dictionary<Type, Dictionary<string, string>> memberNameToJsonNameMap;

        public DynamicMappingResolver(Dictionary<Type, Dictionary<string, string>> memberNameToJsonNameMap)
        {
            this.memberNameToJsonNameMap = memberNameToJsonNameMap;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var p = base.CreateProperty(member, memberSerialization);

            Dictionary<string, string> propertyMap;
            string mappedName;
            // The lookup uses member.DeclaringType, so an inherited member is found under its base
            // type's entry and not under the derived type's entry.
            if (memberNameToJsonNameMap.TryGetValue(member.DeclaringType, out propertyMap) &&
                propertyMap.TryGetValue(member.Name, out mappedName))
            {
                // A null or empty mapped name makes the method return null instead of a renamed
                // property.
                if (string.IsNullOrEmpty(mappedName))
                {
                    return null;
                }

                p.PropertyName = mappedName;
            }

            return p;
        }
    }
}
