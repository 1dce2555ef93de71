/*
 * Error payload for API responses. It holds a message and a stack trace under an error property.
 * Both are empty strings by default, or both are filled from an exception.
 */
using ElveZa.Lib.Helpers.Types.Extensions;
using System;

namespace SelteRo.Common.CredentialStore.ApiResponses
{
    internal class ApiErrorResponse : IApiResponse
    {
        public ErrorInfo error { get; set; }

        public ApiErrorResponse()
        {
            this.error = new ErrorInfo();
        }

        public ApiErrorResponse(Exception ex)
        {
            this.error = new ErrorInfo(ex);
        }

        public class ErrorInfo
        {
            public string message { get; set; }
            public string stackTrace { get; set; }

            public ErrorInfo()
            {
                message = "";
                stackTrace = "";
            }

            public ErrorInfo(Exception ex)
            {
                // The exception is first replaced by whatever RelevantException returns, so
                // message and stackTrace both come from that same exception.
                ex = ex.RelevantException();
                message = ex.Message;
                stackTrace = ex.FullStackTrace();
            }
        }
    }
}
