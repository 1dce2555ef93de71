/*
 * An equality criterion on one named value, written as SQL or tested against a property
 * dictionary; a null value means IS NULL in both forms.
 */
using System.Collections.Generic;

namespace SelteRo.Common.Criteria
{
    public class Eq : ICriteria
    {
        public string Name { get; private set; }

        public object Val { get; private set; }

        public Eq(string name, object val)
        {
            Name = name;
            Val = val;
        }

        public string ToSql(SqlUtil.eContext context)
        {
            if (Val == null)
                return $"[{Name}] IS NULL";

            return $"[{Name}] = {SqlUtil.EncodeSql(Val, true, context)}";
        }

        public bool IsMatch(IDictionary<string, object> objectProperties, MatchOptions options)
        {
            if (objectProperties == null || !objectProperties.TryGetValue(Name, out var value))
                return Val == null && (options & MatchOptions.FalseWhenPropertyNotFound) != MatchOptions.FalseWhenPropertyNotFound;

            return value == null ? Val == null : value.Equals(Val);
        }
    }
}
