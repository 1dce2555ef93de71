/*
 * Maps credential types, each an id and a name, to the SelteRo_CredentialStoreType table, with the
 * same per-query caching as the other store classes. Save strips semicolons from Name and, like
 * Delete, clears this class's cache key, which the Group cache depends on.
 */
using SelteRo.Common.Dnn;
using SelteRo.Common.Orm.ActiveTable;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Users;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.Cache;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.CredentialStore
{
    [Table("SelteRo_CredentialStoreType")]

    public class CredentialType : ActiveTableBase<CredentialType>
    {
        [PrimaryKey(true)]
        public int Id { get; set; }

        [Field]
        public string Name { get; set; }

        public override void Save()
        {
            // A null Name throws here, before anything is written.
            Name = Name.Replace(";", "");
            base.Save();
            // Clearing this key also drops the Group query cache, which lists it as a dependency.
            DnnCache.ClearItem("SelteRo.Common.CredentialStore.CredentialType");
        }

        public override void Delete()
        {
            base.Delete();
            DnnCache.ClearItem("SelteRo.Common.CredentialStore.CredentialType");
        }

        public new static IList<CredentialType> GetAllByProperty(
            string orderBy = null, int? top = null,
            params IRestriction[] criteria)
        {
            const string dnnCacheKey = "SelteRo.Common.CredentialStore";

            DnnCache.GetOrCreate(dnnCacheKey, () => new CacheItem<object>()
            {
                Item = new object(),
                Deps = new DNNCacheDependency(new string[] { }, new string[] { AppInfo.DnnMasterCacheKey })
            });

            const string keyRoot = dnnCacheKey + ".CredentialType";

            // Depends only on the store root key, not on any other class's key.
            var cachedItems = DnnCache.GetOrCreate(keyRoot,
                () => new CacheItem<IDictionary<string, IList<CredentialType>>>
                {
                    Item = new Dictionary<string, IList<CredentialType>>(),
                    Deps = new DNNCacheDependency(new string[] { }, new[] { dnnCacheKey })
                });

            var queryKey = BuildCacheKey(orderBy, top, criteria);

            // On a hit the cached list itself is returned, so every caller of the same query
            // shares one instance.
            if (cachedItems.ContainsKey(queryKey))
                return cachedItems[queryKey];

            var items = ActiveTableBase<CredentialType>.GetAllByProperty(orderBy, top, criteria);

            DnnCache.CreateOrUpdateItem<IDictionary<string, IList<CredentialType>>>(keyRoot, old =>
            {
                var cacheItem = new CacheItem<IDictionary<string, IList<CredentialType>>>
                {
                    Item = old ?? new Dictionary<string, IList<CredentialType>>()
                };
                cacheItem.Item[queryKey] = items;
                // The expiry applies to the item that holds the whole dictionary, not just to this
                // query's entry.
                if (!items.Any())
                    cacheItem.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                cacheItem.Deps = new DNNCacheDependency(new string[] { }, new[] { dnnCacheKey });
                return cacheItem;
            });

            return items;
        }

        public new static CredentialType GetOneByProperty(
            string orderBy = null,
            params IRestriction[] criteria)
        {
            // Passes top 1, so the result is cached under its own key.
            return GetAllByProperty(orderBy, 1, criteria).FirstOrDefault();
        }
    }
}
