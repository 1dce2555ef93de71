/*
 * Gathers the library's JSON helpers around two serializers: the older JavaScriptSerializer,
 * shared through one lazily created instance, and Json.NET, configured per call from
 * SerializationOptions or DeserializationOptions. Deserialize removes C-style comments with one
 * combined regular expression before parsing, so JSON containing comments can be read.
 * SerializeObject and DeserializeObject build new JsonSerializerSettings on every call, with
 * deserialization settings layered on top of the serialization ones. The JsonApiResponse overloads
 * wrap JSON text in an HTTP response with a UTF-8 application/json body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using ElveZa.Lib.Helpers.Json.Converters;
using SelteRo.Common;

namespace ElveZa.Lib.Helpers.Json {

    public class JsonUtil {
        /// <summary>
        /// Lazy creates the instance on first use, once, under its default thread-safe mode; the
        /// length limit is raised above the serializer's default.
        /// </summary>
        static Lazy<JavaScriptSerializer> _javaScriptSerializer = new Lazy<JavaScriptSerializer>(() => {
            return new JavaScriptSerializer
            {
                MaxJsonLength = 1073741823
            };
        });

        private static JavaScriptSerializer javaScriptSerializer {
            get {
                return _javaScriptSerializer.Value;
            }
        }

        static string blockComments = @"/\*(.*?)\*/";
        static string lineComments = @"//(.*?)($|\r?\n)";
        /// <summary>
        /// A backslash and the character after it are taken as a pair, so an escaped quote does not
        /// end the string match.
        /// </summary>
        static string strings = @"""((\\.|[^""])*)""";
        static string verbatimStrings = @"@(""[^""]*"")+";

        static Regex regexComments = new Regex(string.Format("{0}|{1}|{2}|{3}",
            blockComments, lineComments, strings, verbatimStrings),
            RegexOptions.Compiled | RegexOptions.Singleline);

        [Obsolete("This uses JavaScriptSerializer that's not available in NET6. Use DeserializeObject instead.")]
        public static T Deserialize<T>(string json) {
            try {
                // Comments are stripped before parsing; any failure is rethrown as an Exception
                // whose message contains the whole input text, with the original as its inner
                // exception.
                return javaScriptSerializer.Deserialize<T>(StripCStyleComments(json));
            }
            catch (Exception ex) {
                throw new Exception("Failed to deserialize json with error " + ex.Message + ". Json was: " + json, ex);
            }
        }

        [Obsolete("This uses JavaScriptSerializer that's not available in NET6. Use SerializeObject instead.")]
        public static string Serialize(object o) {
            if (o == null) {
                return "null";
            }
            // Dates and offsets become round-trip "o" strings and enums become their names before
            // the JavaScriptSerializer runs, so neither is written in that serializer's own form.
            if (o is DateTime?)
                o = ((DateTime?)o).Value.ToString("o");
            else if (o is DateTime)
                o = ((DateTime)o).ToString("o");
            else if (o is DateTimeOffset?)
                o = ((DateTimeOffset?)o).Value.ToString("o");
            else if (o is DateTimeOffset)
                o = ((DateTimeOffset)o).ToString("o");
            else if (o.GetType().IsEnum)
                o = o.ToString();
            return javaScriptSerializer.Serialize(o);
        }

        /// <summary>
        /// Escapes a string using JSON escaping tokens
        /// </summary>
        /// <param name="s">A string</param>
        /// <param name="appendDelimiters">True to keep the surrounding quotes; a null string always gives 'null'</param>
        /// <returns></returns>
        public static string JsonEncode(string s, bool appendDelimiters = false) {
            // For example, the input a"b is turned into "a\"b" by Json.NET, and without delimiters
            // the result is a\"b.
            if (s == null) return "null";

            // Only the serializer's own surrounding quotes are removed, so escaped quotes at
            // either end stay.
            if (!appendDelimiters) return JsonConvert.ToString(s).Substring(1, JsonConvert.ToString(s).Length - 2);
            return JsonConvert.ToString(s);
        }

        public static string SerializeObject(object o, bool camelCase = false) {
            return SerializeObject(o, new SerializationOptions {
                CamelCase = camelCase
            });
        }

        /// <summary>
        /// Null is answered directly as "null", without calling Json.NET.
        /// </summary>
        internal static string SerializeObject(object o, SerializationOptions options) {
            if (o == null) {
                return "null";
            }
            return JsonConvert.SerializeObject(o, GetJsonSerializerSettings(options));
        }

        public static IList<TInterface> DeserializeList<TInterface, TConcrete>(string json)
            where TInterface : class
            where TConcrete : class, TInterface {
            // The JSON must hold an array; each element is built as TConcrete and returned in a
            // new list typed as the interface.
            return DeserializeObject<List<TConcrete>>(json).Cast<TInterface>().ToList();
        }

        public static T DeserializeObject<T>(string json) {
            return DeserializeObject<T>(json, new DeserializationOptions());
        }

        /// <summary>
        /// Deserialize a Json using the option in the object 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static T DeserializeObject<T>(string json, DeserializationOptions options) {
            var settings = GetJsonSerializerSettings(options);
            return JsonConvert.DeserializeObject<T>(json, settings);
        }

        private static JsonSerializerSettings GetJsonSerializerSettings(DeserializationOptions options) {
            // Starts from the serialization settings for the same options, so the CamelCase and
            // EnumAsString switches apply when reading too.
            var serializerSettings = GetJsonSerializerSettings((SerializationOptions)options);


            serializerSettings.Converters = serializerSettings.Converters ?? new List<JsonConverter>();
            // ObjectConverter is added after any StringEnumConverter, and Json.NET uses the first
            // converter in the list that can handle a type.
            serializerSettings.Converters.Add(new ObjectConverter() { Options = options });

            // A resolver given in the options replaces the camel-case resolver set above.
            if (options.ContractResolver != null) {
                serializerSettings.ContractResolver = options.ContractResolver;
            }
            // DateParseHandling is always copied from the options, replacing Json.NET's default.
            serializerSettings.DateParseHandling = options.DateParseHandling;
            return serializerSettings;
        }

        /// <summary>
        /// Return a default serializer settings based on options
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        private static JsonSerializerSettings GetJsonSerializerSettings(SerializationOptions options = null) {
            options = options ?? new SerializationOptions();
            // Ignore drops a reference back to an object already being written instead of
            // throwing; Replace makes deserialization replace a property's existing value, such as
            // a list created in a constructor, rather than add to it.
            var retVal = new JsonSerializerSettings {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ObjectCreationHandling = ObjectCreationHandling.Replace
            };
            if (options.CamelCase) {
                retVal.ContractResolver = new CamelCasePropertyNamesContractResolver();
            }
            if (options.EnumAsString) {
                // Enums are written by name, camel-cased when CamelCase is set.
                retVal.Converters.Add(new StringEnumConverter { CamelCaseText = options.CamelCase });
            }
            return retVal;
        }


        /// <summary>
        /// Generate a http response message for a javascript object
        /// </summary>
        /// <param name="o"></param>
        /// <param name="statusCode"></param>
        /// <returns></returns>
        public static HttpResponseMessage JsonApiResponse(object o, HttpStatusCode statusCode = HttpStatusCode.OK) {
            // Uses the JavaScriptSerializer-based Serialize, so dates and enums are converted as
            // described there, and null gives the body "null".
            return JsonApiResponse(JsonUtil.Serialize(o), statusCode);
        }

        /// <summary>
        /// Generate a http response message for a json string
        /// </summary>
        /// <param name="content"></param>
        /// <param name="statusCode"></param>
        /// <returns></returns>
        public static HttpResponseMessage JsonApiResponse(string content, HttpStatusCode statusCode = HttpStatusCode.OK) {
            // A null string becomes the literal body null.
            return new HttpResponseMessage {
                Content = new StringContent((content ?? "null"), Encoding.UTF8, "application/json"),
                StatusCode = statusCode
            };
        }

        /// <summary>
        /// The expression scans left to right, so at a quote the string alternative matches first
        /// and comment markers inside strings survive. A line comment's match includes its line
        /// break, which is why it is replaced by a newline; a block comment is removed entirely.
        /// For example, {"u":"a//b"} // note followed by a newline becomes {"u":"a//b"} followed by
        /// a space and a newline.
        /// </summary>
        internal static string StripCStyleComments(string input) {
            return regexComments.Replace(input, me => {
                if (me.Value.StartsWith("/*") || me.Value.StartsWith("//")) {
                    return me.Value.StartsWith("//") ? Environment.NewLine : "";
                }
                return me.Value; // Keep the literal strings
            });
        }
    }
}
