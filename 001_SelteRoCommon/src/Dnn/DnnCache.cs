using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Caching;

using SelteRo.Common.Dnn.Jobs;
using SelteRo.Common.Orm.ActiveTable;
using SelteRo.Common.Threading;

using DotNetNuke.Common.Utilities;
using DotNetNuke.Services.Cache;

namespace SelteRo.Common.Dnn
{
  /// <summary>
  /// Value plus cache rules. Defaults: expires 7 days after the object is created, no sliding
  /// expiration, Normal priority, and removal disposes IDisposable values.
  /// </summary>
  public class CacheItem<T>
  {
    /// <summary>
    /// The value to be cached
    /// </summary>
    public T Item { get; set; }
    /// <summary>
    /// Cache dependency
    /// </summary>
    public DNNCacheDependency Deps { get; set; }
    /// <summary>
    /// Absolute expiration date. It is converted to UTC when the item is stored.
    /// Default value is 7 days from now
    /// </summary>
    public DateTimeOffset AbsoluteExpiration { get; set; } = DateTimeOffset.Now.AddDays(7);
    /// <summary>
    /// Time span specifying the sliding expiration. If set, the <see cref="AbsoluteExpiration"/> is ignored
    /// for the in-memory cache.
    /// </summary>
    public TimeSpan SlidingExpiration { get; set; } = Cache.NoSlidingExpiration;
    /// <summary>
    /// Cache priority. It defaults to Normal
    /// </summary>
    public CacheItemPriority Priority { get; set; } = CacheItemPriority.Normal;
    /// <summary>
    /// Callback to be called on cache item remove.
    /// <para>
    /// By default, if the item value implements IDisposable interface,
    /// it will call dispose.
    /// </para>
    /// </summary>
    public CacheItemRemovedCallback OnRemoveCallback { get; set; } = delegate (string key, object value, CacheItemRemovedReason reason)
    {
      // This runs for whatever reason the cache reports a removal, including expiry. A caller
      // still holding the value may then find it disposed. A value that is cached again under
      // the key, as when an update returns the same instance, is kept.
      if (value != null && value is IDisposable v && !ReferenceEquals(CachingProvider.Instance().GetItem(key), value))
        v.Dispose();
    };
  }
  /// <summary>
  /// Class that handles DNN data caching, static utility class
  /// </summary>
  public static class DnnCache
  {
    #region Private Members
    /// <summary>
    /// The provider is resolved on every access and can be null. Every public entry point checks
    /// for null and falls back to calling getValue without caching.
    /// </summary>
    private static CachingProvider Provider => CachingProvider.Instance();
    /// <summary>
    /// One lock per cache key, created on first use and never removed. Recursion support lets a
    /// getValue callback on the same thread re-enter the lock for its own key.
    /// </summary>
    private static ConcurrentDictionary<string, ReaderWriterLockSlim> _lockers = new ConcurrentDictionary<string, ReaderWriterLockSlim>();
    internal static ReaderWriterLockSlim LockerOf(string cacheKey) => _lockers.GetOrAdd(cacheKey, key => new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion));
    #endregion

    #region Public Helpers
    /// <summary>
    /// Clears cache by specific prefix
    /// </summary>
    /// <param name="prefix"></param>
    public static void Clear(string prefix) => Provider.Clear("Prefix", prefix);
    /// <summary>
    /// Clears cache by specific key
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <param name="dispose">If true, it will call dispose for cached object if it implements IDisposable</param>
    public static void ClearItem(string cacheKey, bool dispose = true) => ClearItem(LockerOf(cacheKey), cacheKey, dispose);
    /// <summary>
    /// Clears cache by specific key
    /// </summary>
    /// <param name="locker"></param>
    /// <param name="cacheKey"></param>
    /// <param name="dispose">If true, it will call dispose for cached object if it implements IDisposable</param>
    public static void ClearItem(ReaderWriterLockSlim locker, string cacheKey, bool dispose = true) => ClearItem(locker, cacheKey, dispose, true);
    /// <summary>
    /// Clear cache item from both cache and persisted layer
    /// </summary>
    /// <param name="locker"></param>
    /// <param name="cacheKey"></param>
    /// <param name="dispose"></param>
    /// <param name="removePersistent"></param>
    public static void ClearItem(ReaderWriterLockSlim locker, string cacheKey, bool dispose, bool removePersistent)
    {
      // The write lock keeps readers of this key from getting the object between Dispose and
      // Remove.
      using (new WriteLock(locker))
      {
        var item = Provider.GetItem(cacheKey);
        // When the item is no longer in memory, only the persisted row is removed.
        if (item != null)
        {
          // If the item was stored with the default OnRemoveCallback, Remove disposes it again.
          // Disposable values must tolerate a second Dispose.
          if (dispose && item is IDisposable disposable) disposable.Dispose();

          Provider.Remove(cacheKey);
        }

        if (removePersistent)
          DeletePersistedItem(cacheKey);
      }
    }

    /// <summary>
    /// Delegates to DNN. Persisted rows are not touched.
    /// </summary>
    public static void ClearUserCache(int portalId, string userName) => DataCache.ClearUserCache(portalId, userName);
    /// <summary>
    /// Clears DNN's whole data cache. Persisted rows stay in the database.
    /// </summary>
    public static void ClearCache() => DataCache.ClearCache();
    #endregion

    #region Create or Update
    /// <summary>
    /// Creates or updates an item in cache.
    /// <para>
    /// Uses <see cref="CachingProvider.Instance"/> API.
    /// </para>
    /// <example>
    ///   Example
    ///   <code>
    ///     Cache.CreateOrUpdateItem&lt;MyObject&gt;("cache_key", someObject => new CacheItem
    ///     {
    ///       Item = someObject ?? new MyObject(),
    ///       Deps = DNNCacheDependency object
    ///     });
    ///   </code>
    /// </example>
    /// </summary>
    /// <typeparam name="T">Type of the cache object</typeparam>
    /// <param name="cacheKey">Key to store the value in cache</param>
    /// <param name="getValue">The value in cache or null if not set </param>
    /// <param name="isPersistent">Enables or disabled persistent storage</param>
    /// <returns>The value as cached</returns>
    public static T CreateOrUpdateItem<T>(string cacheKey, Func<T, CacheItem<T>> getValue, bool isPersistent = false) => CreateOrUpdateItem(LockerOf(cacheKey), cacheKey, getValue, isPersistent);

    /// <summary>
    /// Creates or updates an item in cache.
    /// <para>
    /// Uses <see cref="CachingProvider.Instance"/> API.
    /// </para>
    /// <example>
    ///   Example
    ///   <code>
    ///     Cache.CreateOrUpdateItem&lt;MyObject&gt;("cache_key", someObject => new CacheItem
    ///     {
    ///       Item = someObject ?? new MyObject(),
    ///       Deps = DNNCacheDependency object
    ///     });
    ///   </code>
    /// </example>
    /// </summary>
    /// <typeparam name="T">Type of the cache object</typeparam>
    /// <param name="locker">Locker instance</param>
    /// <param name="cacheKey">Key to store the value in cache</param>
    /// <param name="getValue">The value in cache or null if not set </param>
    /// <returns>The value as cached</returns>
    public static T CreateOrUpdateItem<T>(ReaderWriterLockSlim locker, string cacheKey, Func<T, CacheItem<T>> getValue) => CreateOrUpdateItem(locker, cacheKey, getValue, false);

    /// <summary>
    /// Creates or updates an item in cache.
    /// <para>
    /// Uses <see cref="CachingProvider.Instance"/> API.
    /// </para>
    /// <example>
    ///   Example
    ///   <code>
    ///     Cache.CreateOrUpdateItem&lt;MyObject&gt;("cache_key", someObject => new CacheItem
    ///     {
    ///       Item = someObject ?? new MyObject(),
    ///       Deps = DNNCacheDependency object
    ///     });
    ///   </code>
    /// </example>
    /// </summary>
    /// <typeparam name="T">Type of the cache object</typeparam>
    /// <param name="locker">Locker instance</param>
    /// <param name="cacheKey">Key to store the value in cache</param>
    /// <param name="getValue">The value in cache or null if not set </param>
    /// <param name="isPersistent">Enables or disabled persistent storage</param>
    /// <returns>The value as cached</returns>
    public static T CreateOrUpdateItem<T>(ReaderWriterLockSlim locker, string cacheKey, Func<T, CacheItem<T>> getValue, bool isPersistent)
    {
      // No caching, locking or persistence: getValue gets default. It must not return null here,
      // because .Item is read directly.
      if (Provider == null)
        return getValue(default).Item;

      CacheItem<T> cacheData = null;
      using (new WriteLock(locker))
      {
        // Throws InvalidCastException if another caller stored a different type under this key.
        var cachedValue = (T)(Provider.GetItem(cacheKey) ?? default(T));

        // When persistent, the database copy replaces the in-memory value. On a missing or expired
        // row the out parameter is reset to default, so getValue sees default even if memory held
        // a value.
        if (isPersistent)
          TryGetPersistedItem(cacheKey, out cachedValue);

        // getValue runs under the write lock, so updates to one key are serialized. A slow
        // callback blocks readers of that key.
        cacheData = getValue(cachedValue);

        //when IsPersistent = true, we store the value in db, regardless if update is needed or not
        if (cacheData == null) return cachedValue;

        // The value goes to memory and, when persistent, overwrites the database row.
        InsertItemInCache(cacheKey, isPersistent, cacheData);
      }

      return cacheData.Item;
    }

    /// <summary>
    /// Creates or updates an item in cache.
    /// <para>
    /// Uses <see cref="CachingProvider.Instance"/> API.
    /// </para>
    /// <example>
    ///   Example
    ///   <code>
    ///     Cache.CreateOrUpdateItem&lt;MyObject&gt;("cache_key", someObject => new CacheItem
    ///     {
    ///       Item = someObject ?? new MyObject(),
    ///       Deps = DNNCacheDependency object
    ///     });
    ///   </code>
    /// </example>
    /// </summary>
    /// <typeparam name="T">Type of the cache object</typeparam>
    /// <param name="locker">Locker instance</param>
    /// <param name="cacheKey">Key to store the value in cache</param>
    /// <param name="getValue">Returns the <see cref="CacheItem{T}"/> object that defines the rules of cache</param>
    /// <returns>The value as cached</returns>
    public static T CreateOrUpdateItem<T>(ReaderWriterLockSlim locker, string cacheKey, Func<CacheItem<T>> getValue) => CreateOrUpdateItem(locker, cacheKey, getValue, false);

    /// <summary>
    /// Creates or updates an item in cache.
    /// <para>
    /// Uses <see cref="CachingProvider.Instance"/> API.
    /// </para>
    /// <example>
    ///   Example
    ///   <code>
    ///     Cache.CreateOrUpdateItem&lt;MyObject&gt;("cache_key", someObject => new CacheItem
    ///     {
    ///       Item = someObject ?? new MyObject(),
    ///       Deps = DNNCacheDependency object
    ///     });
    ///   </code>
    /// </example>
    /// </summary>
    /// <typeparam name="T">Type of the cache object</typeparam>
    /// <param name="locker">Locker instance</param>
    /// <param name="cacheKey">Key to store the value in cache</param>
    /// <param name="getValue">Returns the <see cref="CacheItem{T}"/> object that defines the rules of cache</param>
    /// <param name="isPersistent">Enables or disabled persistent storage</param>
    /// <returns>The value as cached</returns>
    public static T CreateOrUpdateItem<T>(ReaderWriterLockSlim locker, string cacheKey, Func<CacheItem<T>> getValue, bool isPersistent)
    {
      // Without a provider, a null CacheItem from getValue throws on .Item.
      if (Provider == null) return getValue().Item;

      CacheItem<T> cacheData = null;
      using (new WriteLock(locker))
      {
        // The current value is not read. Whatever getValue returns replaces it.
        cacheData = getValue();

        //when IsPersistent = true, we store the value in db, regardless if update is needed or not
        if (cacheData == null) return default;

        InsertItemInCache(cacheKey, isPersistent, cacheData);
      }

      return cacheData.Item;
    }


    /// <summary>
    /// Creates or updates an item in cache.
    /// <para>
    /// Uses <see cref="CachingProvider.Instance"/> API.
    /// </para>
    /// </summary>
    /// <typeparam name="T">Type of the cache object</typeparam>
    /// <param name="locker">Locker instance</param>
    /// <param name="cacheKey">Key to store the value in cache</param>
    /// <param name="getValue">Returns the value to be cached</param>
    /// <param name="fileDeps">A list of file paths or null if not used</param>
    /// <param name="cacheKeyDeps">A list of cache keys</param>
    /// <returns>The value as cached</returns>
    public static T CreateOrUpdateItem<T>(ReaderWriterLockSlim locker, string cacheKey, Func<T> getValue, string[] fileDeps = null, string[] cacheKeyDeps = null)
    => CreateOrUpdateItem(locker, cacheKey, getValue, false, fileDeps: fileDeps, cacheKeyDeps: cacheKeyDeps);

    /// <summary>
    /// Creates or updates an item in cache.
    /// <para>
    /// Uses <see cref="CachingProvider.Instance"/> API.
    /// </para>
    /// </summary>
    /// <typeparam name="T">Type of the cache object</typeparam>
    /// <param name="locker">Locker instance</param>
    /// <param name="cacheKey">Key to store the value in cache</param>
    /// <param name="getValue">Returns the value to be cached</param>
    /// <param name="isPersistent">Enables or disabled persistent storage</param>
    /// <param name="expirationDateTime">Expiration Date for persistent items</param>
    /// <param name="fileDeps">A list of file paths or null if not used</param>
    /// <param name="cacheKeyDeps">A list of cache keys</param>
    /// <returns>The value as cached</returns>
    public static T CreateOrUpdateItem<T>(ReaderWriterLockSlim locker, string cacheKey, Func<T> getValue, bool isPersistent, DateTimeOffset? expirationDateTime = null, string[] fileDeps = null, string[] cacheKeyDeps = null)
    {
      // Without a provider the value is computed on every call and never stored.
      if (Provider == null) return getValue();

      T value;
      using (new WriteLock(locker))
      {
        value = getValue();

        // Null leaves any existing entry untouched. For a value type T this never matches, so 0 or
        // false is cached like any other value.
        if (value == null) return default;

        // Null dependency lists become empty ones.
        var dnnDependency = new DNNCacheDependency(fileDeps ?? new string[0], cacheKeyDeps ?? new string[0]);

        Provider.Insert(cacheKey, value, dnnDependency);

        // With a null expirationDateTime the row expires 7 days from now.
        if (isPersistent)
          AddPersistCacheItem(cacheKey, value, expirationDateTime);
      }
      return value;
    }
    #endregion

    #region Get or Create
    /// <summary>
    /// Get an item from cache. If item doesn't exist, cache function 
    /// </summary>
    /// <typeparam name="T">Type of the cache object</typeparam>
    /// <param name="cacheKey">Key to store the value in cache</param>
    /// <param name="getValue">Returns the <see cref="CacheItem{T}"/> object that defines the rules of cache</param>
    /// <param name="isPersistent">Enables or disabled persistent storage</param>
    /// <returns>The value as cached</returns>
    public static T GetOrCreate<T>(string cacheKey, Func<CacheItem<T>> getValue, bool isPersistent = false) => GetOrCreate(LockerOf(cacheKey), cacheKey, getValue, isPersistent);

    /// <summary>
    /// Get an item from cache. If item doesn't exist, cache function 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="locker"></param>
    /// <param name="cacheKey"></param>
    /// <param name="getValue"></param>
    /// <param name="fileDeps"></param>
    /// <param name="cacheKeyDeps"></param>
    /// <returns></returns>
    public static T GetOrCreate<T>(ReaderWriterLockSlim locker, string cacheKey, Func<T> getValue, string[] fileDeps = null, string[] cacheKeyDeps = null)
      => GetOrCreate(locker, cacheKey, getValue, false, fileDeps: fileDeps, cacheKeyDeps: cacheKeyDeps);

    /// <summary>
    /// Get an item from cache. If item doesn't exist, cache function 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="locker"></param>
    /// <param name="cacheKey"></param>
    /// <param name="getValue"></param>
    /// <param name="isPersistent">Enables or disabled persistent storage</param>
    /// <param name="expirationDateTime">Expiration Date for persistent items</param>
    /// <param name="fileDeps"></param>
    /// <param name="cacheKeyDeps"></param>
    /// <returns></returns>
    public static T GetOrCreate<T>(ReaderWriterLockSlim locker, string cacheKey, Func<T> getValue, bool isPersistent, DateTimeOffset? expirationDateTime = null, string[] fileDeps = null, string[] cacheKeyDeps = null)
    {
      if (Provider == null) return getValue();

      {
        // Lookup under a read lock so concurrent readers don't block each other.
        // ReaderWriterLockSlim cannot upgrade a held read lock to a write lock, even with
        // recursion. That is why this block must end before the write lock below is taken.
        using (new ReadLock(locker))
        {
          var obj = Provider.GetItem(cacheKey);
          if (obj != null)
            return (T)obj;

          // A database hit is returned without being put back into memory. Later calls read the
          // database again until something writes the key.
          if (isPersistent && TryGetPersistedItem(cacheKey, out T value))
            return value;
        }
      }

      using (new WriteLock(locker))
      {
        // Checks again because another thread may have filled the key between releasing the read
        // lock and taking the write lock. Without this, getValue would run twice.
        var obj = Provider.GetItem(cacheKey);
        if (obj != null)
          return (T)obj;

        var value = getValue();

        // Null is never cached, so the next call runs getValue again.
        if (value == null) return default;

        var dnnDependency = new DNNCacheDependency(fileDeps ?? new string[0], cacheKeyDeps ?? new string[0]);

        Provider.Insert(cacheKey, value, dnnDependency);

        if (isPersistent)
          AddPersistCacheItem(cacheKey, value, expirationDateTime);
        return value;
      }
    }

    /// <summary>
    /// Get an item from cache. If item doesn't exist, cache function 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="locker"></param>
    /// <param name="cacheKey"></param>
    /// <param name="getValue"></param>
    /// <returns></returns>
    public static T GetOrCreate<T>(ReaderWriterLockSlim locker, string cacheKey, Func<CacheItem<T>> getValue) => GetOrCreate(locker, cacheKey, getValue, false);

    /// <summary>
    /// Get an item from cache. If item doesn't exist, cache function 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="locker"></param>
    /// <param name="cacheKey"></param>
    /// <param name="getValue"></param>
    /// <param name="isPersistent">Enables or disabled persistent storage</param>
    /// <returns></returns>
    public static T GetOrCreate<T>(ReaderWriterLockSlim locker, string cacheKey, Func<CacheItem<T>> getValue, bool isPersistent)
    {
      // Without a provider, a null CacheItem yields default instead of throwing.
      if (Provider == null)
      {
        var x = getValue();
        if (x != null) return x.Item;

        return default;
      }

      {
        // Same read-then-write pattern as the Func<T> overload. The read lock has to be released
        // before the write lock is requested.
        using (new ReadLock(locker))
        {
          var obj = Provider.GetItem(cacheKey);
          if (obj != null)
            return (T)obj;

          if (isPersistent && TryGetPersistedItem(cacheKey, out T value))
            return value;
        }
      }

      using (new WriteLock(locker))
      {
        var obj = Provider.GetItem(cacheKey);
        // Re-check after the write lock, for the same reason as above.
        if (obj != null) return (T)obj;

        //obtain the value and cache parameters...
        var value = getValue();

        // A null CacheItem or null Item is not cached, and the next call retries getValue.
        if (value == null || value.Item == null)
          return default;

        // A missing dependency becomes an empty one before insertion.
        if (value.Deps == null)
          value.Deps = new DNNCacheDependency(new string[0], new string[0]);

        InsertItemInCache(cacheKey, isPersistent, value);

        return value.Item;
      }
    }
    #endregion

    #region Private/Internal Helpers
    /// <summary>
    /// Every caller holds the key's write lock when calling this.
    /// </summary>
    private static void InsertItemInCache<T>(string cacheKey, bool isPersistent, CacheItem<T> cacheData)
    {
      DateTimeOffset absExpiration = cacheData.AbsoluteExpiration;

      //convert to Utc because DNN is storing cache only as Utc and as DateTime struct
      if (cacheData.SlidingExpiration != Cache.NoSlidingExpiration)
        absExpiration = Cache.NoAbsoluteExpiration.ToUniversalTime();

      Provider.Insert(cacheKey, cacheData.Item, cacheData.Deps, absExpiration.UtcDateTime, cacheData.SlidingExpiration, cacheData.Priority, cacheData.OnRemoveCallback);

      // The database row keeps the original AbsoluteExpiration even when sliding expiration is
      // used. With the default that is 7 days after the CacheItem was created.
      if (isPersistent)
        AddPersistCacheItem(cacheKey, cacheData.Item, cacheData.AbsoluteExpiration);
    }


    /// <summary>
    /// Adds a persistent record of any cacheable item into database using JSON serialization on value.
    /// </summary>
    /// <param name="cacheKey"></param>
    /// <param name="item"></param>
    /// <param name="expirationDate"></param>
    public static void AddPersistCacheItem(string cacheKey, object item, DateTimeOffset? expirationDate)
    {
      // Both dates are set to now on every save, so an update also resets CreatedOnDate. A null
      // expiration means 7 days from now: saved Monday at noon, the row expires the next Monday at
      // noon.
      var c = new DnnPersisentCacheItem
      {
        Cachekey = cacheKey,
        CreatedOnDate = DateTimeOffset.Now,
        LastModifiedDate = DateTimeOffset.Now,
        ExpirationDate = expirationDate ?? DateTimeOffset.Now.AddDays(7),
        Value = JsonUtil.SerializeObject(item, false)
      };

      // Carries over the Id of the row already stored for this key, if one exists.
      var obj = ActiveTableBase<DnnPersisentCacheItem>.GetOneByProperty(null, new Eq("Cachekey", cacheKey));
      if (obj != null)
        c.Id = obj.Id;

      // Value is serialized before this call and encrypted in place, so the row holds encrypted
      // JSON.
      c.EncryptValue();

      c.Save();
    }

    /// <summary>
    /// Returns a value from persistent cache. If the value is missing or expired, it returns false.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="cacheKey"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public static bool TryGetPersistedItem<T>(string cacheKey, out T item)
    {
      // Any failure returns false with default, whether it comes from the database lookup,
      // decryption or both deserializers. Callers cannot tell an error from a miss.
      try
      {
        var c = ActiveTableBase<DnnPersisentCacheItem>.GetOneByProperty(null, new Eq("Cachekey", cacheKey));

        // An expired row counts as a miss but is not deleted here.
        if (c != null && DateTimeOffset.Now < c.ExpirationDate)
        {
          c.DecryptValue();

          try
          {
            item = JsonUtil.DeserializeObject<T>(c.Value);
          }
          catch
          {
            // Second attempt with the other JsonUtil deserializer. If that also throws, the outer
            // catch returns false.
            item = JsonUtil.Deserialize<T>(c.Value);
          }

          return true;
        }

        item = default;
        return false;
      }
      catch (Exception)
      {
        item = default;
        return false;
      }
    }

    /// <summary>
    /// Does nothing when no row exists for the key. Unlike TryGetPersistedItem, database errors are
    /// not caught here.
    /// </summary>
    public static void DeletePersistedItem(string cacheKey)
    {
      var c = ActiveTableBase<DnnPersisentCacheItem>.GetOneByProperty(null, new Eq("Cachekey", cacheKey));

      if (c != null)
        c.Delete();
    }
    #endregion
  }
}
