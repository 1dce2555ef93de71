using System.Collections;
using System.Collections.Generic;
using SelteRo.Common.Criteria;

namespace SelteRo.Common.Actions
{
    /// <summary>
    /// Provides an interface on which access to list / entity items are abstracted
    /// </summary>
    public abstract class EntityCollection : IEnumerable<ContextEntity>
    {
        /// <summary>
        /// Gets the list of property instances which link this entity collection to a context
        /// </summary>
        public abstract IList<ContextFieldDef> Properties { get; set; }

        /// <summary>
        /// Gets a new filtered collection of the current one
        /// </summary>
        /// <param name="criteria">Must not be null</param>
        /// <returns></returns>
        public abstract EntityCollection Filter(ICriteria criteria);

        /// <summary>
        /// Gets an enumerator of ContextEntity objects. The resulting enumerator can be filtered prior to iterating on it.
        /// </summary>
        /// <returns></returns>
        public abstract IEnumerator<ContextEntity> GetEnumerator();

        /// <summary>
        /// Gets an enumerator of ContextEntity objects.
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerator<ContextEntity> GetAllEnumerator()
        {
            // Returns the same enumerator as GetEnumerator by default, so it is unfiltered only
            // where a subclass overrides it.
            return GetEnumerator();
        }
        
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Gets the count of elements in this collection
        /// </summary>
        /// <returns></returns>
        public virtual int GetCount()
        {
            int count = 0;
            // Counts by enumerating every item, so each call costs a full pass. The using block
            // disposes the enumerator even if iteration throws. Override when a cheaper count is
            // available.
            using (var enumerator = GetEnumerator())
            {
                while (enumerator.MoveNext())
                    count++;
            }

            return count;
        }
    }
}
