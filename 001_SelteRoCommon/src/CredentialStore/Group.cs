/*
 * Maps credential groups, each tied to a credential type and an optional portal, to the
 * SelteRo_CredentialStoreGroup table, with a per-query cache. Save strips semicolons from Name
 * and, like Delete, clears the Group cache key. The CredentialEntry cache depends on that key, so
 * cached entry queries are dropped too.
 */
using SelteRo.Common.Dnn;
using SelteRo.Common.Orm.ActiveTable;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Users;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.Cache;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.CredentialStore
{
    [Table("SelteRo_CredentialStoreGroup")]

    public class Group : ActiveTableBase<Group>
    {
        [PrimaryKey(true)]
        public int Id { get; set; }

        [Field]
        public int TypeId { get; set; }

        private CredentialType type;

        /// <summary>
        /// Only a non-null type is remembered; a TypeId changed after a successful read still
        /// yields the old type.
        /// </summary>
        public CredentialType Type { get { return type ?? (type = CredentialType.GetOneByProperty(null, new Eq("Id", TypeId))); } }

        [Field]
        public int? PortalId { get; set; }

        [Field]
        public string Name { get; set; }

        public override void Save()
        {
            // A null Name throws here, before anything is written.
            Name = Name.Replace(";", "");

            base.Save();
            DnnCache.ClearItem("SelteRo.Common.CredentialStore.Group");
        }

        public override void Delete()
        {
            base.Delete();
            DnnCache.ClearItem("SelteRo.Common.CredentialStore.Group");
        }

        public new static IList<Group> GetAllByProperty(
            string orderBy = null, int? top = null,
            params IRestriction[] criteria)
        {
            const string dnnCacheKey = "SelteRo.Common.CredentialStore";

            DnnCache.GetOrCreate(dnnCacheKey, () => new CacheItem<object>()
            {
                Item = new object(),
                Deps = new DNNCacheDependency(new string[] { }, new string[] { AppInfo.DnnMasterCacheKey })
            });

            const string keyRoot = dnnCacheKey + ".Group";

            // Depends on the root key and the CredentialType key, so a type save or delete drops
            // cached groups and, through the Group key, cached entries.
            var cachedItems = DnnCache.GetOrCreate(keyRoot,
                () => new CacheItem<IDictionary<string, IList<Group>>>
                {
                    Item = new ConcurrentDictionary<string, IList<Group>>(),
                    Deps = new DNNCacheDependency(new string[] { }, new[] { dnnCacheKey, "SelteRo.Common.CredentialStore.CredentialType" })
                });

            var queryKey = BuildCacheKey(orderBy, top, criteria);

            // On a hit the cached list itself is returned, shared by every caller of the same
            // query.
            if (cachedItems.ContainsKey(queryKey))
                return cachedItems[queryKey];

            var items = ActiveTableBase<Group>.GetAllByProperty(orderBy, top, criteria);

            DnnCache.CreateOrUpdateItem<IDictionary<string, IList<Group>>>(keyRoot, old =>
            {
                // Deps are set again on each update, so the replacement item keeps the same
                // invalidation as the first one.
                var cacheItem = new CacheItem<IDictionary<string, IList<Group>>>
                {
                    Item = old ?? new ConcurrentDictionary<string, IList<Group>>(),
                    Deps = new DNNCacheDependency(new string[] { }, new[] { dnnCacheKey, "SelteRo.Common.CredentialStore.CredentialType" })
                };
                // Writes into the existing dictionary, which readers of this cache key share, so it
                // is a concurrent one.
                cacheItem.Item[queryKey] = items;
                return cacheItem;
            });

            return items;
        }

        public new static Group GetOneByProperty(
            string orderBy = null,
            params IRestriction[] criteria)
        {
            // Passes top 1, so the result is cached under its own key.
            return GetAllByProperty(orderBy, 1, criteria).FirstOrDefault();
        }
    }
}
