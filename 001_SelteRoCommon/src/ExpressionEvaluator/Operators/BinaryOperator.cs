/*
 * Operator whose builder combines two operand expressions into one. It records the operand type it
 * is given, while the other operator kinds pass null.
 */
using System;
using System.Linq.Expressions;

namespace SelteRo.Common.ExpressionEvaluator.Operators
{
    [Serializable]
    class BinaryOperator : Operator<Func<Expression, Expression, Expression>>
    {
        public BinaryOperator(string value, int precedence, bool leftassoc, Func<Expression, Expression, Expression> func, Type operandsType) : base(value, precedence, leftassoc, func, operandsType)
        {
            Arguments = 2;
        }
    }
}
