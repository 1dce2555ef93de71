/*
 * Operator table keyed by symbol. It also records each symbol's first character, so a scanner can
 * reject a position quickly before checking one- and two-character symbols.
 */
using System;
using System.Collections.Generic;

namespace SelteRo.Common.ExpressionEvaluator.Operators
{
    [Serializable]
    class OperatorCollection : Dictionary<string, IOperator>
    {
        private readonly List<char> _firstlookup = new List<char>();

        public new void Add(string key, IOperator op)
        {
            _firstlookup.Add(key[0]);
            base.Add(key, op);
        }

        public bool ContainsFirstKey(char key)
        {
            return _firstlookup.Contains(key);
        }

        public bool IsOperator(string c)
        {
            int p = 0;

            return IsOperator(c, ref p) != null;
        }

        /// <summary>
        /// Tries a two-character symbol first, then a single character. On a two-character match p
        /// moves to the second character. Example: with "=" and "==" registered, "a==b" at p=1
        /// returns "==" and p becomes 2. p must index into str.
        /// </summary>
        public string IsOperator(string str, ref int p)
        {
            string result = null;

            if (ContainsFirstKey(str[p]))
            {
                string op;
                if (str.Substring(p).Length > 1)
                {
                    op = str.Substring(p, 2);
                    if (ContainsKey(op))
                    {
                        p++;
                        result = op;
                    }
                }
                if (result == null)
                {
                    op = str.Substring(p, 1);
                    if (ContainsKey(op))
                        result = op;
                }
            }
            return result;
        }
    }
}
