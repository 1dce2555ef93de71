/*
 * Item data source that lists every connector type from the IConnectorStoreService resolved at
 * construction, one ListItem per type.
 */
using System.Collections.Generic;
using System.Linq;
using ElveZa.Ioc;
using ElveZa.Connectors.Services;
using SelteRo.Common.ItemDataSources;
using DotNetNuke.Entities.Portals;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;

namespace SelteRo.Common.CredentialStore.ItemDataSources
{
    /// <summary>
    /// Provides the list of connector types to use in combo boxes
    /// </summary>
    public class CredentialTypes : IItemDataSource
    {
        private readonly IConnectorStoreService connectorStoreService;

        public CredentialTypes()
        {
            this.connectorStoreService = RootContainer.ServiceResolver.Invoke().Resolve<IConnectorStoreService>(false);
        }

        public IEnumerable<ListItem> GetData(
            AppInfo appInfo,
            PortalSettings portalSettings,
            ItemDataSourceDefinition dataSourceDefinition,
            SettingsDictionary settings = null)
        {
            var connectorTypes = this.connectorStoreService.GetConnectorTypes();
            // The type name is both the text and the value, so the selected value is the name
            // itself. That is what CredentialGroups reads as its TypeName setting or request
            // parameter.
            return connectorTypes.Select(type => new ListItem(type.Name, type.Name));
        }
    }
}
