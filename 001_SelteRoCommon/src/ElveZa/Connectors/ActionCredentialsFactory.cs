using System.Collections.Generic;
using SelteRo.Common.Actions;
using SelteRo.Common.CredentialStore;

namespace ElveZa.Connectors.Services
{
    public interface IActionCredentialsFactory
    {
        /// <summary>
        /// The credentials a parameter's value ({Type, Group, Entry, ...}) selects.
        /// </summary>
        ActionCredentials LoadFromDictionary(ActionContext context, Dictionary<string, object> values);
    }

    /// <summary>
    /// Credentials of the credential store, in the portal of the context.
    /// </summary>
    public class ActionCredentialsFactory : IActionCredentialsFactory
    {
        public ActionCredentials LoadFromDictionary(ActionContext context, Dictionary<string, object> values)
            => ActionCredentials.LoadFromDictionary(context, context?.PortalSettings?.PortalId, values);
    }
}
