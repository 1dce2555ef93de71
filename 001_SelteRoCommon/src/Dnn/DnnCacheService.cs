/*
 * Implements ICacheService by forwarding to DnnCache. Every call that creates or updates an item
 * first makes sure the root entry is cached. The dictionary getter and ClearItem pass the key's
 * locker from DnnCache.LockerOf.
 */
using System;
using System.Collections.Generic;
using ElveZa.Lib.Helpers.Caching.Services;

namespace SelteRo.Common.Dnn
{
    /// <summary>
    /// The cache service over DnnCache. Its items live in memory only.
    /// </summary>
    public class DnnCacheService : ICacheService
    {
        public string RootCacheKey => "SelteRo.Common.Cache.Root";

        /// <summary>
        /// The root entry exists while anything is cached, so removing it removes its dependents.
        /// </summary>
        private void EnsureRoot() => DnnCache.GetOrCreate(RootCacheKey, () => new CacheItem<object> { Item = new object() });

        public T GetOrCreate<T>(string cacheKey, Func<CacheItem<T>> getValue)
        {
            // Runs first, so the root entry is in the cache by the time the new item is added.
            EnsureRoot();
            return DnnCache.GetOrCreate(cacheKey, getValue);
        }

        public T CreateOrUpdateItem<T>(string cacheKey, Func<T, CacheItem<T>> getValue)
        {
            EnsureRoot();
            return DnnCache.CreateOrUpdateItem(cacheKey, getValue);
        }

        public void ClearItem(string cacheKey) => DnnCache.ClearItem(DnnCache.LockerOf(cacheKey), cacheKey, true, false);

        public IDictionary<TKey, TValue> GetOrCreateDictionaryCache<TKey, TValue>(string cacheKey, Func<IDictionary<TKey, TValue>> createDictionary)
        {
            EnsureRoot();
            // Unlike GetOrCreate, the factory returns the bare dictionary with no CacheItem, so no
            // dependencies are set here.
            return DnnCache.GetOrCreate(DnnCache.LockerOf(cacheKey), cacheKey, createDictionary);
        }

        public void CreateOrUpdateDictionaryCache<TKey, TValue>(string cacheKey, TKey itemKey, Func<TValue> createItem, Func<IDictionary<TKey, TValue>> createDictionary, params string[] dependencyCacheKeys)
        {
            EnsureRoot();
            DnnCache.CreateOrUpdateItem<IDictionary<TKey, TValue>>(cacheKey, dictionary =>
            {
                // A dictionary not yet cached arrives as null and is built by createDictionary;
                // e.g. the first call for key "k" with itemKey 1 makes a dictionary holding only
                // entry 1.
                dictionary = dictionary ?? createDictionary();
                // createItem runs on every call and replaces any value already under itemKey.
                dictionary[itemKey] = createItem();
                // The dependencies are set anew on each update: the given cache keys and no files.
                return new CacheItem<IDictionary<TKey, TValue>>
                {
                    Item = dictionary,
                    Deps = new DotNetNuke.Services.Cache.DNNCacheDependency(new string[0], dependencyCacheKeys)
                };
            });
        }
    }
}
