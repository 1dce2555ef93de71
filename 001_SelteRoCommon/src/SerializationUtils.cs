/*
 * Provides static helpers that wrap objects as Base64-encoded JSON and unwrap them, choose field
 * names and values from context entities, build equality criteria, test file names and map
 * separator names to characters. The methods share no state and can be called in any order; only
 * GetValue and GetCriteria rely on the token machinery, through TokenUtil and ActionContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SelteRo.Common.Actions;
using Newtonsoft.Json;
using ElveZa.Lib.Helpers.Types.Extensions;
using SelteRo.Common.Criteria;
using ElveZa.Logging;

namespace SelteRo.Common
{
    public static class SerializationUtils
    {
        /// <summary>
        /// The JSON text is encoded as UTF-8 and then Base64, so DeserializeObject must undo both
        /// steps in reverse order.
        /// </summary>
        public static string SerializeObject<T>(T obj)
        {
            string json = JsonConvert.SerializeObject(obj);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }

        public static T DeserializeObject<T>(string serializationString)
        {
            // Input that is not valid Base64, such as plain JSON, makes Convert.FromBase64String
            // throw a FormatException.
            byte[] serializedData = Convert.FromBase64String(serializationString);
            string json = Encoding.UTF8.GetString(serializedData);
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static IEnumerable<string> GetFieldNames(IDictionary<string, string> fields, ContextCollection entities, bool includeAllFields)
        {
            // When includeAllFields is false, the names come only from the keys of fields, and
            // entities is not read.
            if (!includeAllFields) return fields.Keys;

            // Property names that start with a double underscore are dropped; for example "__id"
            // is excluded and "Title" is kept.
            return entities.Properties.Select(x => x.Name)
                .Where(x => !x.StartsWith("__"));
        }

        public static string GetValue(IDictionary<string, string> fields, ContextEntity entity, string fieldName, bool includeAllFields)
        {
            if (includeAllFields)
            {
                // A field the entity lacks yields an empty string rather than an exception.
                if (!entity.Fields.ContainsKey(fieldName)) return "";
                return entity.Fields[fieldName].ValueObj.ToStringOrDefault("");
            }

            // The template fields[fieldName] has its tokens filled from the entity's fields, keyed
            // case-insensitively by Id or by Name when Id is null. A missing fieldName throws
            // KeyNotFoundException, and two fields that share a key make ToDictionary throw.
            return TokenUtil.TokenizeWithCollection(fields[fieldName], entity.Fields
                    .ToDictionary(x => x.Value.Id ?? x.Value.Name, x => (object) x.Value.ToStringOrDefault(""),
                        StringComparer.OrdinalIgnoreCase),
                TokenUtil.eTokenContext.Plain, false
            );
        }

        public static bool IsValidFilename(string testName)
        {
            // The character class is built from every character Path.GetInvalidFileNameChars
            // returns, and it is rebuilt on each call.
            Regex containsABadCharacter = new Regex("[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]");
            if (containsABadCharacter.IsMatch(testName))
            {
                return false;
            }
            // file is valid
            return true;
        }


        /// <summary>
        /// Each entry becomes one Eq on its key, with the value token-expanded through the context,
        /// and all of them are joined under one And. An empty dictionary yields an And with no
        /// restrictions.
        /// </summary>
        public static And GetCriteria(IDictionary<string, string> criteria, ActionContext context)
        {
            var crits = new And();

            foreach (var crit in criteria)
            {
                crits.Restrictions.Add(
                    new Eq(crit.Key, context.ApplyAllTokens(crit.Value))
                );
            }

            return crits;
        }

        public static char GetFieldSeparator(string fieldSeparator)
        {
            // Matching is exact and case-sensitive, so "Pipe" or "TAB" fall to the default and
            // give a comma.
            switch (fieldSeparator)
            {
                case "|":
                case "| i.e. pipe":
                case "pipe":
                    return '|';
                case ":":
                case ": i.e. colon":
                case "colon":
                    return ':';
                case ";":
                case "; i.e. semicolon":
                case "semicolon":
                    return ';';
                case "tab":
                    return '\t';
                case ",":
                case ", i.e. comma":
                case "comma":
                // Any unlisted text, null included, returns a comma, just as the comma spellings
                // do.
                default:
                    return ',';
            }
        }
    }
}
