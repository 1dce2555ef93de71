/*
 * A contract that returns content with its tokens applied.
 */
namespace ElveZa.Tokens.Contracts
{
    public interface ITokenizer
    {
        string ApplyTokens(string content);
    }
}
