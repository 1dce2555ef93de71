/*
 * Exposes the credential and connector store as web methods: listing credential groups, entries
 * and type definitions, adding types, saving and deleting entries and groups, and returning posted
 * content as a downloadable file. Execute builds an ApiContext for each request, loads it for
 * AppInfo.Common, adds an itemDataSourceDefinition property and hands dispatch to it with this
 * instance and the shared logger. The three services and the logger are static, so they are
 * resolved or built once and shared by all requests. Each method's WebMethod attribute sets who
 * may call it: reads and FileResponse follow module view permissions, while every write is
 * AdministratorsOnly.
 */
using SelteRo.Common.CredentialStore;
using SelteRo.Common.CredentialStore.ApiResponses;
using ElveZa.Lib.Helpers.IO;
using ElveZa.Lib.Helpers.Json;
using ElveZa.Lib.Helpers.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Ioc;
using ElveZa.Connectors.Services;
using ElveZa.Connectors.Models.Dto;
using ElveZa.Connectors.Models;
using ElveZa.Lib.ConfigFolder.Services;
using ElveZa.Connectors.Specs;
using ElveZa.Lib.ConfigFolder.Models;
using SelteRo.Common.ItemDataSources;
using SelteRo.Common.Logging;
using SelteRo.Common.Services;
using ElveZa.Logging;
using DotNetNuke.Common;
using ElveZa.Lib.Helpers.Json.Extensions;

namespace SelteRo.Common.Api
{
    public class CommonApi: WebServiceBase
    {
        /// <summary>
        /// Connector type definitions keyed by name; GetCredentialTypeDef looks types up here.
        /// </summary>
        static readonly ISpecsService<ConnectorTypeDefinition, CommonConfigLocator> connectorTypeDefs =
            RootContainer.ServiceResolver.Invoke().Resolve<ISpecsService<ConnectorTypeDefinition, CommonConfigLocator>>(false);

        /// <summary>
        /// Item data source definitions, handed to clients only through the
        /// itemDataSourceDefinition property added in Execute.
        /// </summary>
        static readonly ISpecsService<ItemDataSourceDefinition, CommonConfigLocator> itemDataSourceDefs =
            RootContainer.ServiceResolver.Invoke().Resolve<ISpecsService<ItemDataSourceDefinition, CommonConfigLocator>>(false);


        /// <summary>
        /// Store behind every type, group and entry read or write in this class.
        /// </summary>
        static readonly IConnectorStoreService
            connectorStore = RootContainer.ServiceResolver.Invoke().Resolve<IConnectorStoreService>(false);

        /// <summary>
        /// Shared by all requests; FnLevel returns Warn whatever it is given, and each message goes
        /// both to the DNN log and to a file under Portals\_default\Logs\Common. The file path and
        /// the line prefix read DateTime.Now whenever they are evaluated, so the date in the name
        /// and the time on each line follow the clock.
        /// </summary>
        static readonly Logger logger = new Logger
            {
                FnLevel = (unused, level) => eLogLevel.Warn,
                Targets = {
                    new Logging.Target.DnnTarget<Unused>(),
                    new Logging.Target.SimpleFileTarget<Unused>(
                        unused => Globals.ApplicationMapPath + @"\Portals\_default\Logs\Common\log."+$"{DateTime.Now:yyyy - MM - dd}.txt.resources"
                        ,
                        (logLevel, unused, message) => $"{DateTime.Now:HH:mm:ss.fff} | {logLevel} | {message}"
                        )
                }
            };

        protected override void Execute(HttpContext httpContext)
        {
            // A fresh context for each request; Load runs before the property is added and before
            // Execute dispatches.
            var apiContext = new ApiContext();
            apiContext.Load(AppInfo.Common, httpContext);

            // Passed as a lambda, so GetDefinitions is not called here but whenever the context
            // evaluates the property.
            apiContext.AddProperty("itemDataSourceDefinition", () => itemDataSourceDefs.GetDefinitions());

            // The log callback passes null as the logger's second argument, errors go straight to
            // logger.Error, and results are serialized in the Api context.
            apiContext.Execute(this, httpContext, (level, message) => logger.Log(level, null, message), logger.Error, eSerializationContext.Api);
        }

        [WebMethod(DefaultResponseType = eResponseType.Json, AccessLevel = eAccessLevel.BasedOnModuleViewPermissions)]
        public IApiResponse GetCredentialGroups(string typeName)
        {
            try
            {
                // The first three GetData arguments are null; the TypeName setting is what selects
                // the groups.
                var src = new CredentialStore.ItemDataSources.CredentialGroups();
                var parameters = new SettingsDictionary
                {
                    {"TypeName", typeName}
                };

                var data = src.GetData(null, null, null, parameters);

                return new GetCredentialGroupsResponse(data);
            }
            catch (Exception e)
            {
                // On failure the error response gets the extra true argument only when typeName
                // names a known connector type, found through the same lookup GetCredentialTypeDef
                // serves to clients.
                if (GetCredentialTypeDef(typeName) != null)
                    return new ApiInteractiveErrorResponse(e, true);

                return new ApiInteractiveErrorResponse(e);
            }

        }

        [WebMethod(DefaultResponseType = eResponseType.Json, AccessLevel = eAccessLevel.BasedOnModuleViewPermissions)]
        public IEnumerable<ElveZa.Lists.Models.ListItem> GetCredentialEntries(string groupId)
        {
            // Unlike GetCredentialGroups there is no catch here, so a data source failure leaves
            // this method as an exception.
            var src = new CredentialStore.ItemDataSources.CredentialEntries();
            var parameters = new SettingsDictionary
            {
                {"GroupId", groupId}
            };

            return src.GetData(null, null, null, parameters);
        }

        [WebMethod(DefaultResponseType = eResponseType.Json, AccessLevel = eAccessLevel.BasedOnModuleViewPermissions)]
        public ConnectorTypeDefinition GetCredentialTypeDef(string TypeName)
        {
            var defs = connectorTypeDefs.GetDefinitions();
            // TryGetValue leaves typeDef null for an unknown name, so callers receive null rather
            // than an error.
            defs.TryGetValue(TypeName, out var typeDef);

            return typeDef;
        }

        [WebMethod(DefaultResponseType = eResponseType.Json, AccessLevel = eAccessLevel.AdministratorsOnly)]
        public string AddCredentialType(string TypeName)
        {
            // Returns the strings "true" or "false", not a bool: "true" only when the type did not
            // exist and has just been added; an existing type yields "false" and nothing changes.
            if (connectorStore.TryGetConnectorType(TypeName, out var _) == false)
            {
                connectorStore.AddType(TypeName);

                return "true";
            }

            return "false";

        }

        [WebMethod(DefaultResponseType = eResponseType.Json, AccessLevel = eAccessLevel.BasedOnModuleViewPermissions)]
        public Dictionary<string, object> GetEntryData(string entryId)
        {
            // entryId is converted to a Guid with Guid.Empty given as the fallback, then the data
            // is flattened with custom items grouped under CustomData.
            var data = connectorStore.GetConnectorData(entryId.Cast<Guid>(Guid.Empty), false);

            return data.WithGroupedCustomData();
        }

        [WebMethod(DefaultResponseType = eResponseType.Json, AccessLevel = eAccessLevel.AdministratorsOnly)]
        public ConnectorSaveResult SaveEntry(string groupId, string entryId, string entryName)
        {
            // The entry's fields come from the raw JSON request body, not from the query
            // arguments, deserialized into a SettingsDictionary with the two options set below.
            var requestData = new StreamReader(HttpContext.Current.Request.InputStream)
                .ReadToEnd().DeserializeObject<SettingsDictionary>(new DeserializationOptions
                {
                    ObjectToSettingsDictionary = true,
                    ObjectToArray = true
                });

            // groupId is read as an integer with -1 given as the fallback.
            connectorStore.TryGetGroup(groupId.Cast(-1), out var group);

            var connectorInfo = connectorStore.SaveEntry(new ConnectorInfo
            {
                Id = entryId.Cast<Guid>(Guid.Empty),
                Group = group,
                Title = entryName,
            }, requestData);


            // The model is built with WithShowSecureData(false) applied before grouping, then
            // grouped the same way as GetEntryData, alongside the saved id and title.
            return new ConnectorSaveResult
            {
                entryId = connectorInfo.Id,
                entryName = connectorInfo.Title,
                model = connectorInfo.Data.WithShowSecureData(false).WithGroupedCustomData()
            };
        }

        [WebMethod(DefaultResponseType = eResponseType.Json, AccessLevel = eAccessLevel.AdministratorsOnly)]
        public GroupSaveResult SaveGroup(string typeName, string groupId, string groupName)
        {
            // An unknown type name throws before any group is created or changed.
            if (connectorStore.TryGetConnectorType(typeName, out var connectorType) == false)
                throw new Exception($"ConnectorType with name '{typeName}' not found.");

            ElveZa.Connectors.Models.ConnectorGroup group;
            // A blank or whitespace groupId means a new group under this type; any other value
            // renames the existing group.
            if (string.IsNullOrWhiteSpace(groupId))
            {
                group = connectorStore.AddGroup(connectorType.Id, groupName);
            }
            else
            {
                connectorStore.TryGetGroup(groupId.Cast(-1), out group);

                group.Name = groupName;
                connectorStore.UpdateGroup(group);

                // Re-read after UpdateGroup so the result carries the stored state rather than the
                // local object that was edited.
                connectorStore.TryGetGroup(group.Id, out group);
            }
            return new GroupSaveResult(group);
        }

        [WebMethod(DefaultResponseType = eResponseType.Json, AccessLevel = eAccessLevel.AdministratorsOnly)]
        public bool DeleteEntry(string entryId)
        {
            // Returns the store's own result; Guid.Empty is the fallback if entryId does not
            // convert.
            return connectorStore.DeleteConnector(entryId.Cast<Guid>(Guid.Empty));
        }

        [WebMethod(DefaultResponseType = eResponseType.Json, AccessLevel = eAccessLevel.AdministratorsOnly)]
        public bool DeleteGroup(string groupId)
        {
            return connectorStore.DeleteGroup(groupId.Cast(-1));
        }

        [WebMethod(DefaultResponseType = eResponseType.Text, AccessLevel = eAccessLevel.BasedOnModuleViewPermissions)]
        public string FileResponse(HttpContext httpContext)
        {
            // All inputs come from the posted form; content is written back unchanged as the text
            // body.
            string content = httpContext.Request.Form["content"];
            string contentType = httpContext.Request.Form["contentType"];
            string fileName = httpContext.Request.Form["fileName"];
            string fileCheck = httpContext.Request.Form["fileCheck"];
            var pairs = JsonUtil.Deserialize<Dictionary<string, string>>(httpContext.Request.Form["stringHeaders"]);

            // Only the exact string "True" makes the file an attachment: fileCheck "True" with
            // fileName "a.csv" yields attachment;filename="a.csv", while "true" or a missing field
            // yields just filename="a.csv".
            fileCheck = fileCheck == "True" ? "attachment;" : "";

            // Clear drops anything already buffered, so only the headers and content set here are
            // sent.
            HttpContext.Current.Response.Clear();
            // The posted content is the sender's own: the browser neither guesses its type nor
            // runs it as the site, and the posted headers set no cookie of the site.
            HttpContext.Current.Response.AddHeader("X-Content-Type-Options", "nosniff");
            HttpContext.Current.Response.AddHeader("Content-Security-Policy", "sandbox");
            HttpContext.Current.Response.AddHeader("Content-Disposition", $"{fileCheck}filename=\"{fileName}\"");
            // Every other posted header is added as given; the Set-Cookie match ignores case.
            foreach (var pair in pairs.Where(p => !p.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)))
            {
                HttpContext.Current.Response.AddHeader(pair.Key, pair.Value);
            }
            // contentType is mapped through MimeUtils.GetMimeType rather than used directly as the
            // header value.
            HttpContext.Current.Response.ContentType = MimeUtils.GetMimeType(contentType);

            return content;
        }
    }
}
