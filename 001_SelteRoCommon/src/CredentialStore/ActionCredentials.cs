using System;
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common.Actions;
using SelteRo.Common.Orm.ActiveTable;
using DotNetNuke.Entities.Modules;

namespace SelteRo.Common.CredentialStore
{
    /// <summary>
    /// Helper class to share credential selection information between modules
    /// </summary>
    public class ActionCredentials
    {

        /// <summary>
        /// Returns the selected credential type informatioon
        /// </summary>
        public string Type { get; set; }

        private CredentialType _typeEntry;

        /// <summary>
        /// Returns the credential type entry
        /// </summary>
        public CredentialType TypeEntry => _typeEntry ?? (_typeEntry = CredentialType.GetOneByProperty(null
            , new Eq("Name", Type)));

        /// <summary>
        /// Returns the portal id for the credential type
        /// </summary>
        
        public Nullable<int> PortalId { get; set; }
        /// <summary>
        /// Returns the id of the credential group
        /// </summary>
        public string GroupId { get; set; }

        private Group _groupEntry;

        /// <summary>
        /// Returns the credential group entry
        /// </summary>
        public Group GroupEntry => _groupEntry ?? (_groupEntry = Group.GetOneByProperty(null
            , new Eq("TypeId", TypeEntry?.Id ?? -1)
            , new Eq("Id", GroupId)
            , new Or(new IsNull("PortalId"), new Eq("PortalId", PortalId))));

        /// <summary>
        /// True when an entire group should be sent
        /// </summary>
        public bool EntireGroup { get; private set; }

        /// <summary>
        /// Returns the id of the credential entry
        /// </summary>
        public string EntryId { get; set; }

        private IList<CredentialEntry> _entries;

        /// <summary>
        /// Returns the credential entries which were selected for the type, group and entry, or just the entries from which the administrator should choose
        /// </summary>
        public IList<CredentialEntry> Entries
        {
            get
            {
                // A non-numeric GroupId becomes -1 and an EntryId that is not a Guid becomes
                // Guid.Empty, so nothing matches. The first result is cached, so later changes to
                // GroupId, EntryId or EntireGroup are ignored.
                var criteria = new List<IRestriction>() {new Eq("GroupId", ConvertUtils.Cast(GroupId, -1, true))};

                if (!EntireGroup)
                    criteria.Add(new Eq("Id", ConvertUtils.Cast(EntryId, Guid.Empty, true)));

                return _entries ?? (_entries = CredentialEntry.GetAllByProperty(null, null, criteria.ToArray()));
            }
        }

        /// <summary>
        /// Returns the credential entry which was selected for the type, group and entry.
        /// Returns <b>null</b> when no entry was found.
        /// </summary>
        public CredentialEntry Entry => Entries?.FirstOrDefault();


        /// <summary>
        /// Load an action credential object from a action credential dictionary
        /// </summary>
        /// <param name="portalId">Portal ID</param>
        /// <param name="dic">Dictionary</param>
        /// <returns></returns>
        public static ActionCredentials LoadFromDictionary(Nullable<int> portalId, IDictionary<string, object> dic)
        {
            return LoadFromDictionary(null, portalId, dic);
        }

        /// <summary>
        /// Load an action credential object from a action credential dictionary
        /// </summary>
        /// <param name="context">Action context</param>
        /// <param name="portalId">Portal ID</param>
        /// <param name="dic">Dictionary</param>
        /// <returns></returns>
        public static ActionCredentials LoadFromDictionary(ActionContext context, Nullable<int> portalId, IDictionary<string, object> dic)
        {
            // Keys are matched case-insensitively; a missing key yields an empty string.
            var type = ConvertUtils.ToStringOrDefault(
                dic.FirstOrDefault(kvp => kvp.Key.Equals("Type", StringComparison.OrdinalIgnoreCase)).Value, "");

            var group = ConvertUtils.ToStringOrDefault(
                dic.FirstOrDefault(kvp => kvp.Key.Equals("Group", StringComparison.OrdinalIgnoreCase)).Value, "");

            var entry = ConvertUtils.ToStringOrDefault(
                dic.FirstOrDefault(kvp => kvp.Key.Equals("Entry", StringComparison.OrdinalIgnoreCase)).Value, "");

            var isExpression = ConvertUtils.Cast(ConvertUtils.ToStringOrDefault(
                dic.FirstOrDefault(kvp => kvp.Key.Equals("IsExpression", StringComparison.OrdinalIgnoreCase)).Value, ""
            ), false, true);

            var entireGroup = ConvertUtils.Cast(dic.FirstOrDefault(kvp =>
                kvp.Key.Equals("EntireGroup", StringComparison.OrdinalIgnoreCase)).Value, false, true);

            // An expression entry is tokenized when a context is given and must yield a Guid. Its
            // stored group replaces the dictionary's group, and only that single entry is
            // selected.
            if(isExpression && !string.IsNullOrWhiteSpace(entry))
            {
                var processedEntry = (context?.ApplyAllTokens(entry) ?? entry);
                if(!Guid.TryParse(processedEntry, out _))
                    throw new Exception("Invalid credential entry id expression. If tokenization is required, it is not supported in this situation.");

                var credentialEntry = CredentialEntry.GetOneByProperty(null, new Eq("Id", processedEntry));
                // An unknown id leaves entry and group null, so the check below returns null.
                entry = credentialEntry?.Id.ToString();
                group = credentialEntry?.GroupId.ToString();
                entireGroup = false;
            }

            // Null when type or group is missing, or when a single entry is wanted but none is
            // given.
            if (string.IsNullOrWhiteSpace(type)
                || string.IsNullOrWhiteSpace(group)
                || (!entireGroup && string.IsNullOrWhiteSpace(entry)))
                return null;



            var credentials = new ActionCredentials()
            {
                Type = type,
                PortalId = portalId,
                GroupId = group,
                EntryId = entry,
                EntireGroup = entireGroup
            };

            // An entire group may have no entries and is still returned; a single-entry selection
            // needs a match.
            if (credentials.TypeEntry == null || credentials.GroupEntry == null || credentials.Entries == null || !credentials.EntireGroup && !credentials.Entries.Any())
                return null;

            return credentials;
        }
    }
}
