/*
 * Turns an ArrayList of name/value entry dictionaries into one string-keyed dictionary. Names and
 * values are tokenized when "ApplyTokens" is on. Anything other than an ArrayList is returned
 * unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common.Actions;
using SelteRo.Common.TypeEx;

namespace SelteRo.Common.Config.ParameterTokenizers
{
	public class NameValueCollectionTokenizer : IParameterTokenizer
	{
		private readonly ParameterDefinition definition;

		public NameValueCollectionTokenizer(ParameterDefinition definition)
		{
			this.definition = definition ?? throw new ArgumentNullException(nameof(definition));
		}
		public object Tokenize(ActionContext context, object value)
		{
			if (!(value is ArrayList))
			{
				return value;
			}

			var applyTokens =definition.Settings.GetValue("ApplyTokens", true);
			// Duplicate names keep the last entry, so [{name:a,value:1},{name:a,value:2}] yields
			// a→2. Blank names are dropped. Keys are tokenized after deduplication.
			return (value as ArrayList)
				.Cast<Dictionary<string, object>>()
				.Select(GetNameValuePair)
				.GroupBy(kvp => kvp.Key)
				.Select(grp => grp.Last())
				.Where(kvp => !(kvp.Key).IsNullOrWhitespace())
				.ToDictionary(kvp => TokenizeKVP(context, kvp.Key, applyTokens), kvp => (object) TokenizeKVP(context, kvp.Value, applyTokens));
		}

		private string TokenizeKVP(ActionContext context, string item, bool applyTokens)
		{
			return applyTokens ? context.ApplyAllTokens(item) : item;
		}

		private KeyValuePair<string, string> GetNameValuePair(Dictionary<string, object> dict)
		{
			// A missing "name" or "value" entry becomes null rather than throwing.
			return new KeyValuePair<string, string>(dict.GetOrDefault("name", (object)null)?.ToString(), dict.GetOrDefault("value", (object)null)?.ToString());
		}


	}
}
