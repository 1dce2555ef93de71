/*
 * Converts objects to and from JSON with two engines: a lazily created JavaScriptSerializer backs
 * Deserialize, Serialize and both Encode(object) and JsonEncode(object), while Json.NET backs
 * SerializeObject, the DeserializeObject family, DeserializeIntoObject and GetJsonSerializer. Each
 * of those Json.NET calls builds fresh settings through GetJsonSerializerSettings, where the
 * DeserializationOptions overload layers an ObjectConverter, a contract resolver, the non-public
 * flag and date parsing onto the serialization settings. Encode(string, ...) can turn literal text
 * into JSON booleans, null or numbers before falling back to escaping through
 * JsonConvert.ToString. JsonApiResponse wraps serialized text as a UTF-8 application/json HTTP
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Collections;
using System.Net;
using System.Web.Script.Serialization;
using System.Net.Http;
using System.Text;
using System.Globalization;
using SelteRo.Common.Strings;
using ElveZa.Lib.Helpers.Json.Converters;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace SelteRo.Common
{
	/// <summary>
	/// Helper class for JSON serialization tasks.
	/// </summary>
	public class JsonUtil
	{
		#region JSON string to object

		/// <summary>
		/// A shared JavaScriptSerializer instance.
		/// Optimized settings.
		/// </summary>
		static Lazy<JavaScriptSerializer> _javaScriptSerializer = new Lazy<JavaScriptSerializer>(() =>
			{
				var js = new JavaScriptSerializer
				{
					// Required for handling massive json strings from datatables
					MaxJsonLength = 1073741823
				};
				return js;
			}
		);

		private static JavaScriptSerializer javaScriptSerializer
		{
			get
			{
				// Lazy<T> built from a factory alone is thread-safe by default, so the first
				// access creates one serializer that all later callers share.
				return _javaScriptSerializer.Value;
			}
		}

		public static T Deserialize<T>(string json)
		{
			try
			{
				return javaScriptSerializer.Deserialize<T>(json.StripCStyleComments());
			}
			catch (Exception ex)
			{
				// The new message embeds the full input text, and the original exception is kept
				// as InnerException.
				throw new Exception("Failed to deserialize json with error " + ex.Message + ". Json was: " + json, ex);
			}
		}

		#endregion

		#region object to JSON string

		public static string Serialize(object o)
		{
			return Encode(o);
		}

		public static string Encode(object o)
		{
			if (o == null) return "null";
			// Dates and offsets become round-trip "o" strings first, so the JavaScriptSerializer
			// writes them as plain quoted strings instead of its own date format.
			if (o is DateTime?)
				o = ((DateTime?)o).Value.ToString("o");
			else if (o is DateTime)
				o = ((DateTime)o).ToString("o");
			else if (o is DateTimeOffset?)
				o = ((DateTimeOffset?)o).Value.ToString("o");
			else if (o is DateTimeOffset)
				o = ((DateTimeOffset)o).ToString("o");
			else if (o.GetType().IsEnum)	// Serializing to number is awkward since we might be serializing for Knockout, which fails on receiving numerical values for enums
				o = o.ToString();
			// An enum arrives here as its name, so a value Red comes out as "Red" with quotes.
			return javaScriptSerializer.Serialize(o);
		}

		/// <summary>
		/// Unlike Encode(object), this variant does no date conversion.
		/// </summary>
		[Obsolete("Call Encode(object)")]
		public static string JsonEncode(object o)
		{
			if (o == null) return "null";
			if (o.GetType().IsEnum)			// Serializing to number is awkward since we might be serializing for Knockout, which fails on receiving numerical values for enums
				o = o.ToString();
			return javaScriptSerializer.Serialize(o);
		}

		/// <summary>
		/// Encodes string value to JSON
		/// </summary>
		/// <param name="s">Original value</param>
		/// <param name="tryToDetermineType">If true will try to convert the value to native JSON type, if possible</param>
		/// <returns>JSON string representing the value</returns>
		public static string Encode(string s, bool appendDelimiters, bool tryToDetermineType)
		{
			// Null gives the bare literal null whether or not delimiters were requested.
			if (s == null)
				return "null";

			if (tryToDetermineType)
			{
				// Matching ignores case, so "TRUE" becomes the JSON literal true.
				if (s.Equals("true", StringComparison.OrdinalIgnoreCase))
					return "true";
				if (s.Equals("false", StringComparison.OrdinalIgnoreCase))
					return "false";
				if (s.Equals("null", StringComparison.OrdinalIgnoreCase))
					return "null";
				int num;
				// Int is tried first so "42" stays an integer. Both parse and print use the
				// invariant culture, as JSON does, and " 42" comes out as "42". A decimal keeps
				// every digit of a long number.
				if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out num))
					return num.ToString(CultureInfo.InvariantCulture);
				// Text too large for an int, such as "3000000000", lands here, and a decimal keeps
				// its scale, so "12.50" comes back as "12.50".
				decimal number;
				if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
					return number.ToString(CultureInfo.InvariantCulture);
			}

			// Text that matched no literal or number is escaped as a string; without delimiters
			// its surrounding quotes are left off.
			return JsonEncode(s, appendDelimiters);
		}

		public static string ToCharAsUnicode(char c) //\u4e2d
		{
			char h1 = IntToHex((c >> 12) & '\x000F');
			char h2 = IntToHex((c >> 8) & '\x000F');
			char h3 = IntToHex((c >> 4) & '\x000F');
			char h4 = IntToHex(c & '\x000F');

			return new string(new char[] { '\\', 'u', h1, h2, h3, h4 });
		}

		public static char IntToHex(int n)
		{
			// The offsets are the codes of '0' and 'a', so 0–9 map to digits and 10–15 to
			// lowercase 'a'–'f'; input is expected in 0..15.
			if (n <= 9)
				return (char)(n + 0x30);
			return (char)(n - 10 + 0x61);
		}

		public static string JsonEncode(string s, bool appendDelimiters = false)
		{
			if (s == null)
				return "null";

			if (!appendDelimiters)
			{
				// JsonConvert.ToString always returns a quoted, escaped string, so trimming the
				// first and last character leaves the escaped body: a"b becomes a\"b.
				var quoted = JsonConvert.ToString(s);
				return quoted.Substring(1, quoted.Length - 2);
			}
			else
			{
				return JsonConvert.ToString(s);
			}

		}

		public static string SerializeObject(object o, bool camelCase = false)
		{
			// The boolean-only overload sets only casing; every other option keeps its default.
			return SerializeObject(o, new SerializationOptions()
			{
				CamelCase = camelCase
			});
		}

		/// <summary>
		/// Object serialization with the given serialization options
		/// </summary>
		/// <param name="o"></param>
		/// <param name="options">Options controlling casing, non public members, escaping and converters.</param>
		/// <returns></returns>
		public static string SerializeObject(object o, SerializationOptions options)
		{
			if (o == null)
				return "null";

			return JsonConvert.SerializeObject(o, GetJsonSerializerSettings(options));
		}

		#endregion

		#region JSON string to object

		public static object DeserializeObject(string json)
		{
			// With no target type the JSON becomes an ExpandoObject, readable through dynamic or
			// as IDictionary<string, object>.
			return JsonConvert.DeserializeObject<ExpandoObject>(json, GetJsonSerializerSettings((SerializationOptions)null));
		}

		//CAST to interface
		public static TInterface DeserializeObject<TInterface, TConcrete>(string json)
			where TConcrete : class, TInterface
		{
			// The concrete instance is returned through the implicit conversion to the interface.
			return DeserializeObject<TConcrete>(json);
		}

		public static IList<TInterface> DeserializeList<TInterface, TConcrete>(string json)
			where TInterface : class
			where TConcrete : class, TInterface
		{
			return DeserializeList<TInterface, TConcrete>(json, new DeserializationOptions());
		}

		public static IList<TInterface> DeserializeList<TInterface, TConcrete>(string json, DeserializationOptions options)
			where TInterface : class
			where TConcrete : class, TInterface
		{
			var concrete = DeserializeObject<List<TConcrete>>(json, options);
			// Cast only changes the static element type; ToList copies the references into a new
			// list.
			return concrete.Cast<TInterface>().ToList();
		}

		public static T DeserializeObject<T>(string json)
		{
			return DeserializeObject<T>(json, new DeserializationOptions());
		}

		public static T DeserializeObject<T>(string json, DeserializationOptions options)
		{
			// Picking the DeserializationOptions overload adds the ObjectConverter and date
			// parsing settings.
			var settings = GetJsonSerializerSettings(options);
			return JsonConvert.DeserializeObject<T>(json, settings);
		}

		public static T DeserializeIntoObject<T>(string json, T obj)
		{
			// PopulateObject fills the existing instance; with ObjectCreationHandling.Replace,
			// collections on it are replaced rather than appended to.
			JsonConvert.PopulateObject(json, obj, GetJsonSerializerSettings((SerializationOptions)null));
			return obj;
		}

		#endregion
		public static JsonSerializer GetJsonSerializer(DeserializationOptions options)
		{
			return JsonSerializer.CreateDefault(GetJsonSerializerSettings(options));
		}

		public static JsonSerializer GetJsonSerializer(SerializationOptions options = null)
		{
			return JsonSerializer.CreateDefault(GetJsonSerializerSettings(options));
		}

		private static JsonSerializerSettings GetJsonSerializerSettings(DeserializationOptions options)
		{
			// The cast picks the base overload instead of recursing; options is dereferenced right
			// after, so callers must pass a non-null value.
			var settings = GetJsonSerializerSettings((SerializationOptions)options);
			settings.Converters = settings.Converters ?? new List<JsonConverter>();
			// The ObjectConverter goes in after the enum and additional converters, and Json.NET
			// uses the first converter whose CanConvert accepts a type.
			settings.Converters.Add(new ObjectConverter() { Options = options });

			if (options.ContractResolver != null)
				settings.ContractResolver = options.ContractResolver;

			// This is repeated here so the non-public flag reaches a resolver that
			// options.ContractResolver may just have swapped in.
			if (options.AddNonPublic)
				AddNonPublicFlag(settings);

			settings.DateParseHandling = options.DateParseHandling;
			return settings;
		}

		private static JsonSerializerSettings GetJsonSerializerSettings(SerializationOptions options = null)
		{
			options = options ?? new SerializationOptions();
			// Ignore drops members that would loop back to an object already being written, and
			// Replace builds new collections instead of reusing existing ones.
			JsonSerializerSettings settings = new JsonSerializerSettings()
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
				ObjectCreationHandling = ObjectCreationHandling.Replace
			};

			if (options.CamelCase)
				settings.ContractResolver = new CamelCasePropertyNamesContractResolver();

			if (options.AddNonPublic)
				AddNonPublicFlag(settings);

			if (options.EscapeHtmlCharactersInStringValues)
				settings.StringEscapeHandling = StringEscapeHandling.EscapeHtml;

			// When both escape flags are set, EscapeNonAscii wins because it is assigned last.
			if (options.EscapeAllNonAsciiCharactersInStringValues)
				settings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;

			if (options.IgnoreNullValues)
				settings.NullValueHandling = NullValueHandling.Ignore;

			// Enums are written as names unless disabled; with CamelCase the names start lowercase
			// as well.
			if (!options.DisableEnumAsString)
			{
				settings.Converters.Add(new StringEnumConverter() { CamelCaseText = options.CamelCase });
			}

			// The null-conditional lets a missing converter list count as empty.
			if (options.AdditionalConverters?.Any() == true)
			{
				foreach (var c in options.AdditionalConverters)
				{
					settings.Converters.Add(c);
				}
			}

			// TypeNameHandling is copied for every call, even when left at its default.
			settings.TypeNameHandling = options.TypeNameHandling;

			return settings;
		}

		private static void AddNonPublicFlag(JsonSerializerSettings settings)
		{
			if (settings == null)
				return;

			if (settings.ContractResolver == null)
				settings.ContractResolver = new DefaultContractResolver();

			// CamelCasePropertyNamesContractResolver derives from DefaultContractResolver and
			// passes; any other resolver type throws.
			if (!(settings.ContractResolver is DefaultContractResolver))
				throw new Exception(
					string.Format("Add NonPublic flag is not supported with the current ContractResolver. TypeOf:{0}",
						settings.ContractResolver.GetType())
				);

			DefaultContractResolver resolver = settings.ContractResolver as DefaultContractResolver;
			// Clearing IgnoreSerializableAttribute makes [Serializable] types serialize through
			// their fields, and the NonPublic flag adds private members to the search.
			resolver.IgnoreSerializableAttribute = false;
			resolver.DefaultMembersSearchFlags |= System.Reflection.BindingFlags.NonPublic;
			settings.ContractResolver = resolver;
		}

		public static HttpResponseMessage JsonApiResponse(object o, HttpStatusCode statusCode = HttpStatusCode.OK)
		{
			// The object goes through the JavaScriptSerializer path, not the Json.NET settings.
			return JsonApiResponse(Serialize(o), statusCode);
		}

		public static HttpResponseMessage JsonApiResponse(string content, HttpStatusCode statusCode = HttpStatusCode.OK)
		{
			// Null content becomes the body null, so the response always carries valid JSON text.
			return new HttpResponseMessage()
			{
				Content = new StringContent(content ?? "null", Encoding.UTF8, "application/json"),
				StatusCode = statusCode
			};
		}
	}
}
