/*
 * A result that is produced per action context, written to the HTTP response and tied to cache
 * dependencies.
 */
using ElveZa.Lib.Helpers.Types;
using System.Web;

namespace SelteRo.Common.Actions.Result.Cache
{
    public interface ICacheableActionResult
    {
        ICacheableActionResult GetResultObject(ActionContext context);

        void Write(HttpContext httpContext);

        CacheDependencies GetCacheDependencies();
    }
}
