/*
 * Token marked as an operator, with its argument count starting at zero.
 */
using System;

namespace SelteRo.Common.ExpressionEvaluator.Tokens
{
    [Serializable]
    class OpToken : Token
    {
        public OpToken()
        {
            IsOperator = true;
            ArgCount = 0;
        }
    }
}
