/*
 * Operator whose builder turns one operand and a Type into a UnaryExpression. Arguments is 1 and
 * no operand type is set.
 */
using System;
using System.Linq.Expressions;

namespace SelteRo.Common.ExpressionEvaluator.Operators
{
    class TypeOperator : Operator<Func<Expression, Type, UnaryExpression>>
    {
        public TypeOperator(string value, int precedence, bool leftassoc, Func<Expression, Type, UnaryExpression> func) : base(value, precedence, leftassoc, func, null)
        {
            Arguments = 1;
        }
    }
}
