/*
 * Lists a default factory for each service interface. DefaultServiceResolver wraps each factory in
 * a Lazy, so it runs at most once, on the first Resolve of that interface. Defaults is an
 * iterator, so the pairs are built only when it is enumerated. A later pair for the same interface
 * would replace an earlier one in the resolver's dictionary.
 */
using System;
using System.Collections.Generic;
using ElveZa.Application.Licensing.Services;
using ElveZa.Connectors.Services;
using ElveZa.Connectors.Specs;
using ElveZa.Lib.ConfigFolder.Models;
using ElveZa.Lib.ConfigFolder.Services;
using ElveZa.Lib.Helpers.Caching.Services;
using ElveZa.Lists.Services;
using ElveZa.Parameters.Tokenizers;
using SelteRo.Common.CredentialStore;
using SelteRo.Common.ItemDataSources;

namespace ElveZa.Ioc
{
    /// <summary>
    /// The services the project resolves, each with the implementation it uses by default.
    /// </summary>
    internal static class ServiceRegistrations
    {
        /// <summary>
        /// The licensing service is the vendor's, installed beside this library.
        /// </summary>
        internal const string LicensingServiceType = "ElveZa.Licensing.LicensingService, ElveZa.Licensing";

        public static IEnumerable<KeyValuePair<Type, Func<object>>> Defaults()
        {
            yield return Register<ICacheService>(() => new SelteRo.Common.Dnn.DnnCacheService());
            // The licensing type is loaded by name at run time. When Type.GetType finds no such
            // type, the factory yields null, so Resolve<ILicensingService>() throws and
            // Resolve<ILicensingService>(false) returns null.
            yield return Register<ILicensingService>(() => Type.GetType(LicensingServiceType) is Type t ? Activator.CreateInstance(t) : null);
            yield return Register<IListService>(() => new ListService());
            yield return Register<IParameterTokenizerFactory>(() => new ParameterTokenizerFactoryService());
            yield return Register<IActionCredentialsFactory>(() => new ActionCredentialsFactory());
            yield return Register<IConnectorStoreService>(() => new CredentialStoreService());
            // Both specs services read the common config folder; the spec type picks the
            // subfolder.
            yield return Register<ISpecsService<ConnectorTypeDefinition, CommonConfigLocator>>(() => new SpecsService<ConnectorTypeDefinition, CommonConfigLocator>());
            yield return Register<ISpecsService<ItemDataSourceDefinition, CommonConfigLocator>>(() => new SpecsService<ItemDataSourceDefinition, CommonConfigLocator>());
        }

        /// <summary>
        /// The key is the service interface T, not the type that create returns.
        /// </summary>
        private static KeyValuePair<Type, Func<object>> Register<T>(Func<object> create) => new KeyValuePair<Type, Func<object>>(typeof(T), create);
    }
}
