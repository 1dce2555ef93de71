/*
 * Lowers a string's first character by invariant rules, and strips comments by handing the text to
 * a JSON helper.
 */
namespace SelteRo.Common.Strings
{
    public static class StringUtils
    {
        public static string LowerFirstCharacter(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // Null or empty input returns as is; "FirstName" gives "firstName".
            return char.ToLowerInvariant(value[0]) + value.Substring(1);
        }

        /// <summary>
        /// Removes // and /* */ comments outside string literals.
        /// </summary>
        public static string StripCStyleComments(this string json)
        {
            return ElveZa.Lib.Helpers.Json.JsonUtil.StripCStyleComments(json);
        }
    }
}
