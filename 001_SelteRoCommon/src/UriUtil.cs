using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace SelteRo.Common
{
    public static class UriUtil
    {
        /// <summary>
        /// The URL up to its query string or fragment.
        /// </summary>
        public static string DropQueryString(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            var end = url.IndexOfAny(new[] { '?', '#' });
            return end < 0 ? url : url.Substring(0, end);
        }

        /// <summary>
        /// Whether the URL names its scheme and host, as "https://host/x" or "//host/x" do.
        /// </summary>
        public static bool IsAbsoluteUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;
            return url.StartsWith("//") || (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));
        }

        /// <summary>
        /// Whether the URL is relative to the folder it is used in: not absolute, nor rooted at
        /// the site ("/x") or the application ("~/x").
        /// </summary>
        public static bool IsRelativeToCurrentFolder(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;
            return !IsAbsoluteUrl(url) && !url.StartsWith("/") && !url.StartsWith("~") && !Uri.TryCreate(url, UriKind.Absolute, out _);
        }

        /// <summary>
        /// "name=value" pairs joined with '&amp;', names and values URL-encoded; a name with
        /// several values gives one pair each.
        /// </summary>
        public static string BuildQueryString(NameValueCollection values)
        {
            if (values == null)
                return "";
            return string.Join("&", values.AllKeys.SelectMany(key => (values.GetValues(key) ?? new string[0])
                .Select(value => (key == null ? "" : HttpUtility.UrlEncode(key) + "=") + HttpUtility.UrlEncode(value))));
        }
    }
}
