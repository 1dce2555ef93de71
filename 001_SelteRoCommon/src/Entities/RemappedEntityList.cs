/*
 * Projects each entity of a source collection onto new field names. A mapping collection supplies
 * pairs of source and target property names, and each source field present is copied under its
 * target name. Extra fields are computed by token replacement in a shared ActionContext. The
 * constructor reads the mapping once and checks that both name properties exist. Enumeration is
 * lazy and reads the source again each time.
 */
using SelteRo.Common.Actions;
using SelteRo.Common.Criteria;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Entities
{
    public class RemappedEntityList : EntityCollection
    {
        public EntityCollection Source { get; private set; }
        public EntityCollection Mapping { get; private set; }
        public string MappingEntitySourcePropertyName { get; private set; }
        public string MappingEntityTargetPropertyName { get; private set; }
        List<ContextEntity> _Mapping = null;

        public override IList<ContextFieldDef> Properties { get; set; }
        public IDictionary<string, string> AdditionalProperties { get; set; }

        public ActionContext Context { get; set; }

        public override EntityCollection Filter(ICriteria criteria)
        {
            return this;
        }

        public RemappedEntityList(ActionContext context, EntityCollection source, EntityCollection mapping, string mappingEntitySourcePropertyName, string mappingEntityTargetPropertyName, IDictionary<string, string> additionalProperties)
        {
            Source = source;
            Mapping = mapping;
            MappingEntitySourcePropertyName = mappingEntitySourcePropertyName;
            MappingEntityTargetPropertyName = mappingEntityTargetPropertyName;
            AdditionalProperties = additionalProperties;

            Context = context;

            // Read once, so the constructor and every enumeration use the same mapping entities.
            _Mapping = Mapping.ToList();

            // Both checks compare names case-insensitively against the mapping's declared
            // properties. A missing one throws before any property list is built.
            if (!Mapping.Properties.Any(y => string.Equals(y.Name, MappingEntityTargetPropertyName, StringComparison.OrdinalIgnoreCase)))
                throw new Exception("The mapping entity does not contain a " + MappingEntityTargetPropertyName + " property.");

            if (!Mapping.Properties.Any(y => string.Equals(y.Name, MappingEntitySourcePropertyName, StringComparison.OrdinalIgnoreCase)))
                throw new Exception("The mapping entity does not contain a " + MappingEntitySourcePropertyName + " property.");

            // Properties lists one target name per mapping entity, in mapping order, followed by
            // the keys of AdditionalProperties.
            var propNames = _Mapping.Select(x => x.Fields[MappingEntityTargetPropertyName].ValueObj?.ToString());

            Properties = new List<ContextFieldDef>();
            foreach (var propName in propNames)
                Properties.Add(new ContextFieldDef { Name = propName });

            // Add custom properties
            foreach (var item in AdditionalProperties.Keys)
                Properties.Add(new ContextFieldDef { Name = item });
        }

        public override IEnumerator<ContextEntity> GetEnumerator()
        {
            foreach (var entity in Source)
            {
                // The new entity keeps only the source Name; Id is not copied.
                var newEntity = new ContextEntity { Name = entity.Name };

                // The source entity's fields are written into Context before ApplyAllTokens runs
                // for the additional properties below, and they remain in Context after the entity
                // is yielded.
                foreach (var field in entity.Fields)
                    Context[field.Key] = field.Value;

                foreach (var mapping in _Mapping)
                {
                    var sourceProp = mapping.Fields[MappingEntitySourcePropertyName].ValueObj?.ToString();
                    var targetProp = mapping.Fields[MappingEntityTargetPropertyName].ValueObj?.ToString();

                    // Source fields with no mapping row are dropped. For example, a mapping row
                    // with source "Cust" and target "Customer" turns Cust=5 into Customer=5 and
                    // leaves the other fields out.
                    if (entity.Fields.ContainsKey(sourceProp))
                    {
                        newEntity.Fields[targetProp] = new ContextField()
                        {
                            Id = targetProp,
                            Name = targetProp,
                            ValueObj = entity.Fields[sourceProp].ValueObj
                        };
                    }

                    foreach (var p in AdditionalProperties)
                    {
                        newEntity.Fields[p.Key] = new ContextField()
                        {
                            Id = p.Key,
                            Name = p.Key,
                            ValueObj = Context.ApplyAllTokens(p.Value)
                        };
                    }
                }
                yield return newEntity;
            }
        }
    }
}
