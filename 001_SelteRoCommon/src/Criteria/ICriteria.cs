using System;
using System.Collections.Generic;

namespace SelteRo.Common.Criteria
{
    [Flags]
    public enum MatchOptions
    {
        None = 0,
        /// <summary>
        /// A property the object lacks fails the test instead of reading as null.
        /// </summary>
        FalseWhenPropertyNotFound = 1
    }

    /// <summary>
    /// A condition on named values, as SQL or tested on an object's properties.
    /// </summary>
    public interface ICriteria
    {
        string ToSql(SqlUtil.eContext context);

        bool IsMatch(IDictionary<string, object> objectProperties, MatchOptions options = MatchOptions.None);
    }
}
