/*
 * Converts loosely typed values, mostly text and boxed objects, into typed values. Cast<T> returns
 * a value already of T or of T's nullable underlying type as it is. Otherwise it defers to the
 * object overload, which unwraps list and dictionary inputs and turns the value into text. The
 * string overload then picks a parser by the exact target type. The ToInt, ToBool and similar
 * extensions return the fallback for empty or unparseable text, while the To methods use
 * Convert.ChangeType and throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using SelteRo.Common.Actions;

namespace SelteRo.Common
{
    public static class ConvertUtils
    {
        /// <summary>
        /// Returns the first argument whose ToString parses as an int, skipping nulls and
        /// unparseable ones; e.g. (null, "x", "42", 7) gives 42. It returns -1 when no argument
        /// parses.
        /// </summary>
        public static int IntCoalesce(params object[] objInts)
        {
            foreach (object objInt in objInts)
            {
                if (objInt != null)
                {
                    int iRetVal;
                    if (Int32.TryParse(objInt.ToString(), out iRetVal))
                    {
                        return iRetVal;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Each member maps, in CastGuid, to one Guid.ToString format specifier.
        /// </summary>
        public enum eGuidType
        {
            Hyphenated,
            DigitsOnly,
            BracesAndHyphens,
            ParenthesesAndHyphens,
            Hexadecimal
        }

        /// <summary>
        /// Null or empty text, and text that int.TryParse rejects, such as "12.5" or a value beyond
        /// Int32 range, all give the fallback.
        /// </summary>
        public static int? ToInt(this string input, int? fallback)
        {
            if (string.IsNullOrEmpty(input))
                return fallback;

            int result;
            if (int.TryParse(input, out result))
                return result;

            return fallback;
        }

        public static long? ToLong(this string input, long? fallback)
        {
            if (string.IsNullOrEmpty(input))
                return fallback;

            long result;
            if (long.TryParse(input, out result))
                return result;

            return fallback;
        }
        /// <summary>
        /// Accepts whatever bool.TryParse accepts ("true" or "false" in any case) plus the exact
        /// texts "1" and "0"; "yes" or " 1" give the fallback. Because ToString is used, a boxed
        /// true or an int 1 also convert.
        /// </summary>
        public static bool? ToBool(this object input, bool? fallback)
        {
            if (input == null)
                return fallback;
            if (string.IsNullOrEmpty(input.ToString()))
                return fallback;

            bool result;
            if (bool.TryParse(input.ToString(), out result))
                return result;

            if (input.ToString() == "1")
                return true;

            if (input.ToString() == "0")
                return false;

            return fallback;
        }

        /// <summary>
        /// Same rules as the nullable overload, with a plain fallback.
        /// </summary>
        public static bool ToBool(this object input, bool fallback)
        {
            if (input == null)
                return fallback;
            if (string.IsNullOrEmpty(input.ToString()))
                return fallback;

            bool result;
            if (bool.TryParse(input.ToString(), out result))
                return result;

            if (input.ToString() == "1")
                return true;

            if (input.ToString() == "0")
                return false;

            return fallback;
        }

        public static double? ToDouble(this string input, double? fallback)
        {
            if (string.IsNullOrEmpty(input))
                return fallback;

            double result;
            if (double.TryParse(input, out result))
                return result;

            return fallback;
        }

        public static decimal? ToDecimal(this string input, decimal? fallback)
        {
            if (string.IsNullOrEmpty(input))
                return fallback;

            decimal result;
            if (decimal.TryParse(input, out result))
                return result;

            return fallback;
        }

        /// <summary>
        /// A value whose runtime type is exactly T, or T's underlying type (a boxed int for T =
        /// int?), is returned without a round trip through text; any other type goes to the object
        /// overload.
        /// </summary>
        public static T Cast<T>(object val, T defaultVal, bool throwIfNotConverted = true)
        {
            if (val == null)
                return defaultVal;

            try
            {
                if (val.GetType() == typeof(T))
                    return (T) val;

                if (val.GetType() == Nullable.GetUnderlyingType(typeof(T)))
                    return (T) val;
            }
            catch
            {
                return defaultVal;
            }

            return (T) Cast(val, typeof(T), defaultVal, throwIfNotConverted);
        }

        /// <summary>
        /// When the target is TypeEx.ListOfItems, an IList is copied into a new list. A
        /// string-keyed dictionary is reduced to one entry. Everything else is turned into text and
        /// parsed by the string overload.
        /// </summary>
        public static object Cast(object val, Type type, object defaultVal, bool throwIfNotConverted = true)
        {
            if (val == null)
                return defaultVal;

            if (val.GetType() == type)
                return val;

            // List
            if (type == typeof (TypeEx.ListOfItems))
            {
                TypeEx.ListOfItems ret = new TypeEx.ListOfItems();
                if (val.GetType() == typeof (ArrayList))
                {
                    ret.AddItems(val as ArrayList);
                    return ret;
                }
                if (typeof (IList).IsAssignableFrom(val.GetType()))
                {
                    ret.AddItems(val as IList);
                    return ret;
                }
            }
            
            // Probably a map from ViewState, Moudling, ModuleSnapshot
            if (typeof (IDictionary<string, object>).IsAssignableFrom(val.GetType()))
            {
                IDictionary<string, object> values = val as IDictionary<string, object>;
                // With IsExpression converting to true, the Expression entry is used; with it
                // false, the Value entry or "" is used. Without IsExpression the Value entry is
                // used, and with neither key the text is "", which the string overload turns into
                // defaultVal.
                if (values.ContainsKey("IsExpression"))
                {
                    val = ToBool(values["IsExpression"], false)
                        ? ToStringOrDefault(values["Expression"])
                        : values.GetOrDefault("Value", ""); // Be tollerant of '' (empty string) value for linq filter expressions
                }
                else if (values.ContainsKey("Value"))
                {
                    val = values["Value"];
                }
                else
                {
                    val = "";
                }
            }

            // Even an unwrapped value that already has the target type is reparsed here; e.g. a
            // Value of 5 for int becomes "5" and then 5.
            return Cast(ToStringOrDefault(val), type, defaultVal, throwIfNotConverted);
        }

        /// <summary>
        /// Null or empty text gives defaultVal, and object or string targets get the text
        /// untouched, quotes included. Each branch unboxes defaultVal with an explicit cast, so for
        /// a non-nullable target it must be a boxed value of exactly that type; a null default for
        /// int, or an int default for long, throws.
        /// </summary>
        public static object Cast(string val, Type type, object defaultVal, bool throwIfNotConverted = true)
        {
            if (val == null)
                return defaultVal;

            if(val == "")
                return defaultVal;

            if (type == typeof (object))
                return val;

            if (type == typeof(string))
                return val;

            // Quotes are stripped from both ends only after the string checks, so "\"42\"" for int
            // gives 42.
            val = val.Trim('"');
            if (type == typeof (char))
                return val[0];

            if(type == typeof(char?))
                return IsNullOrEmpty(val) ? (char?)defaultVal : val[0];

            if (type == typeof (int))
                return ToInt(val, (int) defaultVal);

            if (type == typeof(int?))
                return ToInt(val, (int?)defaultVal);

            if (type == typeof (long))
                return ToLong(val, (long) defaultVal);

            if (type == typeof(long?))
                return ToLong(val, (long?)defaultVal);

            if (type == typeof (bool))
                return ToBool(val, (bool) defaultVal);

            if (type == typeof(bool?))
                return ToBool(val, (bool?)defaultVal);

            if (type == typeof(double))
                return ToDouble(val, (double)defaultVal);

            if (type == typeof(double?))
                return ToDouble(val, (double?)defaultVal);

            if (type == typeof(decimal))
                return ToDecimal(val, (decimal)defaultVal);

            if (type == typeof(decimal?))
                return ToDecimal(val, (decimal?)defaultVal);

            if (type == typeof(float))
            {
                float v;
                return float.TryParse(val, out v) ? v : (float) defaultVal;
            }

            if (type == typeof(float?))
            {
                float v;
                return float.TryParse(val, out v) ? v : (float?) defaultVal;
            }

            // Guid, DateTime and DateTimeOffset parsing throws on bad text, so each parse is
            // wrapped and any failure gives defaultVal.
            if (type == typeof(Guid))
            {
                try
                {
                    return new Guid(val);
                }
                catch
                {
                    return defaultVal;
                }
            }

            if (type == typeof(Guid?))
            {
                try
                {
                    return new Guid(val);
                }
                catch
                {
                    return defaultVal;
                }
            }

            if (type == typeof (DateTime))
            {
                try
                {
                    return DateTime.Parse(val);
                }
                catch
                {
                    return defaultVal;
                }
            }

            if (type == typeof(DateTime?))
            {
                try
                {
                    return DateTime.Parse(val);
                }
                catch
                {
                    return defaultVal;
                }
            }

            if (type == typeof(DateTimeOffset?))
            {
                try
                {
                    return DateTimeOffset.Parse(val);
                }
                catch
                {
                    return defaultVal;
                }
            }

            if (type == typeof(DateTimeOffset))
            {
                try
                {
                    return DateTimeOffset.Parse(val);
                }
                catch
                {
                    return defaultVal;
                }
            }

            // Text such as "a=1&b=2" becomes a collection with keys a and b.
            if (type == typeof (NameValueCollection))
            {
                return HttpUtility.ParseQueryString(val);
            }

            // This branch catches nothing, so an exception from the Version constructor reaches
            // the caller.
            if (type == typeof (Version))
            {
                return new Version(val);
            }

            // Names are matched case-insensitively. Enum.Parse also accepts numeric text, so "2"
            // gives value 2 even if no member has it; an unknown name gives defaultVal.
            if (type.IsEnum)
            {
                try
                {
                    return Enum.Parse(type, val, true);
                }
                catch
                {
                    return defaultVal;
                }
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof (Nullable<>) && Nullable.GetUnderlyingType(type).IsEnum)
            {
                if (val == null)
                    return defaultVal;

                Type enumType = Nullable.GetUnderlyingType(type);
                try
                {
                    return Enum.Parse(enumType, val, true);
                }
                catch
                {
                    return defaultVal;
                }
            }

            if (type == typeof(ContextField))
                return new ContextField() { ValueObj = val };

            // Any other target type throws when throwIfNotConverted is true and gives defaultVal
            // otherwise.
            if (throwIfNotConverted)
                throw new ArgumentOutOfRangeException("Type " + type.ToString() + " is not supported!");

            return defaultVal;
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhitespace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// Null gives "" here, where ToStringOrDefault gives null by default.
        /// </summary>
        public static string ConvertToString(this Object value)
        {
            return value == null ? String.Empty : System.Convert.ToString(value);
        }

        /// <summary>
        /// Compares each member name with the trimmed input in lower case, so " Red " matches Red;
        /// numeric text never matches. The struct constraint cannot require an enum, so the runtime
        /// check throws, even for empty input.
        /// </summary>
        public static T ParseEnum<T>(this string value, T defaultValue) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            if (String.IsNullOrEmpty(value))
                return defaultValue;

            foreach (T enumValue in Enum.GetValues(typeof(T)))
            {
                if (enumValue.ToString().ToLower().Equals(value.Trim().ToLower()))
                {
                    return enumValue;
                }
            }


            return defaultValue;
        }

        public static DateTime ToDate(this string value, DateTime defaultValue)
        {
            if (String.IsNullOrEmpty(value))
                return defaultValue;

            DateTime dt;
            if (DateTime.TryParse(value, out dt))
            {
                return dt;
            }
            return defaultValue;
        }

        /// <summary>
        /// Gives what default(T) would for a runtime Type: 0 for int, null for int? and for
        /// reference types.
        /// </summary>
        public static object GetDefault(this Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        public static string ToStringOrDefault(this object value, string defaultVal = null)
        {
            return value == null ? defaultVal : System.Convert.ToString(value);
        }

        /// <summary>
        /// Unlike Cast, this uses Convert.ChangeType and throws rather than falling back; every
        /// failure is rethrown wrapped with the source and target type names. A null obj gives null
        /// for a nullable T and throws for any other T. "5" to int? gives 5, and an ArrayList
        /// requested as object[] is copied to an array.
        /// </summary>
        public static T To<T>(this object obj)
        {
            try
            {
                Type t = typeof(T);
                Type underlyingType = Nullable.GetUnderlyingType(t);

                if (underlyingType != null)
                {
                    if (obj == null) return default(T);
                    return (T)Convert.ChangeType(obj, underlyingType);
                }
                if (obj.GetType() == typeof(ArrayList) && typeof(T) == typeof(object[]))
                    return (T)(Object)(obj as ArrayList).ToArray();

                return (T)Convert.ChangeType(obj, t);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Failed to convert {0} to {1}", obj == null ? null : obj.GetType(), typeof(T)), e);
            }
        }

        /// <summary>
        /// Null gives the type's default, and a value already of the type or its underlying type is
        /// returned unchanged; other values are converted to the underlying type and throw on
        /// failure.
        /// </summary>
        public static object To(this object obj, Type type)
        {
            // If the object passed in is null, we need to get an instance of the type and return it
            // otherwise, we get a null exception because we are attempting to call GetType on a null object.
            if (obj == null)
                return type.GetDefault();

            var targetType = Nullable.GetUnderlyingType(type) ?? type;
            if (obj.GetType() == type || obj.GetType() == targetType)
                return obj;
            if (targetType == typeof (DateTimeOffset) && obj.GetType() == typeof (DateTime))
            {
                // The DateTime is read as UTC by appending a zero offset, whatever its Kind, so its
                // own offset is left out of the text.
                string date = DateTime.SpecifyKind((DateTime) obj, DateTimeKind.Unspecified).ToString("o") + " +00:00";

                return DateTimeOffset.Parse(date);
            }

            // A boxed int is taken as the numeric value; anything else is parsed from its text,
            // with names matched case-sensitively.
            if (targetType.IsEnum)
            {
                if (obj is int)
                {
                    return Enum.ToObject(targetType, (int)obj);
                }
                else
                {
                    return Enum.Parse(targetType, obj.ToString());
                }
            }

            if (targetType != null)
            {
                if (obj == null)
                    return type.GetDefault();

                return Convert.ChangeType(obj, targetType);
            }

            return Convert.ChangeType(obj, type);
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or GB is reached, then prints three
        /// decimals. E.g. 1536 gives "1.500 KB", and 5 TB stays in GB as "5120.000 GB". The "#"
        /// drops a zero integer part, so 0.5 prints ".500 B".
        /// </summary>
        public static string ToFileSize(double size)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            var divides = 0;

            while (size >= 1024 && (divides + 1) < sizes.Length) { divides++; size /= 1024; }
            return size.ToString("#.000 ") + sizes[divides];
        }

        /// <summary>
        /// Anything that is not a boxed Guid, including Guid text, gives null. DigitsOnly gives 32
        /// hex digits with no hyphens, and an undefined style falls through to the default
        /// hyphenated form.
        /// </summary>
        public static string CastGuid(object guidObj, eGuidType guidType)
        {
            if (guidObj == null || !(guidObj is Guid))
            {
                return null;
            }

            Guid guid = (Guid)guidObj;
            switch (guidType)
            {
                case eGuidType.Hyphenated:
                    return guid.ToString("D");
                case eGuidType.DigitsOnly:
                    return guid.ToString("N");
                case eGuidType.BracesAndHyphens:
                    return guid.ToString("B");
                case eGuidType.ParenthesesAndHyphens:
                    return guid.ToString("P");
                case eGuidType.Hexadecimal:
                    return guid.ToString("X");
            }

            return guid.ToString();
        }
    }
}
