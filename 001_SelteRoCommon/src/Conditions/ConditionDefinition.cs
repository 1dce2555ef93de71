/*
 * A serializable description of a condition: the evaluator type name to create, whether it needs a
 * portal, and the settings the evaluator reads.
 */
using System;
using System.Xml.Serialization;
using DotNetNuke.Entities.Portals;
using Newtonsoft.Json;

namespace SelteRo.Common.Conditions
{
    [Serializable]
    [XmlType(Namespace = "")]
    [XmlRoot("Condition", IsNullable = true, Namespace = "")]
    public class ConditionDefinition
    {
        public string TypeStr { get; set; }
        public bool RequiresPortal { get; set; }

        private SettingsDictionary _settings;
        public SettingsDictionary Settings
        {
            // Settings never returns null: a missing dictionary is created on first read, and
            // assigning null stores a new empty one.
            get { return _settings ?? (_settings = new SettingsDictionary()); }
            set { _settings = value ?? new SettingsDictionary(); }
        }
    }
}
