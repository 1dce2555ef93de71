using System.Collections.Generic;
using System.Linq.Expressions;

namespace SelteRo.Common.Orm.ActiveTable
{
    /// <summary>
    /// Convenience class for providing a LazyList in a HasMany relation.
    /// </summary>
    public class LazyList<T> : List<T>
    {
    }

    /// <summary>
    /// Provides a lazily loaded dictionary, based on a HasMany relation.
    /// 
    /// This currently works only for string dictionaries.
    /// </summary>
    public class LazyDictionary<T> : TypeEx.SerializableDictionary<string, T>
    {
    }
}
