/*
 * Stores and reads credential entries, which are sets of key/value data rows under a credential
 * group and are checked against the definition of the entry's credential type. Reads go through
 * GetEntryData, which masks secure values and folds custom rows into one "CustomData" list. Every
 * add, update and save overload ends in the SaveEntry that takes a SettingsDictionary. That method
 * creates or loads the entry, writes parameter rows and then custom rows, deletes rows whose keys
 * were not submitted, saves the entry, clears the entry cache and reloads the entry. A group with
 * no portal is global; any other group is only reachable from its own portal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SelteRo.Common.Actions;
using SelteRo.Common.Config;
using SelteRo.Common.CredentialStore.UI;
using SelteRo.Common.Dnn;
using SelteRo.Common.Extensions;
using SelteRo.Common.Orm.ActiveTable;

using DotNetNuke.Framework;
using DotNetNuke.Entities.Users;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Abstractions.Portals;

namespace SelteRo.Common.CredentialStore {
    public static class CredentialController {
        /// <summary>
        /// Returns null when the name is not a known type; a null name is looked up as the empty
        /// string.
        /// </summary>
        public static CredentialTypeDefinition GetCredentialTypeDef(string typeName) {
            return CredentialManager.CredentialTypeDefs.ContainsKey(typeName ?? "") ? CredentialManager.CredentialTypeDefs[typeName ?? ""] : null;
        }

        public static CredentialEntry GetEntryInfo(Guid entryGuid) {
            return CredentialEntry.GetOneByProperty(null, new Eq("Id", entryGuid));
        }

        /// <summary>
        /// The string is converted with ConvertUtils.Cast, with Guid.Empty as the fallback, and the
        /// result is looked up by id.
        /// </summary>
        public static CredentialEntry GetEntryInfo(string entryId) {
            return GetEntryInfo(ConvertUtils.Cast(entryId, Guid.Empty));
        }

        public static Dictionary<string, object> GetEntryData(string entryId) {
            return GetEntryData(GetEntryInfo(entryId));
        }

        /// <summary>
        /// Builds the model sent back to callers. Secure rows are replaced by copies whose value is
        /// "******", and the rows are split on IsCustom. Non-custom rows become top-level key/value
        /// pairs, and custom rows become one "CustomData" list of name/value objects. For example,
        /// rows A="x", secure P, and custom C1="v" give {A:"x", P:"******", CustomData:[{name:"C1",
        /// value:"v"}]}.
        /// </summary>
        public static Dictionary<string, object> GetEntryData(CredentialEntry entry) {
            return entry.Data
                .Select(data => {
                    // Masking builds a new EntryData instead of changing the row held in
                    // entry.Data, so the stored value is left untouched.
                    if (data.IsSecure)
                        return new CredentialStore.EntryData() {
                            Key = data.Key,
                            Value = "******",
                            IsSecure = data.IsSecure,
                            IsCustom = data.IsCustom,
                            EntryId = data.EntryId
                        };
                    else return data;
                }).GroupBy((data) => data.IsCustom).SelectMany((data) => {
                    // All rows in a group share one IsCustom value, so the first row decides which
                    // shape the group produces.
                    var ds = data.AsEnumerable();
                    if (!ds.Any()) return new SettingsDictionary();
                    else if (ds.First().IsCustom)
                        return new SettingsDictionary() {{
                            "CustomData",
                            ds
                                .Select((d) => new CredentialCustomData() {
                                    name = d.Key,
                                    value = d.Value
                                })
                                .ToList()
                        }};
                    else return new SettingsDictionary(
                        ds
                            .ToDictionary((d) => d.Key, (d) => d.Value as object)
                    );
                }).ToDictionary((data) => data.Key, (data) => data.Value);
        }

        /// <summary>
        /// Update overloads pass a null groupId because an existing entry keeps its group; a null
        /// userId keeps the stored owner.
        /// </summary>
        public static EntrySaveResult UpdateEntry(PortalSettings portalSettings, string model, string entryName, string entryId, TokenParameters tokenParams = null) {
            return UpdateEntry(portalSettings, model, entryName, entryId, default(int?), tokenParams);
        }

        public static EntrySaveResult UpdateEntry(PortalSettings portalSettings, string model, string entryName, string entryId, int? userId, TokenParameters tokenParams = null) {
            return SaveEntry((IPortalSettings)portalSettings, model, null, entryName, entryId, userId, tokenParams);
        }

        /// <summary>
        /// Add overloads pass a null entryId, which makes SaveEntry create a new entry in groupId.
        /// </summary>
        public static EntrySaveResult AddEntry(PortalSettings portalSettings, string model, string groupId, string entryName, TokenParameters tokenParams = null) {
            return AddEntry(portalSettings, model, groupId, entryName, default(int?), tokenParams);
        }

        public static EntrySaveResult AddEntry(PortalSettings portalSettings, string model, string groupId, string entryName, int? userId, TokenParameters tokenParams = null) {
            return SaveEntry((IPortalSettings)portalSettings, model, groupId, entryName, null, userId, tokenParams);
        }

        [Obsolete("Use overload with IPortalSettings parameter. Not in use in 1.23.")]
        public static EntrySaveResult SaveEntry(PortalSettings portalSettings, string model, string groupId, string entryName, string entryId, TokenParameters tokenParams = null) {
            return SaveEntry((IPortalSettings)portalSettings, model, groupId, entryName, entryId, tokenParams);
        }

        public static EntrySaveResult SaveEntry(IPortalSettings portalSettings, string model, string groupId, string entryName, string entryId, TokenParameters tokenParams = null) {
            return SaveEntry(portalSettings, model, groupId, entryName, entryId, default(int?), tokenParams);
        }

        [Obsolete("Use overload with IPortalSettings parameter. Not in use in 1.23.")]
        public static EntrySaveResult SaveEntry(PortalSettings portalSettings, string model, string groupId, string entryName, string entryId, int? userId, TokenParameters tokenParams = null) {
            return SaveEntry((IPortalSettings)portalSettings, model, groupId, entryName, entryId, userId, tokenParams);
        }

        public static EntrySaveResult SaveEntry(IPortalSettings portalSettings, string model, string groupId, string entryName, string entryId, int? userId, TokenParameters tokenParams = null) {
            // Nested JSON objects become SettingsDictionary values and arrays become arrays, so
            // the custom-data object can later be read with GetDictionary.
            var objModel = JsonUtil.DeserializeObject<SettingsDictionary>(model, new DeserializationOptions() {
                ObjectToSettingsDictionary = true,
                ObjectToArray = true
            });
            return SaveEntry(portalSettings, objModel, groupId, entryName, entryId, userId, CurrentCreator(), tokenParams);
        }

        /// <summary>
        /// Returns the current user's id, or null when there is no user info or the id is below 1
        /// (for example, 0 or -1 becomes null).
        /// </summary>
        internal static int? CurrentCreator() {
            var userInfo = ServiceLocator<IUserController, UserController>.Instance.GetCurrentUserInfo();
            int? createdBy = userInfo?.UserID;
            if (createdBy.HasValue && createdBy.Value < 1) createdBy = null;
            return createdBy;
        }

        [Obsolete("Use overload with IPortalSettings parameter. Not in use in 1.23.")]
        public static EntrySaveResult SaveEntry(PortalSettings portalSettings, SettingsDictionary model, string groupId, string entryName, string entryId, int? userId, int? createdBy, TokenParameters tokenParams) {
            return SaveEntry((IPortalSettings)portalSettings, model, groupId, entryName, entryId, userId, createdBy, tokenParams);
        }

        /// <summary>
        /// Throws when the group or entry is not reachable from the portal, when the type
        /// definition is missing, on a duplicate key, or when a required parameter is empty or
        /// missing. A newly created entry is deleted before the required-parameter throw, but an
        /// existing entry keeps any rows already saved in this call.
        /// </summary>
        public static EntrySaveResult SaveEntry(IPortalSettings portalSettings, SettingsDictionary model, string groupId, string entryName, string entryId, int? userId, int? createdBy, TokenParameters tokenParams) {
            CredentialEntry entry = null;
            // A blank entryId means create; otherwise the entry is loaded and updated.
            if (string.IsNullOrWhiteSpace(entryId)) {
                // A groupId that does not convert becomes -1. The group must be global or belong
                // to this portal.
                var group = Group.GetOneByProperty(null, new Eq("Id", ConvertUtils.Cast(groupId, -1)), new Or(new IsNull("PortalId"), new Eq("PortalId", portalSettings.PortalId)));
                if (group == null) {
                    throw new Exception(string.Format("Credential group (id: {0}) not found on portal '{1}'", groupId, portalSettings.PortalId));
                }
                entry = new CredentialEntry() {
                    Title = entryName,
                    GroupId = group.Id,
                    UserId = userId,
                    CreatedDate = DateTime.Now,
                    CreatedBy = createdBy
                };
                // The entry is saved before any data rows, which refer to entry.Id.
                entry.Save(false);
            } else {
                entry = GetEntryInfo(entryId);
                // Entries in a group with no portal are global and can be saved from any portal;
                // those bound to another portal are reported as not found, as is an unknown id.
                if (entry == null || entry.Group.PortalId.HasValue && entry.Group.PortalId.Value != portalSettings.PortalId) {
                    throw new Exception(string.Format("Credential entry (id: {0}) not found on portal '{1}'", entryId, portalSettings.PortalId));
                }
            }

            // Parameters are validated against the definition found by the name of the entry's
            // type.
            var typeDef = GetCredentialTypeDef(entry.Type.Name);
            if (typeDef == null) {
                throw new Exception("Could not find CredentialType definition for '" + entry.Type.Name + "'");
            }

            // Tokens are replaced only when tokenParams are given; otherwise values are stored
            // exactly as submitted.
            ActionContext actionContext = null;
            if (tokenParams != null) {
                actionContext = new ActionContext();
            }

            // Collects every key written in this call, regular and custom, for the duplicate
            // checks and for pruning unsupplied rows at the end.
            List<string> keysList = new List<string>();
            foreach (var param in typeDef.Parameters) {
                if (param.Settings.GetValue("IsCustomData", false)) continue; // Which are custom, handled later.
                var key = param.Id;
                if (model.ContainsKey(key)) {
                    // A regular key can repeat here only if two parameters in the type definition
                    // share an Id.
                    if (keysList.Contains(key)) {
                        throw new Exception("Duplicate key '" + key + "' found in the submitted data.");
                    }
                    keysList.Add(key);

                    // An existing row is reused so an update overwrites its value instead of
                    // adding a second row for the key.
                    var keyEntry = entry.GetDataEntry(key, false);
                    if (keyEntry == null) {
                        keyEntry = new CredentialStore.EntryData() {
                            EntryId = entry.Id,
                            Key = key,
                            IsSecure = false,
                            IsCustom = false
                        };
                    }

                    // A missing or null model value reads as "".
                    var value = model.GetValue(key, "");
                    if (actionContext != null) {
                        value = actionContext.ApplyAllTokens(value, tokenParams) ?? "";
                    }

                    // This check runs after token replacement, so a token that resolves to empty
                    // still fails a required parameter.
                    if (string.IsNullOrEmpty(value) && param.Settings.GetValue("IsRequired", false)) {
                        if (string.IsNullOrWhiteSpace(entryId)) {
                            entry.Delete();
                        }
                        // The title is localised with the culture code of the action context's
                        // portal alias; without tokenParams the context is null and "" is used.
                        throw new Exception("Parameter '" + param.Title.Get((actionContext?.PortalSettings?.GetPortalAlias()?.CultureCode) ?? "") + "' is required.");
                    }

                    if (param.Settings.GetValue("Secure", false)) {
                        // Receiving the mask that GetEntryData returns keeps the stored secret. A
                        // form round-trip therefore does not overwrite it with "******", and a new
                        // row then gets no value from the request.
                        if (value != "******") {
                            keyEntry.Value = value;
                        }
                        keyEntry.IsSecure = true;
                    } else {
                        keyEntry.Value = value;
                        keyEntry.IsSecure = false;
                    }

                    keyEntry.Save();
                } else { // Value was not provided in the request. Check if it is required, throw an exception.
                    // An optional parameter missing from the model is not added to keysList, so
                    // the pruning step below removes its stored row.
                    if (param.Settings.GetValue("IsRequired", false)) {
                        if (string.IsNullOrWhiteSpace(entryId)) {
                            entry.Delete();
                        }
                        throw new Exception("Parameter '" + param.Title.Get((actionContext?.PortalSettings?.GetPortalAlias()?.CultureCode) ?? "") + "' is required.");
                    }
                }
            }

            // Now handle the custom values, if present.
            var customDataParam = typeDef.Parameters.FirstOrDefault((param) => param.Settings.GetValue("IsCustomData", false));
            // Only the first parameter flagged IsCustomData is used for custom values.
            if (customDataParam != null) {
                // When the custom key is absent, the dictionary is empty, so every earlier custom
                // row is pruned.
                var customData = model.ContainsKey(customDataParam.Id) ? model.GetDictionary<string>(customDataParam.Id) : new Dictionary<string, string>();
                foreach (var data in customData) {
                    // Dictionary keys are unique, so this only catches a custom key that matches a
                    // regular parameter key.
                    if (keysList.Contains(data.Key)) {
                        throw new Exception("Duplicate key '" + data.Key + "' found in the submitted custom data.");
                    }
                    keysList.Add(data.Key);

                    var keyEntry = entry.GetDataEntry(data.Key, false);
                    if (keyEntry == null) {
                        keyEntry = new CredentialStore.EntryData() {
                            EntryId = entry.Id,
                            Key = data.Key,
                            IsSecure = false,
                            IsCustom = false
                        };
                    }

                    var value = data.Value;
                    if (actionContext != null) {
                        // The token result is stored as returned, without the null-to-empty
                        // fallback used for regular values.
                        value = actionContext.ApplyAllTokens(value, tokenParams);
                    }
                    keyEntry.Value = value;
                    keyEntry.IsSecure = false;
                    // IsCustom is set here whatever the reused row held before, so a former
                    // regular row becomes custom.
                    keyEntry.IsCustom = true;

                    keyEntry.Save();
                }
            }

            // Delete any parameters that were not supplied.
            var paramsToRemove = entry.Data.Where((data) => !keysList.Contains(data.Key, StringComparer.OrdinalIgnoreCase)).ToList();
            // Pruning compares keys ignoring case, so a stored row "Token" survives when "token"
            // was submitted. The duplicate checks above compare keys exactly.
            foreach (var param in paramsToRemove) {
                param.Delete();
            }

            entry.Title = entryName;
            // A null userId keeps the stored owner, so this path cannot clear an owner.
            entry.UserId = userId ?? entry.UserId;

            entry.Save();

            // Cached entries are cleared so that the reload below reads the rows just written.
            DnnCache.ClearItem("SelteRo.Common.CredentialStore.CredentialEntry", true);

            // The entry is reloaded by id to return its current title and data.
            entry = GetEntryInfo(entry.Id);

            if (entry == null) {
                return null;
            }
            // The returned model comes from GetEntryData, so secure values appear as "******".
            return new EntrySaveResult() {
                entryId = entry.Id,
                entryName = entry.Title,
                model = new SettingsDictionary(GetEntryData(entry.Id.ToString()))
            };
        }

        [Obsolete("Use overload with IPortalSettings parameter. Not in use in 1.23.")]
        public static bool DeleteEntry(PortalSettings portalSettings, string entryId) {
            return DeleteEntry((IPortalSettings)portalSettings, entryId);
        }

        /// <summary>
        /// Returns false for an unknown id or for an entry whose group belongs to another portal;
        /// an entry in a global group can be deleted from any portal.
        /// </summary>
        public static bool DeleteEntry(IPortalSettings portalSettings, string entryId) {
            var entry = CredentialEntry.GetOneByProperty(null, new Eq("Id", ConvertUtils.Cast(entryId, Guid.Empty)));
            if (entry == null) return false;
            if (!entry.Group.PortalId.HasValue || entry.Group.PortalId.Value == portalSettings.PortalId) {
                entry.Delete();
                DnnCache.ClearItem("SelteRo.Common.CredentialStore.CredentialEntry", true);
                return true;
            }
            return false;
        }

        public static Group AddGroup(CredentialType type, int? portalId, string groupName) {
            if (type == null) throw new ArgumentNullException(nameof(type));
            // The name must be unique for this type among groups on the given portal and global
            // groups.
            if (Group.GetOneByProperty(null, new Eq("TypeId", type.Id), new Or(new IsNull("PortalId"), new Eq("PortalId", portalId)), new Eq("Name", groupName)) != null) {
                throw new Exception("A group of the provided credential type, with the same name, exists in the provided portal or in the global scope (no portal).");
            }
            var group = new Group() {
                Name = groupName,
                TypeId = type.Id,
                PortalId = portalId
            };
            group.Save();
            return group;
        }
    }

    /// <summary>
    /// Delete and Update are shared static instances for the two change kinds.
    /// </summary>
    public class ChangeEventArgs : EventArgs {
        public static ChangeEventArgs Delete = new ChangeEventArgs(eChangeType.Delete);
        public static ChangeEventArgs Update = new ChangeEventArgs(eChangeType.Update);

        public eChangeType Change { get; private set; }
        public ChangeEventArgs(eChangeType type) {
            Change = type;
        }
    }
}
