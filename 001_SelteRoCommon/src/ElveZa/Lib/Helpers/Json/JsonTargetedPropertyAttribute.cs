/*
 * Puts a property into JsonTargetedSerializer output for the target named in For, or every target
 * when For is empty, and can rename it, skip it, lowercase its value or names, or write an enum as
 * its name.
 */
using System;

namespace ElveZa.Lib.Helpers.Json {
    [Obsolete("Switch to using DTOs and mappers pattern")]
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class JsonTargetedPropertyAttribute : Attribute {
        public string For { get; set; }
        public string Name { get; set; }
        public bool EnumAsString { get; set; }
        public bool Lowercase { get; set; }
        public bool Ignore { get; set; }
        public bool LowercaseNames { get; set; }
    }
}
