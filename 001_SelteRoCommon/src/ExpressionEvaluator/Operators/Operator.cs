/*
 * Base for every operator kind: it holds the symbol, precedence, associativity, optional operand
 * type and a builder delegate whose signature the subclass fixes through T. Arguments stays 0
 * unless a subclass assigns it.
 */
using System;

namespace SelteRo.Common.ExpressionEvaluator.Operators
{
    [Serializable]
    abstract class Operator<T> : IOperator
    {
        public T Func;

        protected Operator(string value, int precedence, bool leftassoc, T func, Type operandsType)
        {
            Value = value;
            Precedence = precedence;
            LeftAssoc = leftassoc;
            Func = func;
            OperandsType = operandsType;
        }

        public string Value { get; set; }
        public int Precedence { get; set; }
        public int Arguments { get; set; }
        public bool LeftAssoc { get; set; }
        public Type OperandsType { get; set; }
    }
}
