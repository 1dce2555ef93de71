/*
 * A contract for one named config setting. It covers the setting's value, its override and
 * inheritance flags, who last changed it and when, and how it is written to XML or JSON, read back
 * from text and copied.
 */
using System;
using System.Xml;

namespace SelteRo.Common.Orm.ScaleConfig
{
    /// <summary>
    /// One named setting of a config, with its inheritance rules.
    /// </summary>
    public interface ISetting
    {
        string Name { get; set; }
        object ValueObj { get; set; }
        bool CanOverride { get; set; }
        bool Inherit { get; set; }
        DateTime LastModified { get; set; }
        int? LastModifiedBy { get; set; }
        string TokenizedValue { get; }
        string ToJsonSettings();
        void SerializeIn(XmlWriter writer);
        void Deserialize(string fromContent);
        void Deserialize(string fromContent, object defaultValue);
        ISetting Clone();
    }
}
