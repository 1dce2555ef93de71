using System.Collections;
using System.Collections.Generic;

namespace SelteRo.Common.TypeEx
{
    /// <summary>
    /// Rows of named values, as a grid parameter keeps them.
    /// </summary>
    public class ListOfItems : List<Dictionary<string, object>>
    {
        public ListOfItems()
        {
        }

        public ListOfItems(IEnumerable<Dictionary<string, object>> rows) : base(rows)
        {
        }

        public void AddItems(IList items)
        {
            foreach (var item in items)
                Add(item as Dictionary<string, object> ?? new Dictionary<string, object>((IDictionary<string, object>) item));
        }
    }
}
