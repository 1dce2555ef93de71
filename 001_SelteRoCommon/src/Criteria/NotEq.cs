using SelteRo.Common.Orm.ActiveTable;
using System.Collections.Generic;

namespace SelteRo.Common.Criteria
{
    /// <summary>
    /// Implements a non-equality comparison
    /// </summary>
    public class NotEq : ICriteria
    {
        /// <summary>
        /// The name of the property to compare
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The value to compare with
        /// </summary>
        public object Val { get; private set; }

        public NotEq(string name, object val)
        {
            Name = name;
            Val = val;
        }

        public string ToSql(SqlUtil.eContext context)
        {
            // A null value becomes IS NOT NULL, because "!= NULL" never matches in SQL.
            if (Val == null)
                return $"[{Name}] IS NOT NULL";

            return $"[{Name}] != {SqlUtil.EncodeSql(Val, true, context)}";
        }

        public bool IsMatch(IDictionary<string, object> objectProperties, MatchOptions options)
        {
            // A missing or null property differs from any non-null value, mirroring the SQL form.
            if (objectProperties == null || !objectProperties.TryGetValue(Name, out var value) || value == null)
                return Val != null;

            // Uses the stored value's Equals, so types must agree: a boxed int 5 is not equal to a
            // long 5.
            return !value.Equals(Val);
        }
    }
}
