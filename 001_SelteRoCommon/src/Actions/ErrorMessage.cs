/*
 * Executing an error result sets status 400 with the error text as the status description. ToJson
 * serializes the object and, if serialization fails, logs a fatal entry before rethrowing.
 * ActionExceptionMessage adds properties for the failing action and the thrown exception.
 */
using SelteRo.Common.Actions.Result;
using ElveZa.Lib.Helpers.Json;
using ElveZa.Logging;
using System;
using System.Web;

namespace SelteRo.Common.Actions
{
    public class ErrorMessage : IActionResult, IStopRender
    {
        public bool ReturnCurrentError { get; set; }
        public string Error { get; set; }

        public ErrorMessage()
        {
            this.ReturnCurrentError = false;
        }

        public void Execute(HttpContext context, ActionContext data)
        {
            context.Response.StatusCode = 400;
            context.Response.StatusDescription = Error;
        }

        public string ToJson(ActionContext context)
        {
            try
            {
                return JsonUtil.SerializeObject(this);
            }
            catch
            {
                context.Log(eLogLevel.FATAL, "Failed to serialize ErrorMessage response. Original error message: {0}", Error);
                // Rethrows the original serialization exception unchanged after logging it.
                throw;
            }
        }
    }

    public class ActionExceptionMessage : ErrorMessage
    {
        public ICommonActionInfoBase Action { get; set; }
        public Exception ExceptionThrown { get; set; }
    }
}
