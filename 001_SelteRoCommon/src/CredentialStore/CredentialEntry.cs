/*
 * Maps credential entries to the SelteRo_CredentialStore table and adds per-query caching and
 * change notification. GetAllByProperty keeps results in a DNN cache dictionary keyed by query.
 * That dictionary is dropped when the DNN master key, the store root key or the Group cache key is
 * cleared. The owning Group and the EntryData rows load lazily and are remembered on the instance.
 * Save and Delete write through the base class, clear the entry cache key, then call
 * NotifyObservers, which runs handlers kept per group and per entry in two static concurrent maps.
 */
using SelteRo.Common.Dnn;
using SelteRo.Common.Orm.ActiveTable;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Users;
using DotNetNuke.Instrumentation;
using DotNetNuke.Services.Cache;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.CredentialStore
{
    [Table("SelteRo_CredentialStore")]

    public class CredentialEntry : ActiveTableBase<CredentialEntry>
    {
        /// <summary>
        /// Shared by every instance and thread: each entry id maps to one multicast delegate that
        /// holds all of its handlers.
        /// </summary>
        private static ConcurrentDictionary<Guid, EntryChangeEventHandler> observers = new ConcurrentDictionary<Guid, EntryChangeEventHandler>();
        private static ConcurrentDictionary<int, GroupChangeEventHandler> groupObservers = new ConcurrentDictionary<int, GroupChangeEventHandler>();

        public delegate void EntryChangeEventHandler(Guid entryId, ChangeEventArgs e);

        public delegate void GroupChangeEventHandler(int groupId, ChangeEventArgs e);

        [PrimaryKey(true)]
        public Guid Id { get; set; }

        [Field]
        public int? CreatedBy { get; set; }

        [Field]
        public DateTime? CreatedDate { get; set; }

        [Field]
        public int? UserId { get; set; }

        /// <summary>
        /// Goes through Group, so it runs the group query on first use and throws
        /// NullReferenceException when no group has this GroupId.
        /// </summary>
        public CredentialType Type { get { return Group.Type; } }
        [Field]
        public int GroupId { get; set; }

        private Group  group;

        public Group Group
        {
            get
            {
                // Only a non-null group is remembered, so a missing one is queried again on each
                // read. A GroupId changed after a successful read still yields the old group.
                return group ?? (group =  Group.GetOneByProperty(null, new Eq("Id", GroupId)));
            }
        }

        [Field]
        public string Title { get; set; }

        private IList<EntryData> data;
        public IList<EntryData> Data
        {
            get
            {
                // Loaded once per instance through EntryData's cached query; rows saved or deleted
                // later are not seen by this instance.
                return data ?? (data = EntryData.GetAllByProperty(null, null,
                    new Eq("EntryId", Id)
            ));
            }
        }

        public T GetValue<T>(string key, T defaultVal, bool throwIfNotFound = false)
        {
            return ConvertUtils.Cast(GetValue(key, throwIfNotFound: throwIfNotFound), defaultVal);
        }

        public T GetValue<T>(string key, bool showSecure, T defaultVal, bool throwIfNotFound = false)
        {
            return ConvertUtils.Cast(GetValue(key, showSecure, throwIfNotFound), defaultVal);
        }

        /// <summary>
        /// showSecure is passed as true, so secure values come back in plain text; the first
        /// generic overload also goes through here.
        /// </summary>
        public string GetValue(string key, bool throwIfNotFound = false)
        {
            return GetValue(key, true, throwIfNotFound);
        }

        public string GetValue(string key, bool showSecure, bool throwIfNotFound = false)
        {
            var entry = GetDataEntry(key, throwIfNotFound);
            if (entry == null)
                return null;
            
            return entry.GetValue(showSecure);
        }

        public EntryData GetDataEntry(string key, bool throwIfNotFound = false)
        {
            // Keys match ordinal and case-insensitive, so "User" finds "user"; when several rows
            // match, the first one in Data wins.
            var entry =  Data.FirstOrDefault(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (throwIfNotFound && entry == null)
            {
                throw new ArgumentOutOfRangeException("key", "An item with that key was not found: " + key);
            }

            return entry;
        }
        
        public static new IList<CredentialEntry> GetAllByProperty(
            string orderBy = null, int? top = null,
            params IRestriction[] criteria)
        {
            // The root key holds a placeholder that depends on the DNN master key. Every store
            // cache depends on the root, so clearing either key drops them all.
            const string dnnCacheKey = "SelteRo.Common.CredentialStore";
            
            DnnCache.GetOrCreate(dnnCacheKey, () => new CacheItem<object>()
            {
                Item = new object(),
                Deps = new DNNCacheDependency(new string[] { }, new string[] {AppInfo.DnnMasterCacheKey})
            });
            
            const string keyRoot = dnnCacheKey + ".CredentialEntry";

            // Depends on the root and on the Group cache key, so saving or deleting a Group
            // discards all cached entry queries.
            var cachedItems = DnnCache.GetOrCreate(keyRoot,
                () => new CacheItem<IDictionary<string, IList<CredentialEntry>>>
                {
                    Item = new ConcurrentDictionary<string, IList<CredentialEntry>>(),
                    Deps = new DNNCacheDependency(new string[] { }, new[] {dnnCacheKey, "SelteRo.Common.CredentialStore.Group"})
                });
            
            // orderBy, top and criteria all form the key, so GetOneByProperty (top 1) is cached
            // apart from a full listing with the same criteria.
            var queryKey = BuildCacheKey(orderBy, top, criteria);
            
            // A hit returns a copy, so changes to the returned list do not reach the cache.
            if (cachedItems.TryGetValue(queryKey, out var cached))
                return cached.ToList();
            
            var items = ActiveTableBase<CredentialEntry>.GetAllByProperty(orderBy, top, criteria);

            // Merges into the dictionary cached now, or into a new one if it was dropped
            // meanwhile. It stores a copy, so the list returned on a miss is not the cached one.
            DnnCache.CreateOrUpdateItem<IDictionary<string, IList<CredentialEntry>>>(keyRoot, old =>
            {
                var cacheItem = new CacheItem<IDictionary<string, IList<CredentialEntry>>>
                {
                    Item = old ?? new ConcurrentDictionary<string, IList<CredentialEntry>>()
                };
                cacheItem.Item[queryKey] = items.ToList();
                cacheItem.Deps = new DNNCacheDependency(new string[] { }, new[] { dnnCacheKey, "SelteRo.Common.CredentialStore.Group" });
                return cacheItem;
            });            
            
            return items;
        }
 
        public new static CredentialEntry GetOneByProperty(
            string orderBy = null,
            params IRestriction[] criteria)
        {
            return GetAllByProperty(orderBy, 1, criteria).FirstOrDefault();
        }

        /// <summary>
        /// Adds without locks: TryAdd inserts the first handler, TryUpdate swaps in the longer
        /// chain, and each lost race recurses until one call succeeds. Adding the same handler
        /// twice makes it run twice per notification.
        /// </summary>
        public static void ObserveChanges(Guid entryId, EntryChangeEventHandler handler)
        {
            if (observers.ContainsKey(entryId))
            {
                observers.TryGetValue(entryId, out var listeners);
                
                // TryUpdate succeeds only while the stored chain still equals the one read.
                // Otherwise, or when the key was removed meanwhile, the call is retried.
                if (!observers.TryUpdate(entryId, listeners + handler, listeners))
                    ObserveChanges(entryId, handler);
            } else if (!observers.TryAdd(entryId, handler))
            {
                ObserveChanges(entryId, handler);
            }
        }

        /// <summary>
        /// An absent key is left alone, so cancelling for an entry with no handlers does nothing.
        /// </summary>
        public static void CancelObserveChanges(Guid entryId, EntryChangeEventHandler handler)
        {
            if (observers.TryGetValue(entryId, out var listeners))
            {
                // Removing the last handler leaves a null chain. The key is then removed, so empty
                // entries do not pile up. If the handler is not in the chain, subtraction leaves
                // the chain unchanged. The key is removed, or the chain replaced, only while it
                // still holds the chain read; otherwise the call is retried on the current one.
                if (listeners - handler == null)
                {
                    // Removing through ICollection with a key-value pair deletes the key only if
                    // its value still equals the chain that was read.
                    if (!((ICollection<KeyValuePair<Guid, EntryChangeEventHandler>>)observers).Remove(new KeyValuePair<Guid, EntryChangeEventHandler>(entryId, listeners)))
                        CancelObserveChanges(entryId, handler);
                    return;
                }
                
                if (!observers.TryUpdate(entryId, listeners - handler, listeners))
                    CancelObserveChanges(entryId, handler);
            }
        }

        /// <summary>
        /// Same lock-free add as ObserveChanges, applied to the group map.
        /// </summary>
        public static void ObserveGroupChanges(int groupId, GroupChangeEventHandler handler)
        { 
            if (groupObservers.ContainsKey(groupId))
            {
                groupObservers.TryGetValue(groupId, out var listeners);
                
                if (!groupObservers.TryUpdate(groupId, listeners + handler, listeners))
                    ObserveGroupChanges(groupId, handler);
            } else if (!groupObservers.TryAdd(groupId, handler))
            {
                ObserveGroupChanges(groupId, handler);
            }
        }

        /// <summary>
        /// Same compare-and-remove scheme as CancelObserveChanges, applied to the group map.
        /// </summary>
        public static void CancelObserveGroupChanges(int groupId, GroupChangeEventHandler handler)
        {
            if (groupObservers.TryGetValue(groupId, out var listeners))
            {
                if (listeners - handler == null)
                {
                    if (!((ICollection<KeyValuePair<int, GroupChangeEventHandler>>)groupObservers).Remove(new KeyValuePair<int, GroupChangeEventHandler>(groupId, listeners)))
                        CancelObserveGroupChanges(groupId, handler);
                    return;
                }
                
                if (!groupObservers.TryUpdate(groupId, listeners - handler, listeners))
                    CancelObserveGroupChanges(groupId, handler);
            }
        }

        /// <summary>
        /// Group handlers run before entry handlers, synchronously on the caller's thread. An
        /// exception from a handler reaches the caller and skips the handlers after it. Example:
        /// saving entry E in group 3 runs group 3's handlers, then E's.
        /// </summary>
        public static void NotifyObservers(int groupId, Guid entryId, ChangeEventArgs args)
        {
            if (groupObservers.TryGetValue(groupId, out var listeners))
            {
                listeners?.Invoke(groupId, args);
            }
            
            if (observers.TryGetValue(entryId, out var listener))
            {
                listener?.Invoke(entryId, args);
            }
        }
        
        public void Save(bool notifyObservers)
        {
            // The stored Title is never null and holds no semicolon: "a;b" becomes "ab", and null
            // becomes "".
            Title = Title?.Replace(";", "") ?? "";
            
            base.Save();
            // Cleared before observers run, so handlers that query again get fresh rows; the
            // EntryData cache depends on this key and is dropped with it.
            DnnCache.ClearItem("SelteRo.Common.CredentialStore.CredentialEntry");
            
            if (notifyObservers)
                CredentialEntry.NotifyObservers(GroupId, Id, ChangeEventArgs.Update);
        }

        public override void Save()
        {
            Save(true);
        }

        public override void Delete()
        {
            base.Delete();
            DnnCache.ClearItem("SelteRo.Common.CredentialStore.CredentialEntry");
            
            // GroupId and Id are still read from this instance after the row is gone, so observers
            // learn which entry was deleted.
            NotifyObservers(GroupId, Id, ChangeEventArgs.Delete);
        }

        public override bool Equals(object obj)
        {
            var other = obj as CredentialEntry;
            if (other == null)
                return false;

            // The data rows are compared by their hash codes.
            return Id == other.Id && GroupId == other.GroupId && Title == other.Title && UserId == other.UserId && GetHashCode() == other.GetHashCode();
        }

        /// <summary>
        /// Folds GroupId, Title, UserId and each Data row's hash with factor 23, loading Data if
        /// needed; Id is left out. Example: GroupId 1, null Title and UserId, and no rows give
        /// (1*23+0)*23+0 = 529.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = (((GroupId.GetHashCode() * 23) + (Title?.GetHashCode() ?? 0)) * 23) + (UserId?.GetHashCode() ?? 0);
            
            hash = Data.Aggregate(hash, (accumulator, current) => (accumulator * 23) +  current.GetHashCode());
            
            return hash;
        }
    }
}
