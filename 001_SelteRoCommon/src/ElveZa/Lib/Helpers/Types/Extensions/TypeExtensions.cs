using System;
using SelteRo.Common;

namespace ElveZa.Lib.Helpers.Types.Extensions
{
    /// <summary>
    /// Conversion extensions; the rules are ConvertUtils'.
    /// </summary>
    public static class TypeExtensions
    {
        public static T Cast<T>(this object value, T defaultValue)
        {
            return ConvertUtils.Cast(value, defaultValue);
        }

        public static object Cast(this object value, Type type, object defaultValue, bool throwIfNotConverted = true)
        {
            return ConvertUtils.Cast(value, type, defaultValue, throwIfNotConverted);
        }

        public static bool ToBool(this object value)
        {
            return ConvertUtils.ToBool(value, false);
        }

        public static string ToStringOrDefault(this object value, string defaultValue)
        {
            return ConvertUtils.ToStringOrDefault(value, defaultValue);
        }

        public static string LowerFirstCharacter(this string value)
        {
            return SelteRo.Common.Strings.StringUtils.LowerFirstCharacter(value);
        }

        /// <summary>
        /// An empty value of the type: "" for text, the default of a value type, an empty array,
        /// a new instance of a class that has a parameterless constructor, else null.
        /// </summary>
        public static object New(this Type type)
        {
            if (type == typeof(string))
                return "";
            if (type.IsValueType)
                return Activator.CreateInstance(type);
            if (type.IsArray)
                return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                return null;
            return Activator.CreateInstance(type);
        }
    }
}
