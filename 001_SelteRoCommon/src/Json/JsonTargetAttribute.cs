/*
 * Opts a class in to a named JSON target, with an empty Name matching all targets. Lowercase and
 * EnumAsString set defaults for its properties.
 */
using System;

namespace SelteRo.Common.Json
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class JsonTargetAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Lowercase { get; set; }
        public bool EnumAsString { get; set; }

        public JsonTargetAttribute(string name)
        {
            Name = name;
        }
    }
}
