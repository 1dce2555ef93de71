/*
 * Checks the shared conversion, JSON and settings-dictionary helpers with xunit facts, each
 * pairing a concrete input with the exact output expected. The nested Card, Sized, Row and Plain
 * types are serialization subjects, and their attributes decide which properties each serializer
 * writes. InCulture switches the thread culture around a single read so culture-sensitive
 * formatting can be checked, and the SQL tests reuse it. RoundTrip sends a value through
 * XmlSerializer and back, so the dictionary assertions check the object that was read, not the
 * original.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using eSerializationContext = ElveZa.Lib.Helpers.Json.eSerializationContext;
using JsonTargetedSerializer = ElveZa.Lib.Helpers.Json.JsonTargetedSerializer;
using JsonTargetedPropertyAttribute = ElveZa.Lib.Helpers.Json.JsonTargetedPropertyAttribute;
using ElveZa.Lib.Helpers.Types.Extensions;
using SelteRo.Common.Json;
using SelteRo.Common.TypeEx;
using Xunit;

namespace SelteRo.Common.Tests
{
    public class FoundationTests
    {
        /// <summary>
        /// DarkBlue has the underlying value 1, so every expectation that writes enums as numbers
        /// shows "Color":1.
        /// </summary>
        public enum Color { Red, DarkBlue }

        /// <summary>
        /// Card is tagged for the "card" target, and serializing it for any other target name
        /// throws ArgumentException.
        /// </summary>
        [JsonTarget("card")]
        public class Card
        {
            [JsonProperty]
            public string Title { get; set; }

            /// <summary>
            /// Under the "card" target this property is written as the name "DarkBlue". The
            /// wildcard "*" call with lowercase names still writes it as 1.
            /// </summary>
            [JsonProperty(For = "card", EnumAsString = true)]
            public Color Color { get; set; }

            /// <summary>
            /// Hint belongs to the FrontEnd context. The call with no context includes it, and the
            /// Api-context call leaves it out.
            /// </summary>
            [JsonProperty, JsonSerializationContext(eSerializationContext.FrontEnd)]
            public string Hint { get; set; }

            /// <summary>
            /// This property has no property attribute, so the "card" serialization never writes
            /// it. Only the wildcard "*" call includes it, as "notInTarget".
            /// </summary>
            public string NotInTarget { get; set; }
        }

        /// <summary>
        /// The byte-backed enum checks that a non-int underlying type is still written as a plain
        /// number: High becomes 1.
        /// </summary>
        public enum Level : byte { Low, High }

        public class Sized
        {
            public Level Level { get; set; }
        }

        /// <summary>
        /// In a dictionary serialized for "row", each Row writes only its marked Title, and Other
        /// is dropped.
        /// </summary>
        [ElveZa.Lib.Helpers.Json.JsonTarget("row")]
        public class Row
        {
            [JsonTargetedProperty]
            public string Title { get; set; }

            public string Other { get; set; }
        }

        /// <summary>
        /// Restores the previous culture in finally, so a failing read or assertion cannot leak the
        /// culture into later tests. For example, de-DE uses a comma as its decimal separator, so
        /// an expected "1.5" proves the formatting ignores the culture.
        /// </summary>
        internal static T InCulture<T>(string name, Func<T> read)
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(name);
            try
            {
                return read();
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Plain has no attributes, so the default SerializeObject writes all four properties,
        /// nulls included.
        /// </summary>
        public class Plain
        {
            public string Name { get; set; }
            public Color Color { get; set; }
            public string Missing { get; set; }
            public object Loose { get; set; }
        }

        [Fact]
        public void ConvertUtils_CastsLooseValuesWithDefaults()
        {
            // Cast returns the fallback when parsing fails ("five" gives -1). Enum names match
            // case-insensitively, and quoted JSON text like "\"3\"" still parses into int?.
            Assert.Equal(5, ConvertUtils.Cast("5", -1));
            Assert.Equal(-1, ConvertUtils.Cast("five", -1));
            Assert.True(ConvertUtils.Cast("1", false));
            Assert.Equal(Color.DarkBlue, ConvertUtils.Cast("darkblue", Color.Red));
            Assert.Equal((int?) 3, ConvertUtils.Cast<int?>("\"3\"", null));
            Assert.Equal(Guid.Empty, ConvertUtils.Cast("not a guid", Guid.Empty));
            // For expression dictionaries, Value is returned when IsExpression is "false", and
            // Expression is returned when it is true.
            Assert.Equal(7, ConvertUtils.Cast(new Dictionary<string, object> { { "IsExpression", "false" }, { "Value", "7" } }, 0));
            Assert.Equal("[x]", ConvertUtils.Cast(new Dictionary<string, object> { { "IsExpression", true }, { "Expression", "[x]" } }, ""));
            // An unsupported target type such as Uri throws ArgumentOutOfRangeException, but
            // passing false as the fourth argument returns null instead.
            Assert.Throws<ArgumentOutOfRangeException>(() => ConvertUtils.Cast("x", typeof(Uri), null));
            Assert.Null(ConvertUtils.Cast("x", typeof(Uri), null, false));

            // An ArrayList of dictionaries casts into ListOfItems, whose items can be read by key.
            var rows = (ListOfItems) ConvertUtils.Cast(new ArrayList { new Dictionary<string, object> { { "a", 1 } } }, typeof(ListOfItems), null);
            Assert.Equal(1, rows.Single()["a"]);

            Assert.Equal(-1, "abc".Cast(-1));
            // New gives "" for string, 0 for int, and null for an interface, which cannot be
            // instantiated.
            Assert.Equal("", typeof(string).New());
            Assert.Equal(0, typeof(int).New());
            Assert.Null(typeof(IList).New());
            Assert.True("1".ToBool());
            // A UTC DateTime becomes the same instant at zero offset. An int converts through a
            // nullable enum type, so 1 gives DarkBlue.
            Assert.Equal(new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero), ConvertUtils.To(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), typeof(DateTimeOffset)));
            Assert.Equal(Color.DarkBlue, ConvertUtils.To(1, typeof(Color?)));
        }

        [Fact]
        public void JsonUtil_AppliesSerializationOptions()
        {
            var plain = new Plain { Name = "n", Color = Color.DarkBlue };
            // By default, enums are written as names and nulls are kept. Passing true camel-cases
            // both the property names and the enum value ("darkBlue").
            Assert.Equal("{\"Name\":\"n\",\"Color\":\"DarkBlue\",\"Missing\":null,\"Loose\":null}", JsonUtil.SerializeObject(plain));
            Assert.Equal("{\"name\":\"n\",\"color\":\"darkBlue\",\"missing\":null,\"loose\":null}", JsonUtil.SerializeObject(plain, true));
            // EnumAsString false writes Color as 1, and IgnoreNullValues drops Missing and Loose.
            Assert.Equal("{\"Name\":\"n\",\"Color\":1}", JsonUtil.SerializeObject(plain, new SerializationOptions { EnumAsString = false, IgnoreNullValues = true }));
            Assert.Contains("\"Color\":1", ElveZa.Lib.Helpers.Json.JsonUtil.SerializeObject(plain, new SerializationOptions { DisableEnumAsString = true }));
            // With these flags, numeric text is written unquoted. Under de-DE it keeps the dot,
            // and a 20-digit value beyond long range stays exact to the digit.
            Assert.Equal("1.5", InCulture("de-DE", () => JsonUtil.Encode("1.5", false, true)));
            Assert.Equal("12345678901234567890", JsonUtil.Encode("12345678901234567890", false, true));
        }

        [Fact]
        public void JsonUtil_ReadsLooseJsonAndComments()
        {
            // Block and line comments outside strings are skipped, but "//" inside a string value
            // is kept.
            var read = JsonUtil.Deserialize<Plain>("{ /* note */ \"Name\": \"a//b\", // end\n \"Color\": \"Red\" }");
            Assert.Equal("a//b", read.Name);

            // With both options set, nested objects become SettingsDictionary and arrays become
            // object[]. Reading "K" for the key "k" shows that lookups ignore case, and JSON
            // integers come back as long.
            var loose = JsonUtil.DeserializeObject<Plain>("{\"Loose\": {\"k\": [1, {\"x\": \"y\"}]}}",
                new DeserializationOptions { ObjectToSettingsDictionary = true, ObjectToArray = true });
            var dict = Assert.IsType<SettingsDictionary>(loose.Loose);
            var array = Assert.IsType<object[]>(dict["K"]);
            Assert.Equal(1L, array[0]);
            Assert.Equal("y", ((SettingsDictionary) array[1])["x"]);

            // Without the options, an array in an object-typed property becomes an ArrayList.
            var asLists = JsonUtil.DeserializeObject<Plain>("{\"Loose\": [1]}");
            Assert.IsType<ArrayList>(asLists.Loose);
            // Assert.Throws requires the exact type, so malformed JSON must surface as a plain
            // Exception, not a subclass.
            Assert.Throws<Exception>(() => JsonUtil.Deserialize<Plain>("{\"Name\": [1, }"));
        }

        [Fact]
        public void JsonSerializer_WritesTargetedPropertiesByContext()
        {
            var card = new Card { Title = "T", Color = Color.DarkBlue, Hint = "h", NotInTarget = "x" };
            // Only the attributed properties are written, in declaration order, and NotInTarget is
            // left out.
            Assert.Equal("{\"Title\":\"T\",\"Color\":\"DarkBlue\",\"Hint\":\"h\"}", new JsonSerializer().Serialize(card, "card"));
            Assert.Equal("{\"Title\":\"T\",\"Color\":\"DarkBlue\"}", new JsonSerializer().Serialize(card, "card", eSerializationContext.Api));
            Assert.Throws<ArgumentException>(() => new JsonSerializer().Serialize(card, "other"));
            // The "*" target with LowercaseNames writes every property camel-cased, and writes the
            // enum as a number because no "*"-specific setting asks for a name.
            Assert.Equal("{\"title\":\"T\",\"color\":1,\"hint\":\"h\",\"notInTarget\":\"x\"}",
                new JsonTargetedSerializer().Serialize(card, "*", new JsonTargetedPropertyAttribute { LowercaseNames = true }));
            // An array of strings serializes as a plain JSON array, whatever the target.
            Assert.Equal("[\"a\",\"b\"]", new JsonTargetedSerializer().SerializeArray(new[] { "a", "b" }, "row"));
            Assert.Equal("{\"Level\":1}", new JsonTargetedSerializer().Serialize(new Sized { Level = Level.High }, "*"));
            // Dictionary keys become JSON properties, and the list's elements are serialized under
            // the same "row" target.
            Assert.Equal("{\"rows\":[{\"Title\":\"T\"}]}",
                new JsonTargetedSerializer().Serialize(new Dictionary<string, object> { ["rows"] = new List<Row> { new Row { Title = "T", Other = "x" } } }, "row"));
        }

        [Fact]
        public void SettingsDictionary_ReadsTypedValues()
        {
            // Values are stored loosely (strings, arrays, nested dictionaries) so each getter has
            // to convert them.
            var settings = new SettingsDictionary
            {
                { "Count", "3" },
                { "Flags", new object[] { "a", "b" } },
                { "Expr", new Dictionary<string, object> { { "IsExpression", true }, { "Expression", "[Name]" }, { "Value", "v" } } },
                { "Pairs", new ArrayList { new Dictionary<string, object> { { "name", "k" }, { "value", "5" } } } }
            };

            // "count" finds "Count", so keys are case-insensitive, and the string "3" converts to
            // int. A missing key returns the given default of 9.
            Assert.Equal(3, settings.GetValue("count", 0));
            Assert.Equal(9, settings.GetValue("absent", 9));
            // The same object[] can be read as a typed string list or converted into an ArrayList
            // of 2 items.
            Assert.Equal(new[] { "a", "b" }, settings.GetListValue<string>("Flags"));
            Assert.Equal(2, settings.GetValue<ArrayList>("Flags").Count);
            Assert.True(settings.IsExpression("Expr"));
            // Because IsExpression is true, reading Expr yields the Expression "[Name]", not the
            // Value "v".
            Assert.Equal("[Name]", settings.GetValue<string>("Expr"));
            // A list of name/value dictionaries becomes a dictionary keyed by name, with each
            // value converted, so "5" under "k" reads as 5.
            Assert.Equal(5, settings.GetDictionary<int>("Pairs")["k"]);

            // When starts as an empty dictionary, so SetDateTime must fill an existing entry. The
            // write and the read both run under st-ZA, and the hour 14 must come back unchanged.
            settings["When"] = new Dictionary<string, object>();
            Assert.Equal(14, InCulture("st-ZA", () =>
            {
                settings.SetDateTime("When", new DateTime(2020, 5, 1, 14, 30, 0, DateTimeKind.Utc));
                return settings.GetDateTime("When").Hour;
            }));
        }

        [Fact]
        public void Dictionaries_RoundTripThroughXml()
        {
            // "a & b" and "a < b" need XML escaping, and "1st" cannot be an XML element name
            // because it starts with a digit. All three must still survive the round trip.
            var settings = new SettingsDictionary { { "Name", "a & b" }, { "1st", "x" } };
            settings["Expr"] = new Dictionary<string, object> { { "IsExpression", true }, { "Expression", "a < b" } };
            var readSettings = RoundTrip(settings);
            // Reading "name" back finds "Name", so the deserialized dictionary keeps
            // case-insensitive lookup.
            Assert.Equal("a & b", readSettings["name"]);
            Assert.Equal("x", readSettings["1st"]);
            Assert.Equal("a < b", readSettings.GetValue<string>("Expr"));
            // ToXmlStr with an explicit root element and the static FromXml must agree with the
            // XmlSerializer path.
            Assert.Equal("x", SettingsDictionary.FromXml(settings.ToXmlStr("root"))["1st"]);

            var strings = new StringsDictionary { { "Title", "Hello" }, { "Other", "World" } };
            var readStrings = RoundTrip(strings);
            Assert.Equal("Hello", readStrings["Title"]);
            Assert.Equal("World", readStrings["Other"]);
            // A missing key falls back to the given default.
            Assert.Equal(2, readStrings.GetValue("Missing", 2));

            // Each ReadXml call must consume exactly one element, even an empty one like <s/>.
            // Afterwards the reader has to sit on <a>, the next sibling.
            var reader = XmlReader.Create(new StringReader("<r><s/><t/><a>x</a></r>"));
            reader.ReadStartElement("r");
            new SettingsDictionary().ReadXml(reader);
            new StringsDictionary().ReadXml(reader);
            Assert.Equal("a", reader.Name);

            var written = new StringWriter();
            // OmitXmlDeclaration keeps the output to the element alone, so it can be compared
            // whole.
            using (var writer = XmlWriter.Create(written, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new Orm.ScaleConfig.ObjectList<string> { Name = "L" }.SerializeIn(writer);
            // An ObjectList with no items writes one empty element named by its Name.
            Assert.Equal("<L />", written.ToString());
        }

        private static T RoundTrip<T>(T value)
        {
            // The same serializer instance writes and then reads, so both directions use one
            // mapping for T.
            var serializer = new XmlSerializer(typeof(T));
            var writer = new StringWriter();
            serializer.Serialize(writer, value);
            return (T) serializer.Deserialize(new StringReader(writer.ToString()));
        }
    }
}
