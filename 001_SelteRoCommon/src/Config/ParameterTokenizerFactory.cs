/*
 * Chooses how a parameter value is tokenized from the definition's Type string. Unknown non-null
 * types fall back to plain string tokenizing.
 */
using SelteRo.Common.Config.ParameterTokenizers;

namespace SelteRo.Common.Config
{
	public static class ParameterTokenizerFactory
	{
		public static IParameterTokenizer GetTokenizer(ParameterDefinition definition)
		{
			switch (definition?.Type)
			{
				case "NameValueCollection":
					return new NameValueCollectionTokenizer(definition);
				case "Grid":
					return new GridTokenizer(definition);
				case "ActionCredentials":
					return new ActionCredentialsTokenizer();
				case "CheckboxList":
				// A missing definition or Type gives the pass-through tokenizer, as CheckboxList
				// does.
				case null:
					return new NullTokenizer();
				case "Select":
					return new ExpressionDictionaryTokenizer(definition);
				default:
					return new StringParameterTokenizer(definition);
			}
		}
	}
}
