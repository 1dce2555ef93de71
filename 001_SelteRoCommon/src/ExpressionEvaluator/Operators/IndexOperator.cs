/*
 * Operator whose builder takes two expressions. It is registered with no operand type, and
 * Arguments stays at its default of 0.
 */
using System;
using System.Linq.Expressions;

namespace SelteRo.Common.ExpressionEvaluator.Operators
{
    class IndexOperator : Operator<Func<Expression, Expression, Expression>>
    {
        public IndexOperator(string value, int precedence, bool leftassoc, Func<Expression, Expression, Expression> func) : base(value, precedence, leftassoc, func, null)
        {
        }
    }
}
