using System;
using System.Collections.Generic;
using SelteRo.Common;
using SelteRo.Common.Config;

namespace ElveZa.Lists.Specs
{
    /// <summary>
    /// A list source as its definition file describes it: the type that supplies the items, its
    /// settings and the parameters it takes.
    /// </summary>
    public class ListSourceSpec
    {
        public string Id { get; set; }
        public string TypeStr { get; set; }
        public StringsDictionary Settings { get; set; } = new StringsDictionary();
        public List<ParameterDefinition> Parameters { get; set; } = new List<ParameterDefinition>();
    }
}

namespace ElveZa.Specs
{
    /// <summary>
    /// The folder, under a config folder, that holds the definitions of a spec type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SpecFolderAttribute : Attribute
    {
        public SpecFolderAttribute(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; }
    }
}
