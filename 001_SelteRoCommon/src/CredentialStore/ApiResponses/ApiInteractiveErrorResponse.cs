/*
 * Error response with an extra canInteract flag. It is built either with empty error text and an
 * explicit flag, or from an exception with the flag defaulting to false.
 */
using System;

namespace SelteRo.Common.CredentialStore.ApiResponses
{
    internal class ApiInteractiveErrorResponse : ApiErrorResponse
    {
        public bool canInteract { get; private set; }

        public ApiInteractiveErrorResponse(bool canInteract)
        {
            this.canInteract = canInteract;
        }

        public ApiInteractiveErrorResponse(Exception ex, bool canInteract = false) : base(ex)
        {
            this.canInteract = canInteract;
        }
    }
}
