/*
 * Maps operator classes to the functions that turn an operator and its parsing state into an
 * expression. OpFuncArgs bundles that state. A single instance, built at type initialisation,
 * holds the table for MethodOperator, TypeOperator, UnaryOperator and BinaryOperator.
 */
using SelteRo.Common.ExpressionEvaluator.Tokens;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SelteRo.Common.ExpressionEvaluator.Operators
{
    class OpFuncArgs
    {
        public Queue<Token> TempQueue;
        public Stack<Expression> ExprStack;
        public Token T;
        public IOperator Op;
        public List<Expression> Args;
    }

    class OpFuncServiceLocator
    {
        private readonly Dictionary<Type, Func<OpFuncArgs, Expression>> _typeActions = new Dictionary<Type, Func<OpFuncArgs, Expression>>();

        private static readonly OpFuncServiceLocator Instance = new OpFuncServiceLocator();

        private OpFuncServiceLocator()
        {
            _typeActions.Add(typeof(MethodOperator), OpFuncServiceProviders.MethodOperatorFunc);
            _typeActions.Add(typeof(TypeOperator), OpFuncServiceProviders.TypeOperatorFunc);
            _typeActions.Add(typeof(UnaryOperator), OpFuncServiceProviders.UnaryOperatorFunc);
            _typeActions.Add(typeof(BinaryOperator), OpFuncServiceProviders.BinaryOperatorFunc);
        }

        public static Func<OpFuncArgs, Expression> Resolve(Type type)
        {
            return Instance.ResolveType(type);
        }

        Func<OpFuncArgs, Expression> ResolveType(Type type)
        {
            // Lookup is by exact runtime type, so subclasses and unregistered kinds such as
            // IndexOperator throw KeyNotFoundException.
            return _typeActions[type];
        }
    }
}
