/*
 * Offers JsonUtil.DeserializeObject as an extension method on the JSON string, with the same
 * options.
 */
namespace ElveZa.Lib.Helpers.Json.Extensions
{
    public static class JsonExtensions
    {
        public static T DeserializeObject<T>(this string json, SelteRo.Common.DeserializationOptions options)
        {
            return SelteRo.Common.JsonUtil.DeserializeObject<T>(json, options);
        }
    }
}
