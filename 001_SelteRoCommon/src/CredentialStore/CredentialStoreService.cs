/*
 * Adapts the credential store's records to the connector models. Each method reads or writes
 * through CredentialType, Group, CredentialEntry or CredentialController, then converts the result
 * with one of the ToConnector overloads. The converters turn a null record into null, and the Try
 * methods report that null as false. Saving and deleting entries pass the current portal's
 * settings to CredentialController, and a saved entry is read back so the caller gets it as
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Entities.Portals;
using ElveZa.Connectors.Models;
using ElveZa.Connectors.Services;
using SelteRo.Common.Orm.ActiveTable;

namespace SelteRo.Common.CredentialStore
{
    /// <summary>
    /// The connector store over the credential store, in the current portal.
    /// </summary>
    public class CredentialStoreService : IConnectorStoreService
    {
        /// <summary>
        /// A null type maps to null, which TryGetConnectorType turns into false.
        /// </summary>
        private static ConnectorType ToConnector(CredentialType type)
            => type == null ? null : new ConnectorType { Id = type.Id, Name = type.Name };

        private static ConnectorGroup ToConnector(Group group)
            => group == null ? null : new ConnectorGroup { Id = group.Id, Name = group.Name, TypeId = group.TypeId, PortalId = group.PortalId };

        /// <summary>
        /// Each value comes from GetValue(showSecure), the same way WithShowSecureData builds its
        /// copies; key and flags are copied unchanged.
        /// </summary>
        private static List<ConnectorData> ToConnector(IEnumerable<EntryData> data, bool showSecure)
            => data.Select(d => new ConnectorData { Key = d.Key, Value = d.GetValue(showSecure), IsCustom = d.IsCustom, IsSecure = d.IsSecure }).ToList();

        /// <summary>
        /// Group and values go through the overloads above, so an entry without a group keeps a
        /// null Group.
        /// </summary>
        private static ConnectorInfo ToConnector(CredentialEntry entry, bool showSecure)
            => entry == null ? null : new ConnectorInfo { Id = entry.Id, Title = entry.Title, Group = ToConnector(entry.Group), Data = ToConnector(entry.Data, showSecure) };

        public bool TryGetConnectorType(string typeName, out ConnectorType type)
        {
            // Looks the type up by Name; no match gives null and so false.
            type = ToConnector(CredentialType.GetOneByProperty(null, new Eq("Name", typeName)));
            return type != null;
        }

        /// <summary>
        /// The new type is saved but not returned; TryGetConnectorType finds it by name afterwards.
        /// </summary>
        public void AddType(string typeName) => new CredentialType { Name = typeName }.Save();

        public IEnumerable<ConnectorType> GetConnectorTypes() => CredentialType.GetAllByProperty().Select(ToConnector).ToList();

        public bool TryGetGroup(int groupId, out ConnectorGroup group)
        {
            group = ToConnector(Group.GetOneByProperty(null, new Eq("Id", groupId)));
            return group != null;
        }

        /// <summary>
        /// TypeId is the only criterion given.
        /// </summary>
        public IEnumerable<ConnectorGroup> GetConnectorGroups(int typeId) => Group.GetAllByProperty(null, null, new Eq("TypeId", typeId)).Select(ToConnector).ToList();

        /// <summary>
        /// New groups are global, not of one portal.
        /// </summary>
        public ConnectorGroup AddGroup(int typeId, string name)
            => ToConnector(CredentialController.AddGroup(CredentialType.GetOneByProperty(null, new Eq("Id", typeId)), null, name));

        public void UpdateGroup(ConnectorGroup group) => group.Save();

        public bool DeleteGroup(int groupId)
        {
            // The result tells whether a group with the id was found, not what Delete reported.
            var group = Group.GetOneByProperty(null, new Eq("Id", groupId));
            group?.Delete();
            return group != null;
        }

        public IEnumerable<ConnectorInfo> GetGroupConnectors(int groupId, bool showSecure)
            => CredentialEntry.GetAllByProperty(null, null, new Eq("GroupId", groupId)).Select(e => ToConnector(e, showSecure)).ToList();

        public IEnumerable<ConnectorData> GetConnectorData(Guid connectorId, bool showSecure)
        {
            // An unknown id yields an empty list rather than null.
            var entry = CredentialController.GetEntryInfo(connectorId);
            return entry == null ? new List<ConnectorData>() : ToConnector(entry.Data, showSecure);
        }

        public ConnectorInfo SaveEntry(ConnectorInfo info, SettingsDictionary data)
        {
            // Guid.Empty marks a new entry and is passed on as a null id; an info built without
            // setting Id therefore creates an entry.
            var entryId = info.Id == Guid.Empty ? null : info.Id.ToString();
            // The group id goes as text, or null when there is no group; result.entryId is the id
            // of the saved entry, new or existing.
            var result = CredentialController.SaveEntry(PortalController.Instance.GetCurrentSettings(), data, info.Group?.Id.ToString(), info.Title, entryId, null, CredentialController.CurrentCreator(), null);
            // Reads the entry back with secure values shown, so the caller sees what was stored.
            return ToConnector(CredentialController.GetEntryInfo(result.entryId), true);
        }

        /// <summary>
        /// The id is passed as text together with the current portal's settings, and the answer is
        /// CredentialController's.
        /// </summary>
        public bool DeleteConnector(Guid connectorId) => CredentialController.DeleteEntry(PortalController.Instance.GetCurrentSettings(), connectorId.ToString());
    }
}
