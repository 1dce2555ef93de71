/*
 * Wraps another action result, forwarding Execute and ToJson to it; because it is flushable,
 * HttpContextHelper.ProcessResult writes it to the response as JSON at once.
 */
using System.Web;

namespace SelteRo.Common.Actions
{
    public class ActionResultAndContinue : IActionResult, IFlushableActionResult, IUnwrapableActionAdapter
    {
        private IActionResult _result;

        private ActionResultAndContinue()
        {
        }

        public ActionResultAndContinue(IActionResult result)
        {
            _result = result;
        }

        public void Execute(HttpContext httpContext, ActionContext context)
        {
            _result.Execute(httpContext, context);
        }

        public string ToJson(ActionContext context)
        {
            return _result.ToJson(context);
        }

        /// <summary>
        /// Recursive unwrapping descends through nested adapters; the result is null when the
        /// result it reaches is not a T.
        /// </summary>
        public T Unwrap<T>(bool recursive) where T : class
        {
            if (!recursive)
                return _result as T;

            var adapted = _result as IUnwrapableActionAdapter;
            if (adapted == null)
                return _result as T;

            return adapted.Unwrap<T>(recursive);
        }
    }
}
