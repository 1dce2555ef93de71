/*
 * Records the exception on the context, then lets the onError event supply a replacement result.
 * Without one, it rethrows with the original stack trace, unless continueOnError is set, in which
 * case it returns null.
 */
using SelteRo.Common.Actions;
using DotNetNuke.Entities.Modules;
using ElveZa.Lib.Helpers.Types;
using System;
using System.Runtime.ExceptionServices;

namespace SelteRo.Common.Actions
{
    public static class IActionImplExtensions
    {
        public static IActionResult HandleException(this IActionImpl action, Exception ex, ActionContext context, ActionEvent onError, bool continueOnError)
        {
            context.CurrentException = ex;

            var errorResult = onError?.Execute(context);
            if (errorResult != null)
                return errorResult;

            if (!continueOnError)
            {
                ExceptionDispatchInfo.Capture(ex).Throw();
            }

            return null;
        }
    }
}
