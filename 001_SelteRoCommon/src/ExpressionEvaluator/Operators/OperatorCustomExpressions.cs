/*
 * Builds LINQ expression trees for member access and for operators that need special handling of
 * strings and booleans. MemberAccess resolves a name against a type or an instance as a method,
 * property or field. If that fails, it retries with string arguments and finally tries the
 * converter list, which handles members that turn a value into another type.
 */
using SelteRo.Common.Expressions.Operators.ExpressionConvertors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SelteRo.Common.ExpressionEvaluator.Operators
{
    class OperatorCustomExpressions
    {
        static List<ExpressionConverterBase> _memberConvertors;
        /// <summary>
        /// Created on first use. Converters are tried in this order, so an earlier match wins.
        /// </summary>
        static List<ExpressionConverterBase> _MemberConvertors
        {
            get
            {
                if (_memberConvertors == null)
                {
                    _memberConvertors = new List<ExpressionConverterBase>();
                    _memberConvertors.Add(new ExpressionConverterToDatetime());
                    _memberConvertors.Add(new ExpressionConverterToDouble());
                    _memberConvertors.Add(new ExpressionConverterToBool());
                    _memberConvertors.Add(new ExpressionConverterToString());
                }
                return _memberConvertors;
            }
        }
        static Expression GetConvertedResult(Expression le, string membername, List<Expression> args)
        {
            // Converters that target the type the value already has are skipped, and member names
            // are compared in lower case.
            var convertors = _MemberConvertors.Where(x => x.ConversionType != le.Type);
            foreach (var expressionMemberConvertor in convertors)
            {
                if (expressionMemberConvertor.MembersByType.Contains(membername.ToLower()))
                {
                    var result = expressionMemberConvertor.GetConvertedResult(le, membername, args);
                    if (result != null)
                        return result;
                }
            }
            return null;
        }

        public static Expression MemberAccess(Expression le, string membername, List<Expression> args)
        {
            return MemberAccess(le, membername, args, true);
        }

        public static Expression MemberAccess(Expression le, string membername, List<Expression> args, bool throwIfNotFound)
        {
            var argTypes = new List<Type>();
            args.ForEach(x => { argTypes.Add(x.Type); });
            Expression leTemp = null;

            Type memberAccessType = null;
            // A constant holding a Type means static access, so the instance expression stays null
            // for Call, Property and Field.
            if (le.Type.Name == "RuntimeType") // It's a type
            {
                memberAccessType = (Type)((ConstantExpression)le).Value;
            }
            else
            {
                memberAccessType = le.Type;
                leTemp = le;
            }

            // GetMethod picks an overload for the argument types. Each argument is then wrapped in
            // a conversion only where the numeric table ranks the parameter type higher, e.g. int
            // to double.
            var foundMethod = memberAccessType.GetMethod(membername, argTypes.ToArray());
            if (foundMethod != null)
            {
                var parms = foundMethod.GetParameters();
                for (var i = 0; i < parms.Length; i++)
                {
                    args[i] = TypeConversion.Convert(args[i], parms[i].ParameterType);
                }

                return Expression.Call(leTemp, foundMethod, args);
            }
            else
            {
                Expression result = null;

                // Maybe it's a property?
                var foundProperty = memberAccessType.GetProperty(membername);
                if (foundProperty != null) result = Expression.Property(leTemp, foundProperty);
                else
                {
                    var foundField = memberAccessType.GetField(membername);
                    if (foundField != null)
                        result = Expression.Field(leTemp, foundField);
                }

                if (result != null)
                {
                    // With arguments, the property or field is treated as an array and indexed by
                    // them.
                    if (args.Count > 0) // Arrays: array.property
                        return Expression.ArrayIndex(result, args);

                    return result;
                }

                // When all else fails, try and convert the parameters to a string
                if (args.Any(x => x.Type != typeof(string)))
                {
                    // Last ditch effort to try and convert the params to a string
                    var args2 = args.Select(x => (Expression)Expression.Constant(x.ToString())).ToList();
                    result = MemberAccess(le, membername, args2, false);
                    if (result != null)
                    {
                        return result;
                    }
                }

                // Reached when the string retry finds nothing or when all arguments were already
                // strings.
                result = GetConvertedResult(le, membername, args);
                if (result != null)
                    return result;
            }

            if (throwIfNotFound)
                throw new Exception(string.Format("Member not found: {0}.{1}", le.Type.Name, membername));

            return null;
        }

        public static Expression Add(Expression le, Expression re)
        {
            // Two strings are joined through String.Concat. Any other pair uses the type's
            // addition operator, which Expression.Add rejects when none exists.
            if (le.Type == typeof(string) && re.Type == typeof(string))
            {
                return Expression.Add(le, re, typeof(string).GetMethod("Concat", new Type[] { typeof(string), typeof(string) }));
            }
            else
                return Expression.Add(le, re);
        }

        public static Expression Contains(Expression le, Expression re)
        {
            // String containment. If either operand is not a string, the result is a constant
            // false instead of an error.
            if (le.Type == typeof(string) && re.Type == typeof(string))
            {
                return Expression.Call(le, typeof(string).GetMethod("Contains", new Type[] { typeof(string) }), re);
            }
            else
                return Expression.Constant(false);
        }

        public static UnaryExpression Not(Expression le)
        {
            // A non-bool operand is parsed from its expression text with quotes trimmed, so a
            // constant "True" becomes true. Any other text makes bool.Parse throw FormatException.
            if (le.Type != typeof(bool))
                le = Expression.Constant(bool.Parse(le.ToString().Trim('"')));

            return Expression.Not(le);
        }
    }
}
