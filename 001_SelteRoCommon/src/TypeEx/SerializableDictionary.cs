/*
 * A Dictionary subclass that adds no members or behavior.
 */
using System.Collections.Generic;

namespace SelteRo.Common.TypeEx
{
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
