/*
 * Holds a connector test outcome for callers that read its properties. Execute writes nothing,
 * ToJson always returns an empty object, and JsonIgnore keeps Exception out of Newtonsoft
 * serialization.
 */
using ElveZa.Lib.Helpers.Json;
using System;
using Newtonsoft.Json;

namespace SelteRo.Common.Actions.Result
{
    public class TestConnectorResult : IActionResult
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }

        [JsonIgnore]
        public Exception Exception { get; set; }

        public void Execute(System.Web.HttpContext httpContext, ActionContext context)
        {
        }

        public string ToJson(ActionContext context)
        {
            return "{}";
        }
    }
}
