using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SelteRo.Common.Actions.Result;
using SelteRo.Common.Criteria;

namespace SelteRo.Common.Actions
{
    public class ContextFieldDef
    {
        public string Name { get; set; }

        public Type Type { get; set; }

        /// <summary>
        /// Copies only Name and Type.
        /// </summary>
        public ContextFieldDef Clone()
        {
            return new ContextFieldDef
            {
                Name = Name,
                Type = Type
            };
        }
    }

    /// <summary>
    /// An object-like object in which all sub-entities have a a predefined list of the same properties.
    /// You can have any number of sub-entities in the list.
    /// </summary>
    public class ContextList : ContextCollection
    {
        public List<ContextEntity> Entities { get; set; }
        public override IList<ContextFieldDef> Properties { get; set; }

        public ContextList()
        {
            Entities = new List<ContextEntity>();
            Properties = new List<ContextFieldDef>();
        }

        /// <summary>
        /// Returns every entity in Entities, in list order.
        /// </summary>
        public override IEnumerator<ContextEntity> GetEnumerator()
        {
            return Entities.GetEnumerator();
        }

        /// <summary>
        /// Each entity's fields become a case-insensitive name-to-value map for the criteria. The
        /// result holds the same entity instances, not clones, and a copy of the Properties list.
        /// </summary>
        public override ContextCollection Filter(ICriteria criteria)
        {
            return new ContextList()
            {
                Properties = Properties.ToList(),
                Entities = Entities
                    .Where(x => criteria.IsMatch(x.Fields.ToDictionary(
                            entry => entry.Key,
                            entry => entry.Value.ValueObj,
                            StringComparer.OrdinalIgnoreCase)
                        )
                    )
                    .ToList()
            };
        }
    }
}
