/*
 * An action implementation that also exposes settable action credentials.
 */
using SelteRo.Common.Actions;
using ElveZa.Lib.Helpers.Types;

namespace SelteRo.Common.CredentialStore.Actions
{
    public interface ITestActionImpl : IActionImpl
    {
        ActionCredentials Credentials { get; set; }
    }
}
