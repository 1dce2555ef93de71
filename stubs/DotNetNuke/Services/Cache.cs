// Stand-in for DNN's DotNetNuke.Services.Cache: the caching provider, a memory cache whose items
// can depend on files and on other cache keys, and expire.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Caching;

namespace DotNetNuke.Services.Cache
{
    public class DNNCacheDependency
    {
        public DNNCacheDependency(string[] fileNames, string[] cacheKeys)
        {
            FileNames = fileNames ?? new string[0];
            CacheKeys = cacheKeys ?? new string[0];
        }

        public string[] FileNames { get; }
        public string[] CacheKeys { get; }
    }

    public abstract class CachingProvider
    {
        private static readonly CachingProvider instance = new MemoryCachingProvider();

        public static CachingProvider Instance() => instance;

        public abstract object GetItem(string cacheKey);
        public abstract void Insert(string cacheKey, object itemToCache, DNNCacheDependency dependency, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback);
        public abstract void Remove(string cacheKey);
        public abstract void PurgeCache();

        public void Insert(string cacheKey, object itemToCache, DNNCacheDependency dependency)
            => Insert(cacheKey, itemToCache, dependency, System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration, CacheItemPriority.Normal, null);

        /// <summary>
        /// Clears by type: "Prefix" removes every key that starts with the data.
        /// </summary>
        public void Clear(string type, string data)
        {
            // Any type other than "Prefix" clears every key in this stub, whereas DNN's provider
            // clears only the caches tied to the named type.
            foreach (var key in Keys().Where(k => type != "Prefix" || k.StartsWith(data, StringComparison.Ordinal)).ToList())
                Remove(key);
        }

        protected abstract IEnumerable<string> Keys();
    }

    internal class MemoryCachingProvider : CachingProvider
    {
        private class Entry
        {
            public object Value;
            public DNNCacheDependency Dependency;
            public Dictionary<string, DateTime> FileStamps;
            public DateTime AbsoluteExpiration;
            public TimeSpan SlidingExpiration;
            public DateTime LastAccess;
            public CacheItemRemovedCallback OnRemove;
        }

        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();

        private static DateTime Stamp(string path)
            => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path) : DateTime.MinValue;

        private bool IsStale(Entry entry, DateTime now)
        {
            if (entry.AbsoluteExpiration != System.Web.Caching.Cache.NoAbsoluteExpiration && now >= entry.AbsoluteExpiration.ToUniversalTime())
                return true;
            if (entry.SlidingExpiration != System.Web.Caching.Cache.NoSlidingExpiration && now - entry.LastAccess >= entry.SlidingExpiration)
                return true;
            return entry.FileStamps.Any(f => Stamp(f.Key) != f.Value);
        }

        public override object GetItem(string cacheKey)
        {
            Entry entry;
            lock (entries)
            {
                if (cacheKey == null || !entries.TryGetValue(cacheKey, out entry))
                    return null;
                var now = DateTime.UtcNow;
                if (!IsStale(entry, now))
                {
                    entry.LastAccess = now;
                    return entry.Value;
                }
            }

            // Stale items are dropped only when they are read again, and a changed file is
            // reported as Expired; the ASP.NET cache also drops expired items in the background
            // and reports file changes as DependencyChanged.
            RemoveWithReason(cacheKey, CacheItemRemovedReason.Expired);
            return null;
        }

        /// <summary>
        /// This stub ignores the priority and never evicts items under memory pressure, unlike the
        /// ASP.NET cache; it also skips the ArgumentException that ASP.NET throws when both an
        /// absolute and a sliding expiration are given.
        /// </summary>
        public override void Insert(string cacheKey, object itemToCache, DNNCacheDependency dependency, DateTime absoluteExpiration, TimeSpan slidingExpiration, CacheItemPriority priority, CacheItemRemovedCallback onRemoveCallback)
        {
            var entry = new Entry
            {
                Value = itemToCache,
                Dependency = dependency ?? new DNNCacheDependency(null, null),
                AbsoluteExpiration = absoluteExpiration,
                SlidingExpiration = slidingExpiration,
                LastAccess = DateTime.UtcNow,
                OnRemove = onRemoveCallback
            };
            entry.FileStamps = entry.Dependency.FileNames.Distinct().ToDictionary(f => f, Stamp);
            // As ASP.NET does, the new item is in place before the replaced one is reported removed.
            Entry replaced;
            lock (entries)
            {
                entries.TryGetValue(cacheKey, out replaced);
                entries[cacheKey] = entry;
            }
            if (replaced != null)
                Removed(cacheKey, replaced, CacheItemRemovedReason.Removed);
        }

        public override void Remove(string cacheKey) => RemoveWithReason(cacheKey, CacheItemRemovedReason.Removed);

        /// <summary>
        /// Removing an item also removes every item that depends on its key.
        /// </summary>
        private void RemoveWithReason(string cacheKey, CacheItemRemovedReason reason)
        {
            Entry entry;
            lock (entries)
            {
                if (cacheKey == null || !entries.TryGetValue(cacheKey, out entry))
                    return;
                entries.Remove(cacheKey);
            }
            Removed(cacheKey, entry, reason);
        }

        private void Removed(string cacheKey, Entry entry, CacheItemRemovedReason reason)
        {
            List<string> dependents;
            lock (entries)
                dependents = entries.Where(e => e.Value.Dependency.CacheKeys.Contains(cacheKey)).Select(e => e.Key).ToList();

            entry.OnRemove?.Invoke(cacheKey, entry.Value, reason);
            foreach (var dependent in dependents)
                RemoveWithReason(dependent, CacheItemRemovedReason.DependencyChanged);
        }

        public override void PurgeCache()
        {
            foreach (var key in Keys().ToList())
                Remove(key);
        }

        protected override IEnumerable<string> Keys()
        {
            lock (entries)
                return entries.Keys.ToList();
        }
    }
}
