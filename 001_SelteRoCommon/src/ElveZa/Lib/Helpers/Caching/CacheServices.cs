using System;
using System.Collections.Generic;
using DotNetNuke.Services.Cache;

namespace ElveZa.Lib.Helpers.Caching.Services
{
    /// <summary>
    /// Files and cache keys an item depends on: the item leaves the cache when one changes.
    /// </summary>
    public class CacheDependency : DNNCacheDependency
    {
        public CacheDependency(string[] fileDependencies, string[] cacheKeyDependencies)
            : base(fileDependencies, cacheKeyDependencies)
        {
        }
    }

    /// <summary>
    /// A value with its cache rules.
    /// </summary>
    public class CacheItem<T> : SelteRo.Common.Dnn.CacheItem<T>
    {
    }

    public interface ICacheService
    {
        /// <summary>
        /// Clearing this key clears every item that depends on it.
        /// </summary>
        string RootCacheKey { get; }

        T GetOrCreate<T>(string cacheKey, Func<SelteRo.Common.Dnn.CacheItem<T>> getValue);

        /// <summary>
        /// getValue receives the cached value (or the default) and returns the new item, or null
        /// to keep the cached one.
        /// </summary>
        T CreateOrUpdateItem<T>(string cacheKey, Func<T, SelteRo.Common.Dnn.CacheItem<T>> getValue);

        void ClearItem(string cacheKey);

        IDictionary<TKey, TValue> GetOrCreateDictionaryCache<TKey, TValue>(string cacheKey, Func<IDictionary<TKey, TValue>> createDictionary);

        /// <summary>
        /// Sets one entry of a cached dictionary, creating the dictionary when it is not cached.
        /// </summary>
        void CreateOrUpdateDictionaryCache<TKey, TValue>(string cacheKey, TKey itemKey, Func<TValue> createItem, Func<IDictionary<TKey, TValue>> createDictionary, params string[] dependencyCacheKeys);
    }
}
