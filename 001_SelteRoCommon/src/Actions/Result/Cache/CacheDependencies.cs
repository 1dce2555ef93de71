/*
 * Holds the cache keys and file paths that a cached action result depends on; IsEmpty is true only
 * when both arrays have no entries.
 */
using System;
using System.Linq;

namespace SelteRo.Common.Actions.Result.Cache
{
    public struct CacheDependencies
    {
        public string[] CacheKeys { get; private set; }

        public string[] Files { get; private set; }

        public bool IsEmpty {
            get {
                return !CacheKeys.Any() && !Files.Any();
            }
        }

        public CacheDependencies(string[] cacheKeys, string[] files = null)
        {
            this.CacheKeys = cacheKeys ?? throw new ArgumentNullException("cacheKeys");
            // A null files argument becomes an empty array, so when files are omitted IsEmpty
            // depends on the keys alone.
            this.Files = files ?? new string[]{};
        }

        public static CacheDependencies Empty = new CacheDependencies(new string[]{}, null); 
    }
}
