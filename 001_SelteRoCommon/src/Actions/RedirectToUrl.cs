/*
 * Execute tokenizes the URL, defaulting an empty one to "/", and redirects. ToJson emits Options,
 * Url and PushState for client-side navigation. GetResultObject produces a cacheable copy with the
 * URL already tokenized, which Write then redirects to directly.
 */
using SelteRo.Common.Actions.Result;
using SelteRo.Common.Actions.Result.Cache;
using SelteRo.Common.TypeEx;
using DotNetNuke.Entities.Modules;
using ElveZa.Lib.Helpers.Json;
using ElveZa.Lib.Helpers.Types;
using System.Text;
using System.Web;

namespace SelteRo.Common.Actions
{
    public class RedirectToUrl : IActionResult, IStopRender, ICacheableActionResult
    {
        public string Url { get; set; }
        public bool PushState { get; set; }
        public SerializableDictionary<string, object> Options { get; set; }

        public RedirectToUrl()
        {
            Options = new SerializableDictionary<string, object>();
        }

        public void Execute(HttpContext context, ActionContext data)
        {
            if (string.IsNullOrEmpty(Url))
                Url = "/";

            context.Response.Redirect(data.ApplyAllTokens(Url));
        }

        public string ToJson(ActionContext context)
        {
            // The JSON is built by hand so that Options entries appear as top-level keys beside
            // Url and PushState, e.g. { "a": 1,"Url": "/x","PushState": false }.
            var sb = new StringBuilder();
            sb.Append("{");

            if (Options != null)
            {
                foreach (var key in Options.Keys)
                    sb.AppendFormat(" {0}: {1},", JsonUtil.SerializeObject(key), JsonUtil.SerializeObject(Options[key]));
            }

            sb.AppendFormat("\"Url\": {0},", JsonUtil.SerializeObject(Url));
            // Lowercasing turns the .NET Boolean text True/False into JSON true/false.
            sb.AppendFormat("\"PushState\": {0} }}", PushState.ToString().ToLower());

            return sb.ToString();
        }

        public ICacheableActionResult GetResultObject(ActionContext context)
        {
            var ret = new RedirectToUrl
            {
                PushState = this.PushState,
                Url = this.Url
            };

            foreach (var key in Options)
                ret.Options.Add(key.Key, key.Value);

            if (string.IsNullOrEmpty(ret.Url))
                ret.Url = "/";

            // Tokens are applied once here, so Write needs no context.
            ret.Url = context.ApplyAllTokens(ret.Url);

            return ret;
        }

        public void Write(HttpContext httpContext)
        {
            httpContext.Response.Redirect(Url);
        }

        public CacheDependencies GetCacheDependencies()
        {
            return CacheDependencies.Empty;
        }
    }
}
