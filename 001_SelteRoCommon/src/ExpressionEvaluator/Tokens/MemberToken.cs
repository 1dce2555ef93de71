/*
 * Operator token with symbol "." that carries the accessed member's name.
 */
namespace SelteRo.Common.ExpressionEvaluator.Tokens
{
    class MemberToken : OpToken
    {
        public MemberToken()
        {
            Value = ".";
        }

        public string Name { get; set; }
    }
}
