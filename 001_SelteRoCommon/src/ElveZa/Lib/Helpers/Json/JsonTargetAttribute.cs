/*
 * Marks a class as writable by JsonTargetedSerializer for one named target, or for any target when
 * the name is empty, with class-wide name-lowercasing and enum-as-name switches.
 */
using System;

namespace ElveZa.Lib.Helpers.Json {
    [Obsolete("Switch to using DTOs and mappers pattern")]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class JsonTargetAttribute : Attribute {
        public string Name { get; set; }
        public bool Lowercase { get; set; }
        public bool EnumAsString { get; set; }

        public JsonTargetAttribute(string name) {
            Name = name;
        }
    }
}
