/*
 * Operator whose builder turns a single operand expression into a UnaryExpression. Arguments is
 * fixed at 1 and no operand type is set.
 */
using System;
using System.Linq.Expressions;

namespace SelteRo.Common.ExpressionEvaluator.Operators
{
    [Serializable]
    class UnaryOperator : Operator<Func<Expression, UnaryExpression>>
    {
        public UnaryOperator(string value, int precedence, bool leftassoc, Func<Expression, UnaryExpression> func) : base(value, precedence, leftassoc, func, null)
        {
            Arguments = 1;
        }
    }
}
