using SelteRo.Common.Actions;
using SelteRo.Common.Criteria;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;

namespace SelteRo.Common.Actions
{
    /// <summary>
    /// <para>
    /// The 'ContextCollection' class wraps around a collection of 'ContextEntity' objects,
    /// offering enumerating, dynamic addition and special filtering.
    /// </para>
    /// <para>
    /// A native implementation is 'ContextList'.
    /// Alternatively, a specialised implementation could use a database query or have other inner workings.
    /// </para>
    /// </summary>
    public abstract class ContextCollection : IEnumerable<ContextEntity>
    {
        /// <summary>
        /// All fields of all contained 'ContextEntity's, must have the same fields.
        /// </summary>
        public abstract IList<ContextFieldDef> Properties { get; set; }

        #region Enumeration 

        /// <returns>An enumerator that iterates through entities that have not been deleted and match the current filter</returns>
        public abstract IEnumerator<ContextEntity> GetEnumerator();

        /// <returns>Calls and returns 'GetEnumerator()'</returns>
        /// <inheritdoc />
        public virtual IEnumerator<ContextEntity> GetAllEnumerator()
        {
            // The base returns the same sequence as GetEnumerator. It is virtual so a subclass can
            // return a different one.
            return GetEnumerator();
        }

        /// <inheritdoc />
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Non-generic callers see the same filtered sequence.
            return GetEnumerator();
        }

        /// <returns>The number of elements in the enumerable collection
        /// that have not been deleted and match the current filter</returns>
        public virtual int GetCount()
        {
            // Walks the whole sequence, so the cost grows with the count. A subclass backed by a
            // query can override this with a cheaper count. The using disposes the enumerator even
            // if MoveNext throws.
            int count = 0;
            using (var enumerator = GetEnumerator())
            {
                while (enumerator.MoveNext()) count++;
            }

            return count;
        }

        #endregion

        /// <param name="criteria">A criteria object, with support for fields 'Deleted' & all fields in 'Properties'</param>
        /// <returns>A new collection containing only matching entities</returns>
        public abstract ContextCollection Filter(ICriteria criteria);
    }
}
