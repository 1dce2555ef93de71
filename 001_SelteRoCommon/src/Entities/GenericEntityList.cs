/*
 * Wraps a list of string-keyed dictionaries as an entity collection. The first entry's keys become
 * the property list. Filter builds a new list of the entries the criteria match. Enumeration turns
 * each dictionary into a ContextEntity whose name and id come from the configured id column or,
 * failing that, an "id" key.
 */
using SelteRo.Common.Actions;
using SelteRo.Common.Criteria;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Entities
{
    /// <summary>
    /// Exposes raw dictionaries as entities. Filter keeps the entries the criteria match.
    /// </summary>
    public class GenericEntityList : EntityCollection
    {
        public override IList<ContextFieldDef> Properties { get; set; }
        List<Dictionary<string, object>> Entries { get; set; }
        string IdColumnName { get; set; }

        public GenericEntityList(List<Dictionary<string, object>> entries, string idColumnName)
        {
            Entries = entries;
            IdColumnName = idColumnName;

            // Properties are taken from the first entry only, and a null or empty list gives no
            // properties. Keys that appear only in later entries still become fields but are not
            // listed here.
            Properties = new List<ContextFieldDef>();
            if (entries != null && entries.Count > 0)
                foreach (var key in entries.First().Keys)
                    Properties.Add(new ContextFieldDef { Name = key });
        }

        public override EntityCollection Filter(ICriteria criteria)
        {
            return new GenericEntityList(Entries.Where(entry => criteria.IsMatch(entry)).ToList(), IdColumnName);
        }

        public override IEnumerator<ContextEntity> GetEnumerator()
        {
            foreach (var entry in Entries)
            {
                // Field names are matched case-insensitively, so an entry holding two keys that
                // differ only by case makes Add throw.
                var fields = new Dictionary<string, ContextField>(StringComparer.OrdinalIgnoreCase);
                string name = null;

                // Example: with IdColumnName "Code", {Code: "A1", id: 7} gives name "A1". If Code
                // is missing or null, the "id" value "7" is used instead. Key lookups use the
                // entry's own comparer.
                if (entry.ContainsKey(IdColumnName))
                    name = entry[IdColumnName]?.ToString();
                if (name == null && entry.ContainsKey("id"))
                    name = entry["id"]?.ToString();

                if (name == null)
                {
                    throw new Exception("Entry " + IdColumnName + " or 'id' was not found in the entry: " + JsonUtil.SerializeObject(entry, false) + ".");
                }

                foreach (var field in entry.Keys)
                {
                    // Each value is stored as its ToString text; a null value stays null.
                    fields.Add(field, new ContextField()
                    {
                        Name = field,
                        ValueObj = entry[field]?.ToString(),
                        Id = field
                    });
                }

                yield return new ContextEntity() { Name = name, Id = name, Fields = fields };
            }
        }
    }
}
