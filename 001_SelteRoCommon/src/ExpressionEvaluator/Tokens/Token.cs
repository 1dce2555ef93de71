/*
 * One lexical unit: its value, flags for identifier, operator, type or cast, an argument count and
 * a Ptr field.
 */
using System;

namespace SelteRo.Common.ExpressionEvaluator.Tokens
{
    [Serializable]
    class Token
    {
        public object Value;
        public bool IsIdent;
        public bool IsOperator;
        public bool IsType;
        public Type Type;
        public int ArgCount;
        public int Ptr;

        public bool IsCast;
    }
}
