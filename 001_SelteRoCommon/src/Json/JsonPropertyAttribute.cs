/*
 * Per-property options for the custom JsonSerializer. Several may sit on one property, each scoped
 * to a target through For, and an empty For applies to all targets.
 */
using System;

namespace SelteRo.Common.Json
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class JsonPropertyAttribute : Attribute
    {
        public string For { get; set; }
        public string Name { get; set; }
        public bool EnumAsString { get; set; }
        public bool Lowercase { get; set; }
        public bool Ignore { get; set; }
        public bool LowercaseNames { get; set; }
    }
}
