namespace SelteRo.Common.CredentialStore.ApiResponses
{
    /// <summary>
    /// A response of the credential store's web methods.
    /// </summary>
    public interface IApiResponse
    {
    }
}
