using System;
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common.CredentialStore;

namespace ElveZa.Connectors.Models
{
    /// <summary>
    /// A credential type of the credential store.
    /// </summary>
    public class ConnectorType : CredentialType
    {
    }

    /// <summary>
    /// A group of credential entries of the credential store.
    /// </summary>
    public class ConnectorGroup : Group
    {
    }

    /// <summary>
    /// A value of a credential entry; a secure one may be masked.
    /// </summary>
    public class ConnectorData : EntryData
    {
    }

    public class ConnectorCustomData : CredentialCustomData
    {
    }

    /// <summary>
    /// A credential entry of the credential store with its values.
    /// </summary>
    public class ConnectorInfo
    {
        public Guid Id { get; set; }
        public ConnectorGroup Group { get; set; }
        public string Title { get; set; }
        public IEnumerable<ConnectorData> Data { get; set; } = new List<ConnectorData>();
    }

    public static class ConnectorDataExtensions
    {
        /// <summary>
        /// The values with secure ones masked, unless showSecure.
        /// </summary>
        public static IEnumerable<ConnectorData> WithShowSecureData(this IEnumerable<ConnectorData> data, bool showSecure)
        {
            return data.Select(d => new ConnectorData { Key = d.Key, Value = d.GetValue(showSecure), IsCustom = d.IsCustom, IsSecure = d.IsSecure }).ToList();
        }
    }
}

namespace ElveZa.Connectors.Models.Dto
{
    public class ConnectorSaveResult : EntrySaveResult
    {
    }
}

namespace ElveZa.Connectors.Specs
{
    using ElveZa.Specs;

    [SpecFolder("CredentialTypes")]
    public class ConnectorTypeDefinition : CredentialTypeDefinition
    {
    }
}

namespace ElveZa.Connectors.Services
{
    using ElveZa.Connectors.Models;
    using SelteRo.Common;

    /// <summary>
    /// The credential store: types, groups of entries, and the entries' values.
    /// </summary>
    public interface IConnectorStoreService
    {
        bool TryGetConnectorType(string typeName, out ConnectorType type);
        void AddType(string typeName);
        IEnumerable<ConnectorType> GetConnectorTypes();
        bool TryGetGroup(int groupId, out ConnectorGroup group);
        IEnumerable<ConnectorGroup> GetConnectorGroups(int typeId);
        ConnectorGroup AddGroup(int typeId, string name);
        void UpdateGroup(ConnectorGroup group);
        bool DeleteGroup(int groupId);
        IEnumerable<ConnectorInfo> GetGroupConnectors(int groupId, bool showSecure);
        IEnumerable<ConnectorData> GetConnectorData(Guid connectorId, bool showSecure);

        /// <summary>
        /// Saves the entry's title and values; an empty id makes a new entry in the group.
        /// </summary>
        ConnectorInfo SaveEntry(ConnectorInfo info, SettingsDictionary data);

        bool DeleteConnector(Guid connectorId);
    }
}
