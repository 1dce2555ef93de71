/*
 * Dictionary lookups that return a caller-given default when the dictionary or key is null or the
 * key is absent, instead of throwing.
 */
using System.Collections.Generic;

namespace SelteRo.Common
{
	public static class CollectionUtils
	{
		public static T GetOrDefault<T>(this Dictionary<string, T> dictionary, string key, T defaultValue)
		{
			// The key is checked and then indexed, so it is looked up twice.
			if (dictionary != null && key != null && dictionary.ContainsKey(key))
				return dictionary[key];
			return defaultValue;
		}
		public static T GetOrDefault<T>(this IDictionary<string, T> dictionary, string key, T defaultValue)
		{
			if (dictionary != null && key != null && dictionary.ContainsKey(key))
				return dictionary[key];
			return defaultValue;
		}
	}
}
