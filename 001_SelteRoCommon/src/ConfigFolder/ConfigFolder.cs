using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SelteRo.Common.Dnn;

namespace SelteRo.Common.ConfigFolder
{
    /// <summary>
    /// Whether the common definitions are read besides a folder's own.
    /// </summary>
    public enum eCommonConfigLoadOrder
    {
        DontLoad
    }

    /// <summary>
    /// The definitions a folder holds, one JSON file (*.json) each. They are cached until a file
    /// of the folder or the master cache key changes.
    /// </summary>
    public class ConfigFolder<T>
    {
        public ConfigFolder(string folderPath, string masterCacheKey)
        {
            FolderPath = folderPath;
            MasterCacheKey = masterCacheKey;
        }

        public string FolderPath { get; }
        public string MasterCacheKey { get; }

        /// <summary>
        /// The definitions the filter keeps (all without one), by the first of the key fields
        /// ("Id,Name") that a definition has a value for, else by file name.
        /// </summary>
        public Dictionary<string, T> GetItems(eCommonConfigLoadOrder loadOrder, Func<T, bool> filter, string keyFields)
        {
            var items = DnnCache.GetOrCreate("SelteRo.Common.ConfigFolder." + typeof(T).FullName + "." + FolderPath, () =>
            {
                var files = Directory.Exists(FolderPath) ? Directory.GetFiles(FolderPath, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray() : new string[0];
                return new CacheItem<Dictionary<string, T>>
                {
                    Item = files.Select(f => new { File = f, Item = JsonUtil.DeserializeObject<T>(File.ReadAllText(f), new DeserializationOptions { ObjectToSettingsDictionary = true, ObjectToArray = true }) })
                        .ToDictionary(x => KeyOf(x.Item, x.File, keyFields), x => x.Item, StringComparer.OrdinalIgnoreCase),
                    Deps = new DotNetNuke.Services.Cache.DNNCacheDependency(files.Concat(new[] { FolderPath }).ToArray(), MasterCacheKey == null ? new string[0] : new[] { MasterCacheKey })
                };
            });
            return items.Where(x => filter == null || filter(x.Value)).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        }

        private static string KeyOf(T item, string file, string keyFields)
        {
            foreach (var field in (keyFields ?? "").Split(',').Select(f => f.Trim()).Where(f => f.Length > 0))
            {
                var value = typeof(T).GetProperty(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(item, null) as string;
                if (!string.IsNullOrEmpty(value))
                    return value;
            }
            return Path.GetFileNameWithoutExtension(file);
        }
    }
}
