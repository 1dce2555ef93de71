/*
 * Returns the value unchanged, for parameter types that need no tokenizing.
 */
using SelteRo.Common.Actions;


namespace SelteRo.Common.Config.ParameterTokenizers
{
	public class NullTokenizer : IParameterTokenizer
	{
		public object Tokenize(ActionContext context, object value)
		{
			return value;
		}
	}
}
