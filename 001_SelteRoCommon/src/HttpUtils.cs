/*
 * Wraps ASP.NET response handling: permanent and temporary redirects, 410 and 404 endings, and a
 * check for sent headers that tolerates runtimes lacking the property. It also maps a virtual URL
 * to a physical path, with or without a current request. The status helpers clear buffered output,
 * set the code and end the response, which stops further processing of the request.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web;

namespace SelteRo.Common
{
    public static class HttpUtils
    {
        public static void Redirect(HttpContext context, string url, bool permanent)
        {
            try
            {
                if (permanent)
                {
                    context.Response.Clear();
                    context.Response.Status = "301 Moved Permanently";
                    context.Response.StatusCode = 301;
                    context.Response.AddHeader("Location", url);
                    // End aborts the request thread with ThreadAbortException, and the catch
                    // filter below lets it through unwrapped.
                    context.Response.End();
                }
                else
                {
                    // Passing true ends the response the same way after issuing a 302 redirect.
                    context.Response.Redirect(url, true);
                }
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                /* Rethrow the exception after adding some useful information */
                throw new Exception("Could not redirect to url " + url, ex);
            }
        }

        public static void Gone(HttpContext context)
        {
            context.Response.Clear();
            context.Response.Status = "410 Gone";
            context.Response.StatusCode = 410;
            context.Response.End();
        }

        public static void NotFound(HttpContext context)
        {
            context.Response.Clear();
            context.Response.Status = "404 Not Found";
            context.Response.StatusCode = 404;
            context.Response.End();
        }

        /// <summary>
        /// Whether the response has sent its headers. Runtimes without
        /// HttpResponse.HeadersWritten (Mono) report false.
        /// </summary>
        public static bool HeadersWritten(HttpResponse response)
        {
            try
            {
                // The property access sits in a separate non-inlined method, so a missing member
                // fails when that method is compiled, inside this try, rather than when this
                // method itself is compiled.
                return ReadHeadersWritten(response);
            }
            catch (MissingMemberException)
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadHeadersWritten(HttpResponse response) => response.HeadersWritten;

        public static string MapPah(string url)
        {
            // The query string is removed first because both MapPath and the path combination
            // below expect a plain path.
            url = UriUtil.DropQueryString(url);
            if (HttpContext.Current != null)
            {
                return HttpContext.Current.Server.MapPath(url);
            }

            if (HttpRuntime.AppDomainAppVirtualPath == null)
            {
                return url;
            }

            var appPath = HttpRuntime.AppDomainAppPath;
            // Example: with virtual path "/site", the URL "/site/img/a.png?x=1" becomes
            // "site/img/a.png", loses the "site" prefix, and is combined as "img/a.png" under the
            // application path.
            var vPath = HttpRuntime.AppDomainAppVirtualPath.TrimStart('/');
            url = url.TrimStart('/', '\\');
            // An empty virtual path, meaning the application is at the site root, skips the prefix
            // strip.
            if (vPath != "" && url.StartsWith(vPath, StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring(vPath.Length);
            }

            return Path.Combine(appPath, url.TrimStart('/', '\\'));
        }
    }
}
