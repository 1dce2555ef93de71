/*
 * Turns exception chains into log text and decides how a failed action ends. FlattenException and
 * FullStackTrace walk the InnerException chain into strings. RelevantException picks the exception
 * worth showing by unwrapping reflection wrappers. The public GetResultOrThrowException overloads
 * work out whether details may be shown and delegate to BaseGetResultOrThrowException. That method
 * first tries the error actions and only logs and throws when none of them returns a result.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Text;
using SelteRo.Common.Actions;

namespace SelteRo.Common
{
    public static class ExceptionUtils
    {
        public static string FlattenException(this Exception exception)
        {
            // A null exception gives this marker text instead of an empty string.
            if (exception == null)
                return "NULL???";

            var stringBuilder = new StringBuilder();

            for (var current = exception; current != null; current = current.InnerException)
            {
                // Reflection invocation wrappers add no message line, but the loop header still
                // steps into their InnerException.
                if (current is System.Reflection.TargetInvocationException)
                    continue;

                stringBuilder.AppendLine(current.Message ?? "");

                if (!(current is AggregateException))
                    continue;

                stringBuilder.AppendLine(new string('-', 32));
                stringBuilder.AppendLine("Listing inner exceptions of an AggregateException.");

                ((AggregateException) current).Handle(ex =>
                                                      {
                                                          stringBuilder.AppendLine(ex.Message ?? "");
                                                          return true;
                                                      });

                stringBuilder.AppendLine("End of AggregateException inner exceptions listing.");
                stringBuilder.AppendLine(new string('-', 32));
            }

            // This second pass walks the chain again without skipping wrappers, adding the type
            // and stack trace for each level. It consumes the exception variable, which is why it
            // runs last.
            stringBuilder.AppendLine("Additional information: ");

            while (exception != null)
            {
                stringBuilder.AppendLine(exception.Message ?? "");
                stringBuilder.AppendFormat("(error type {0})\n", exception.GetType().AssemblyQualifiedName);
                stringBuilder.AppendLine(exception.StackTrace ?? "");

                exception = exception.InnerException;
            }

            return stringBuilder.ToString();
        }

        public static string FullStackTrace(this Exception exception)
        {
            var stringBuilder = new StringBuilder();

            // Each level's stack trace is followed by a separator line, and a null exception
            // yields an empty string.
            while (exception != null)
            {
                stringBuilder.AppendLine(exception.StackTrace ?? "");
                stringBuilder.AppendLine(new string('-', 10) + " End of inner stack trace");

                exception = exception.InnerException;
            }

            return stringBuilder.ToString();
        }

        public static Exception RelevantException(this Exception exception)
        {
            if (exception == null)
            {
                return null;
            }

            // Only one level is checked: an InternalException directly inside the given exception
            // is preferred over the outer exception.
            if (exception.InnerException is InternalException)
            {
                exception = exception.InnerException;
            }

            if (exception is InternalException)
            {
                return exception;
            }

            // Example: a TargetInvocationException wrapping another TargetInvocationException
            // wrapping an ArgumentException returns the ArgumentException. A wrapper with no inner
            // exception makes the result null.
            while (exception is System.Reflection.TargetInvocationException)
            {
                exception = exception.InnerException;
            }

            return exception;
        }

        /// <summary>
        /// Return action result or throw exception
        /// If there is no result returned from failed actions, exception will be logged and process is halted
        /// </summary>
        /// <param name="context"></param>
        /// <param name="onError"></param>
        /// <param name="ex"></param>
        /// <returns></returns>
        public static IActionResult GetResultOrThrowException(ActionContext context, System.Collections.Generic.IList<IActionInfoBase> onError, Exception ex)
        {
            // Details are exposed in debug mode or to users in the Administrators role; context
            // must not be null because it is dereferenced here.
            return BaseGetResultOrThrowException(context, onError, ex, context.IsDebug || (context.User?.IsInRole("Administrators") ?? false));
        }

        /// <summary>
        /// Return action result or throw exception
        /// If there is no result returned from failed actions, exception will be logged and process is halted
        /// Param showToUsers controls weather the stack trace should be visible by any user, by default only
        /// Admins are allowed to see it
        /// </summary>
        /// <param name="context"></param>
        /// <param name="onError"></param>
        /// <param name="ex"></param>
        /// <param name="showToUsers"></param>
        /// <returns></returns>
        public static IActionResult GetResultOrThrowException(ActionContext context, System.Collections.Generic.IList<IActionInfoBase> onError, Exception ex, bool showToUsers)
        {
            // Passing showToUsers as true exposes details whatever the user's role.
            return BaseGetResultOrThrowException(context, onError, ex, context.IsDebug || showToUsers || (context.User?.IsInRole("Administrators") ?? false));
        }

        private static IActionResult BaseGetResultOrThrowException(ActionContext context, System.Collections.Generic.IList<IActionInfoBase> onError, Exception ex, bool showToUsers)
        {
            if (onError != null && onError.Count > 0)
            {
                // Handlers run in list order and the first non-null result wins. Later handlers
                // are not executed, and the exception is then neither logged nor thrown.
                foreach (var fail in onError)
                {
                    var result = fail.Execute(context);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            // Logging comes before the throw, so the full flattened text is recorded even when the
            // user sees only the generic message.
            context.Log(ElveZa.Logging.eLogLevel.Error, FlattenException(ex));

            if (showToUsers)
            {
                // Capture followed by Throw rethrows the original exception with its original
                // stack trace intact.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
            else
            {
                // The generic exception carries no inner exception, so callers cannot recover the
                // original from it.
                throw new Exception("There was an error. Please contact the administrator or check logs for more info.");
            }

            return null;
        }
    }
}
