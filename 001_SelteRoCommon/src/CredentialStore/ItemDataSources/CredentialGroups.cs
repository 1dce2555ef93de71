/*
 * Item data source that lists the connector groups of one connector type. The type is named by
 * TypeName from the control settings or, failing that, from the current HTTP request parameters.
 * No type name gives an empty list, an unknown one throws MissingCredentialTypeException, and each
 * group becomes a ListItem of name and id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ElveZa.Ioc;
using ElveZa.Connectors.Services;
using SelteRo.Common.ItemDataSources;
using DotNetNuke.Entities.Portals;
using ElveZa.Connectors.Models;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lists.Models;

namespace SelteRo.Common.CredentialStore.ItemDataSources
{
    public class CredentialGroups : IItemDataSource
    {
        private readonly IConnectorStoreService connectorStoreService;

        public CredentialGroups()
        {
            this.connectorStoreService = RootContainer.ServiceResolver.Invoke().Resolve<IConnectorStoreService>(false);
        }

        public IEnumerable<ListItem> GetData(AppInfo appInfo, PortalSettings portalSettings, ItemDataSourceDefinition dataSourceDefinition, SettingsDictionary settings = null)
        {
            // Check for the "TypeName" in the control data source
            var typeName = settings?.GetValue<string>("TypeName", "");

            // Check for the "TypeName" in the the HTTP request parameters
            if (string.IsNullOrWhiteSpace(typeName))
                typeName = HttpContext.Current?.Request?.Params?.Get("TypeName");

            // Outside a web request HttpContext.Current is null, so the ?. chain leaves typeName
            // null and this check returns the empty list.
            if (string.IsNullOrWhiteSpace(typeName))
                return Enumerable.Empty<ListItem>();

            var typeExists = this.connectorStoreService.TryGetConnectorType(typeName, out var connectorType);
            if (!typeExists)
                throw new MissingCredentialTypeException(typeName);

            var groups = this.connectorStoreService.GetConnectorGroups(connectorType.Id);

            // The projection is lazy: ListItems are built only when the caller enumerates the
            // result, one per ConnectorGroup.
            return groups.Select((ConnectorGroup group) =>
            {
                var item = new ListItem(group.Name, group.Id.ToString());
                item.Settings["CurrentPortal"] = false; // credential groups are dealt through super-user for simplicity sake
                return item;
            });
        }
    }
}
