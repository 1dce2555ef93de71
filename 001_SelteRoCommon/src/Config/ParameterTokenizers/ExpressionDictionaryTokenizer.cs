/*
 * Tokenizes "Select" parameter values. The value is normalized into a SettingsDictionary, and only
 * its "Expression" entry is run through the context's tokens, and only when the entry is flagged
 * as an expression. Values of other types are logged and returned untouched.
 */
using System;
using System.Collections.Generic;
using SelteRo.Common.Actions;
using SelteRo.Common.Logging;
using ElveZa.Logging;

namespace SelteRo.Common.Config.ParameterTokenizers
{
	public class ExpressionDictionaryTokenizer : IParameterTokenizer
	{
		private readonly ParameterDefinition definition;

		public ExpressionDictionaryTokenizer(ParameterDefinition definition)
		{
			this.definition = definition ?? throw new ArgumentNullException(nameof(definition));
		}

		public object Tokenize(ActionContext context, object value)
		{
			// With ApplyTokens off, or no value, the original value is returned as is, even if it
			// is a plain string.
			if (value == null || !definition.Settings.GetValue("ApplyTokens", true))
			{
				return value;
			}

			SettingsDictionary settings = null;

			// An existing SettingsDictionary is reused, so the token replacement below changes the
			// caller's instance.
			if (value is SettingsDictionary settingsDictionary)
			{
				settings = settingsDictionary;
			}
			else if (value is string sValue)
			{
				context.Log(eLogLevel.Debug, () => $"Received string value. SupportsExpressions: {definition.Settings.GetValue("SupportsExpressions", false)}");
				// A bare string is wrapped as a non-expression, so its text is never tokenized and
				// only the wrapped shape is returned.
				settings = new SettingsDictionary
				{
					["IsExpression"] = false,
					["Value"] = sValue
				};
			}
			else if (typeof(IDictionary<string, object>).IsAssignableFrom(value.GetType()))
			{
				settings = new SettingsDictionary(value as IDictionary<string, object>);
			}
			else
			{
				context.Log(eLogLevel.Debug, () => $"Unsupported parameter value type ({value.GetType().FullName}). Returning it untokenized/untouched.");
				return value;
			}

			// Only "Expression" is replaced; "Value" and any other entries are passed through as
			// they are.
			if (settings.IsExpression())
			{
				var expr = settings.GetValue("Expression", "");
				settings["Expression"] = context.ApplyAllTokens(expr);
			}
			return settings;
		}
	}
}
