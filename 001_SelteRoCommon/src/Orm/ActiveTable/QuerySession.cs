using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SelteRo.Common.Orm.ActiveTable
{
    /// <summary>
    /// Hold the session between loads. Basically this will hold a queried object
    /// in the session. It is needed for lazy loaded fields that may be accessed later,
    /// and the setup can be done on the object (from the session) instead of the new object.
    /// </summary>
    public class QuerySession
    {
        private IDictionary<string, object> Entities { get; set; }

        public QuerySession()
        {
            Entities = new Dictionary<string, object>();
        }

        /// <summary>
        /// Gives e.g. "My.Item #5", or "My.Item #3, 7" for composite keys. A null key value
        /// contributes an empty string, so objects with unset keys collide.
        /// </summary>
        private string GetKey(Table table, object obj)
        {
            return string.Format("{0} #{1}", obj.GetType(), string.Join(", ", table.PrimaryKey.KeyFields.Select(
                x => ConvertUtils.ToStringOrDefault(x.GetValue(obj), null)).ToArray()));
        }

        public void Add(Table table, object obj)
        {
            // Adding an object with an existing key replaces the earlier entry.
            Entities[GetKey(table, obj)] = obj;
        }

        /// <summary>
        /// Returns null when no object with the same type and key values has been added.
        /// </summary>
        public object Get(Table table, object lazyObject)
        {
            string key = GetKey(table, lazyObject);
            if (Entities.ContainsKey(key))
                return Entities[key];
            return null;
        }
    }

}
