/*
 * Default tokenizer: the value is read as a string and all context tokens are applied, unless
 * "ApplyTokens" is false.
 */
using System;
using SelteRo.Common.Actions;


namespace SelteRo.Common.Config.ParameterTokenizers
{
	public class StringParameterTokenizer : IParameterTokenizer
	{
		private readonly ParameterDefinition definition;
		private const string parameterKey = "value";


		public StringParameterTokenizer(ParameterDefinition definition)
		{
			this.definition =  definition ?? throw new ArgumentNullException(nameof(definition));
		}

		public object Tokenize(ActionContext context, object value)
		{

			var applyTokens = definition.Settings.GetValue("ApplyTokens", true);

			if (!applyTokens)
			{
				return value;
			}

			// The value is wrapped so SettingsDictionary.GetValue converts it to a string, with ""
			// as the default.
			var settings = new SettingsDictionary { { parameterKey, value } };

			return context.ApplyAllTokens(settings.GetValue(parameterKey, ""));
		}
	}
}
