using SelteRo.Common.Actions;

namespace SelteRo.Common.Config.ParameterTokenizers
{
    /// <summary>
    /// Applies the tokens of a context to a parameter's value, by the rules of its type.
    /// </summary>
    public interface IParameterTokenizer
    {
        object Tokenize(ActionContext context, object value);
    }
}
