/*
 * Brings the two operands of an expression to compatible types before an operator is built, and
 * widens single expressions to a requested numeric type. Numeric types are ranked in a precedence
 * table held by one private instance, and the lower-ranked side is converted to the higher. Mixed
 * cases with strings, dates, booleans or a declared operand type go through a fixed chain where
 * the first matching case wins.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SelteRo.Common.ExpressionEvaluator
{
    internal class TypeConversion
    {
        internal static void Convert(ref Expression le, ref Expression re, Type operandType)
        {
            // int is always widened to double first. For example, int 3 with long 4 becomes double
            // 3, and the long is then raised to double too.
            le = ConvertIntToDouble(le);
            re = ConvertIntToDouble(re);

            // Equal ranks leave both sides unchanged. Decimal, char and other unranked types go to
            // the chain below.
            if (Instance._typePrecedence.ContainsKey(le.Type) && Instance._typePrecedence.ContainsKey(re.Type))
            {
                if (Instance._typePrecedence[le.Type] > Instance._typePrecedence[re.Type])
                    re = Expression.Convert(re, le.Type);

                if (Instance._typePrecedence[le.Type] < Instance._typePrecedence[re.Type])
                    le = Expression.Convert(le, re.Type);
            }
            else
            {
                bool bolResult;

                // A blank string, quotes trimmed, against a DateTime becomes DateTime.MinValue, so
                // empty text compares as the earliest date.
                if (re.Type == typeof(DateTime) && le.Type == typeof(string) && ConvertUtils.IsNullOrWhitespace(le.ToString().Trim('\'', '"')))
                {
                    le = Expression.Constant(DateTime.MinValue);
                    return;
                }
                else if (le.Type == typeof(DateTime) && re.Type == typeof(string) && ConvertUtils.IsNullOrWhitespace(re.ToString().Trim('\'', '"')))
                {
                    re = Expression.Constant(DateTime.MinValue);
                    return;
                }
                else if (re.Type == typeof(DateTime) && le.Type == typeof(string))
                {
                    re = Expression.Constant(re.ToString());
                    return;
                }
                else if (le.Type == typeof(DateTime) && re.Type == typeof(string))
                {
                    le = Expression.Constant(le.ToString());
                    return;
                }
                else if (Instance._typePrecedence.ContainsKey(le.Type) && re.Type == typeof(string))
                {
                    re = Expression.Constant(ConvertUtils.Cast(re.ToString(), le.Type, ConvertUtils.GetDefault(le.Type), true));
                }
                else if (Instance._typePrecedence.ContainsKey(re.Type) && le.Type == typeof(string))
                {
                    le = Expression.Constant(ConvertUtils.Cast(le.ToString(), re.Type, ConvertUtils.GetDefault(re.Type), true));
                }
                else if (operandType != null)
                {
                    if (operandType != re.Type)
                        re = Expression.Constant(ConvertUtils.Cast(re.ToString(), operandType, ConvertUtils.GetDefault(operandType), true));

                    if (operandType != le.Type)
                        le = Expression.Constant(ConvertUtils.Cast(le.ToString(), operandType, ConvertUtils.GetDefault(operandType), true));
                    return;
                }
                else if (le.Type == typeof(bool) && re.Type == typeof(string) && Boolean.TryParse(re.ToString().Trim('"'), out bolResult))
                {
                    re = Expression.Constant(bolResult);
                    return;
                }
                else if (re.Type == typeof(bool) && le.Type == typeof(string) && Boolean.TryParse(le.ToString().Trim('"'), out bolResult))
                {
                    le = Expression.Constant(bolResult);
                    return;
                }
                else if (re.Type != le.Type)
                {
                    if (re.Type != typeof(string))
                    {
                        re = Expression.Constant(re.ToString());
                    }
                    if (le.Type != typeof(string))
                    {
                        le = Expression.Constant(le.ToString());
                    }
                    return;
                }
            }
        }

        private static readonly TypeConversion Instance = new TypeConversion();
        private readonly Dictionary<Type, int> _typePrecedence;

        static private Expression ConvertIntToDouble(Expression expr)
        {
            if (expr.Type == typeof(int))
            {
                return Expression.Convert(expr, typeof(double));
            }
            else
            {
                return expr;
            }
        }

        /// <summary>
        /// Only widens: int to double gets a conversion, while double to int, or any unranked type,
        /// returns le as it is.
        /// </summary>
        internal static Expression Convert(Expression le, Type type)
        {
            if (Instance._typePrecedence.ContainsKey(le.Type) && Instance._typePrecedence.ContainsKey(type) && Instance._typePrecedence[le.Type] < Instance._typePrecedence[type])
                return Expression.Convert(le, type);
            return le;
        }

        private TypeConversion()
        {
            _typePrecedence = new Dictionary<Type, int>();
            // Higher numbers win, both in pairwise conversion and in single-expression widening.
            _typePrecedence.Add(typeof(byte), 0);
            _typePrecedence.Add(typeof(int), 1);
            _typePrecedence.Add(typeof(short), 2);
            _typePrecedence.Add(typeof(long), 3);
            _typePrecedence.Add(typeof(float), 4);
            _typePrecedence.Add(typeof(double), 5);
        }
    }
}
