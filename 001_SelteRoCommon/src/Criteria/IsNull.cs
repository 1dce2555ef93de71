using SelteRo.Common.Orm.ActiveTable;
using System.Collections.Generic;

namespace SelteRo.Common.Criteria
{
    /// <summary>
    /// Implements a criteria for null values on a property
    /// </summary>
    public class IsNull : ICriteria
    {
        /// <summary>
        /// The property name to evaluate
        /// </summary>
        public string Name { get; private set; }

        public IsNull(string name)
        {
            Name = name;
        }

        public string ToSql(SqlUtil.eContext context)
        {
            return $"[{Name}] IS NULL";
        }

        public bool IsMatch(IDictionary<string, object> objectProperties, MatchOptions options)
        {
            // A missing property, or no properties at all, counts as null unless
            // FalseWhenPropertyNotFound is set.
            if (objectProperties == null || !objectProperties.TryGetValue(Name, out var value))
                return (options & MatchOptions.FalseWhenPropertyNotFound) != MatchOptions.FalseWhenPropertyNotFound;

            return value == null;
        }
    }
}
