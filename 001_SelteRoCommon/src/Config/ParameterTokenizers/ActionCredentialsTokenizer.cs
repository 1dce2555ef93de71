/*
 * Converts a credentials parameter into ActionCredentials for the context's portal. JSON text is
 * first parsed into a dictionary.
 */
using SelteRo.Common.Actions;
using SelteRo.Common.CredentialStore;
using System.Collections.Generic;

namespace SelteRo.Common.Config.ParameterTokenizers
{
	public class ActionCredentialsTokenizer : IParameterTokenizer
	{
		public object Tokenize(ActionContext context, object value)
		{
			if (value is string)
			{
				value = JsonUtil.Deserialize<Dictionary<string, object>>(value as string);
			}
			// Values that are neither JSON strings nor string-keyed dictionaries are returned
			// unchanged.
			if (typeof(IDictionary<string, object>).IsAssignableFrom(value.GetType()))
			{
				var dict = value as IDictionary<string, object>;
				return ActionCredentials.LoadFromDictionary(context, context.PortalSettings?.PortalId, dict);
			}
			return value;
		}
	}
}
