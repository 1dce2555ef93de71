/*
 * Builds an absolute URI for a page from its FullUrl and the current portal alias.
 */
using SelteRo.Common.Extensions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using System;
using System.Text.RegularExpressions;

namespace SelteRo.Common.Dnn
{
    public static class TabInfoEx
    {
        public static Uri GetAbsoluteFullUri(this TabInfo tabInfo, PortalSettings portalSettings)
        {
            var fullUrl = tabInfo.FullUrl;
            if (UriUtil.IsAbsoluteUrl(fullUrl))
                return new Uri(fullUrl);

            var language = portalSettings.GetPortalAlias()?.CultureCode;
            if (ConvertUtils.IsNullOrWhitespace(language))
                language = portalSettings.CultureCode ?? "";

            var httpAlias = portalSettings.GetPortalAlias()?.HttpAlias ?? "";
            if (language.Length > 0)
                httpAlias = Regex.Replace(httpAlias, Regex.Escape("/" + language), "", RegexOptions.IgnoreCase);

            fullUrl = "http" + (tabInfo.IsSecure ? "s" : "") + "://" + httpAlias.TrimEnd('/') + "/" + fullUrl.TrimStart('/');
            return new Uri(fullUrl);
        }
    }
}
