/*
 * Operator whose builder takes a target expression, a member name and an argument list. It sets no
 * operand type and leaves Arguments at 0.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SelteRo.Common.ExpressionEvaluator.Operators
{
    class MethodOperator : Operator<Func<Expression, string, List<Expression>, Expression>>
    {
        public MethodOperator(string value, int precedence, bool leftassoc, Func<Expression, string, List<Expression>, Expression> func) : base(value, precedence, leftassoc, func, null)
        {
        }
    }
}
