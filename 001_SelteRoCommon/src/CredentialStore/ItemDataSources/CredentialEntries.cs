/*
 * Item data source that lists the connectors of one credential group, each as a ListItem of title
 * and id. The group comes from the GroupId setting and is looked up on every call through the
 * IConnectorStoreService taken from the root container at construction.
 */
using System.Collections.Generic;
using System.Linq;
using ElveZa.Ioc;
using ElveZa.Connectors.Services;
using SelteRo.Common.ItemDataSources;
using DotNetNuke.Entities.Portals;
using ElveZa.Connectors.Models;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Models;

namespace SelteRo.Common.CredentialStore.ItemDataSources
{
    public class CredentialEntries : IItemDataSource
    {
        private readonly IConnectorStoreService connectorStoreService;

        public CredentialEntries()
        {
            this.connectorStoreService = RootContainer.ServiceResolver.Invoke().Resolve<IConnectorStoreService>(false);
        }

        public IEnumerable<ListItem> GetData(
            AppInfo appInfo,
            PortalSettings portalSettings,
            ItemDataSourceDefinition dataSourceDefinition,
            SettingsDictionary settings = null)
        {
            // The GroupId text is cast to an int with -1 as the fallback value, and an id with no
            // matching group yields an empty list rather than an error.
            var groupId = settings?.GetValue<string>("GroupId", "");
            var groupExists = this.connectorStoreService.TryGetGroup(groupId.Cast<int>(-1), out var credentialGroup);
            if (!groupExists)
                return Enumerable.Empty<ListItem>();

            var connectors = this.connectorStoreService.GetGroupConnectors(credentialGroup.Id, false);

            return connectors.Select(entry => new ListItem(entry.Title, entry.Id.ToString()));
        }
    }
}
