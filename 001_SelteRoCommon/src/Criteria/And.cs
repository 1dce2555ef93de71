/*
 * Joins criteria with logical AND, both as a parenthesized SQL fragment and as an in-memory check
 * against a property dictionary.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Criteria
{
    public class And : ICriteria
    {
        public List<ICriteria> Restrictions { get; set; }

        public And(params ICriteria[] restrictions)
        {
            Restrictions = new List<ICriteria>();
            if(restrictions != null)
                Restrictions.AddRange(restrictions);
        }

        public string ToSql(SqlUtil.eContext context)
        {
            // An empty list yields no SQL at all, whereas IsMatch treats an empty list as a match.
            if (Restrictions == null || Restrictions.Count == 0) return "";
            // With two criteria rendering "X" and "Y", the result is "(X AND Y)".
            return "(" + string.Join(" AND ", Restrictions.Select(r => r.ToSql(context)).ToArray()) + ")";
        }

        public bool IsMatch(IDictionary<string, object> objectProperties, MatchOptions options)
        {
            foreach (var c in Restrictions)
            {
                // The loop returns false at the first failing criterion.
                if (!c.IsMatch(objectProperties, options))
                    return false;
            }

            return true;
        }
    }
}
