using System;
using System.Web;

namespace SelteRo.Common.Actions
{
    /// <summary>
    /// Used to properly process action result and write it to the current http response
    /// This is to avoid circular dependencies between assemblies, as well as to avoid using DNN code
    /// </summary>
    public class HttpContextHelper
    {
        private static HttpContextHelper _helper;

        public static HttpContextHelper Instance
        {
            get { return _helper ?? (_helper = new HttpContextHelper()); }
        }

        /// <summary>
        /// Flushable results are written at once as one JSON line and flagged in HttpContext.Items
        /// as "ResponseWritten". Returning null then tells the caller there is nothing left to
        /// output. All other results pass through unchanged.
        /// </summary>
        public IActionResult ProcessResult(IActionResult result, ActionContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (result is IFlushableActionResult)
            {
                HttpContext.Current.Response.Output.WriteLine(result.ToJson(context));
                HttpContext.Current.Response.Flush();
                HttpContext.Current.Items["ResponseWritten"] = true;

                return null;
            }

            return result;
        }
    }
}
