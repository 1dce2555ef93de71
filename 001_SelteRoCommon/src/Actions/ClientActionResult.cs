/*
 * Carries JavaScript for the client to run; it is only ever serialized to JSON, and executing it
 * against the HTTP response throws NotSupportedException.
 */
using ElveZa.Lib.Helpers.Json;
using System;
using System.Web;

namespace SelteRo.Common.Actions
{
    public class ClientActionResult : IClientActionResult
    {
        public string ExecutableCode { get; set; }
        public string ActionType { get; set; }

        public void Execute(HttpContext httpContext, ActionContext context)
        {
            throw new NotSupportedException();
        }

        public string ToJson(ActionContext context)
        {
            return JsonUtil.SerializeObject(this);
        }
    }
}
