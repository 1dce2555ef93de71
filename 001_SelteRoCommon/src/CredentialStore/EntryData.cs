/*
 * Maps the key/value rows of a credential entry to SelteRo_CredentialStoreData, keeping Value
 * encrypted in the table and plain in memory. OnPostLoad decrypts after each load, and Save
 * encrypts only for the write, then restores the plain text; both use AES-CBC keyed by CryptKey.
 * Values flagged IsSecure are masked unless the caller asks to see them.
 */
using SelteRo.Common.Dnn;
using SelteRo.Common.Orm.ActiveTable;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Users;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.Cache;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SelteRo.Common.CredentialStore
{
    [Table("SelteRo_CredentialStoreData")]

    public class EntryData : ActiveTableBase<EntryData>
    {
        [PrimaryKey(true)]
        public int Id { get; set; }

        [GuidField]
        public Guid EntryId { get; set; }

        /// <summary>
        /// Not remembered: each read runs CredentialEntry.GetOneByProperty, which answers from its
        /// query cache when present.
        /// </summary>
        public CredentialEntry Entry
        {
            get { return CredentialEntry.GetOneByProperty(null, new Eq("Id", EntryId)); }
        }

        [Field(Name = "DataKey")]
        public string Key { get; set; }

        [Field(Name = "DataValue")]
        public string Value { get; set; }

        [Field]
        public bool IsSecure { get; set; }

        [Field]
        public bool IsCustom { get; set; }

        /// <summary>
        /// Static and writable, set from the DNN host GUID and read at every encrypt and decrypt;
        /// rows encrypted under one key decrypt only with that same key.
        /// </summary>
        public static string CryptKey = DotNetNuke.Entities.Host.Host.GUID;

        /// <summary>
        /// showSecure defaults to false here, so a secure row passes the mask "******" to
        /// ConvertUtils.Cast rather than its value.
        /// </summary>
        public T GetValue<T>(T defaultVal, bool showSecure = false)
        {
            return ConvertUtils.Cast(GetValue(showSecure), defaultVal);
        }

        public string GetValue(bool showSecure)
        {
            return !showSecure && IsSecure ? "******" : Value;
        }

        public override void OnPostLoad()
        {
            base.OnPostLoad();
            
            
            // Null or empty values are left as loaded and the rest are decrypted, so cached lists
            // hold plain-text rows.
            if (!string.IsNullOrEmpty(Value))
            {
                Value = CryptUtils.DecryptAesCbc(Value, CryptKey);
            }
        }

        public override void Save()
        {
            var realValue = Value;
            // An empty string is stored as NULL; realValue keeps the caller's text, "" included,
            // to put back after the write.
            if (string.IsNullOrEmpty(Value))
                Value = null;
            else
            {
                Value = CryptUtils.EncryptAesCbc(Value, CryptKey);
            }

            base.Save();
            // Only the EntryData query cache depends on this key.
            DnnCache.ClearItem("SelteRo.Common.CredentialStore.EntryData");
            
            // this will make the object invalid, but it's not an issue since save should be the last action performed
            if (IsDeleted)
            {
                return;
            }
            
            Value = realValue;
        }

        public override void Delete()
        {
            base.Delete();
            DnnCache.ClearItem("SelteRo.Common.CredentialStore.EntryData");
        }

        public new static IList<EntryData> GetAllByProperty(
            string orderBy = null, int? top = null,
            params IRestriction[] criteria)
        {
            const string dnnCacheKey = "SelteRo.Common.CredentialStore";

            DnnCache.GetOrCreate(dnnCacheKey, () => new CacheItem<object>()
            {
                Item = new object(),
                Deps = new DNNCacheDependency(new string[] { }, new string[] { AppInfo.DnnMasterCacheKey })
            });

            const string keyRoot = dnnCacheKey + ".EntryData";

            // Depends on the root key and on the CredentialEntry key, so saving or deleting any
            // entry also discards all cached data queries.
            var cachedItems = DnnCache.GetOrCreate(keyRoot,
                () => new CacheItem<IDictionary<string, IList<EntryData>>>
                {
                    Item = new Dictionary<string, IList<EntryData>>(),
                    Deps = new DNNCacheDependency(new string[] { }, new[] { dnnCacheKey, "SelteRo.Common.CredentialStore.CredentialEntry" })
                });

            var queryKey = BuildCacheKey(orderBy, top, criteria);

            // On a hit the cached list itself is returned, shared by every caller of the same
            // query.
            if (cachedItems.ContainsKey(queryKey))
                return cachedItems[queryKey];

            var items = ActiveTableBase<EntryData>.GetAllByProperty(orderBy, top, criteria);

            DnnCache.CreateOrUpdateItem<IDictionary<string, IList<EntryData>>>(keyRoot, old =>
            {
                var cacheItem = new CacheItem<IDictionary<string, IList<EntryData>>>
                {
                    Item = old ?? new Dictionary<string, IList<EntryData>>()
                };
                cacheItem.Item[queryKey] = items;
                cacheItem.Deps = new DNNCacheDependency(new string[] { }, new[] { dnnCacheKey, "SelteRo.Common.CredentialStore.CredentialEntry" });
                return cacheItem;
            });

            return items;
        }

        public new static EntryData GetOneByProperty(
            string orderBy = null,
            params IRestriction[] criteria)
        {
            return GetAllByProperty(orderBy, 1, criteria).FirstOrDefault();
        }

        public override int GetHashCode()
        {
            // Combines Key, Value, IsSecure and IsCustom with factor 23, leaving out Id and
            // EntryId. CredentialEntry.GetHashCode folds these hashes in, and its Equals relies on
            // them.
            return (((((Key?.GetHashCode() ?? 0) * 23) + Value?.GetHashCode()) ?? 0) * 23 + IsSecure.GetHashCode()) * 23 +
                   IsCustom.GetHashCode();
        }
    }
}
