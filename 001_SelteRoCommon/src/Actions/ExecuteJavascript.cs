/*
 * Writes its JavaScript into the response inside a script element, or serializes itself, including
 * ContinueExecution, to JSON for callers that send results as JSON.
 */
using ElveZa.Lib.Helpers.Json;
using System.Web;

namespace SelteRo.Common.Actions
{
    public class ExecuteJavascript : IActionResult
    {
        public string JsCode { get; set; }
        public bool ContinueExecution { get; set; }

        public void Execute(HttpContext httpContext, ActionContext context)
        {
            httpContext.Response.Write($"<script>{JsCode}</script>");
        }

        public string ToJson(ActionContext context)
        {
            return JsonUtil.SerializeObject(this);
        }
    }
}
