using SelteRo.Common.Config;
using SelteRo.Common.Config.ParameterTokenizers;

namespace ElveZa.Parameters.Tokenizers
{
    public interface IParameterTokenizerFactory
    {
        /// <summary>
        /// The tokenizer for a parameter of the definition's type; null gives the one that leaves
        /// values as they are.
        /// </summary>
        IParameterTokenizer GetTokenizer(ParameterDefinition definition);
    }

    /// <summary>
    /// The tokenizers of ParameterTokenizerFactory.
    /// </summary>
    public class ParameterTokenizerFactoryService : IParameterTokenizerFactory
    {
        public IParameterTokenizer GetTokenizer(ParameterDefinition definition) => ParameterTokenizerFactory.GetTokenizer(definition);
    }
}
