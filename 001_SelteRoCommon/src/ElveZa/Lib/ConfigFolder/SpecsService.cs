using System;
using System.Collections.Generic;
using System.IO;
using ElveZa.Specs;
using SelteRo.Common;
using SelteRo.Common.ConfigFolder;

namespace ElveZa.Lib.ConfigFolder.Models
{
    /// <summary>
    /// Where a kind of config folder is.
    /// </summary>
    public interface IConfigLocator
    {
        string ConfigPath { get; }
    }

    /// <summary>
    /// The common config folder of the SelteRo modules: DesktopModules/SelteRo/Common/Config.
    /// </summary>
    public class CommonConfigLocator : IConfigLocator
    {
        public string ConfigPath => Path.Combine(new AppInfo().CommonPath, "Config");
    }
}

namespace ElveZa.Lib.ConfigFolder.Services
{
    using ElveZa.Lib.ConfigFolder.Models;

    public interface ISpecsService<TSpec, TLocator>
    {
        /// <summary>
        /// The definitions of the spec type, by id.
        /// </summary>
        IDictionary<string, TSpec> GetDefinitions();
    }

    /// <summary>
    /// Reads the definitions from the spec type's folder ([SpecFolder]) of the located config
    /// folder.
    /// </summary>
    public class SpecsService<TSpec, TLocator> : ISpecsService<TSpec, TLocator> where TLocator : IConfigLocator, new()
    {
        public IDictionary<string, TSpec> GetDefinitions()
        {
            var folder = (SpecFolderAttribute) Attribute.GetCustomAttribute(typeof(TSpec), typeof(SpecFolderAttribute), true);
            var path = Path.Combine(new TLocator().ConfigPath, folder?.Folder ?? typeof(TSpec).Name);
            return new ConfigFolder<TSpec>(path, AppInfo.DnnMasterCacheKey).GetItems(eCommonConfigLoadOrder.DontLoad, null, "Id,Name");
        }
    }
}
