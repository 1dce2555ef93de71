/*
 * Derives a culture code such as "en-US" from a URL path or a portal alias, accepting only codes
 * that match a specific culture known to the runtime, ignoring case.
 */
using SelteRo.Common.Dnn;
using SelteRo.Common.Extensions;
using DotNetNuke.Entities.Portals;
using System;
using System.Globalization;
using System.Linq;

namespace SelteRo.Common
{
    public static class LocaleUtils
    {
        /// <summary>
        /// Neutral cultures like "en" are excluded, so only region-specific codes pass.
        /// </summary>
        private static readonly Lazy<CultureInfo[]> cultures = new Lazy<CultureInfo[]>(() => CultureInfo.GetCultures(CultureTypes.SpecificCultures));

        public static bool IsValidCulture(string cultureCode)
        {
            if (string.IsNullOrEmpty(cultureCode))
            {
                return false;
            }

            return cultures.Value.Any(c => string.Equals(c.Name, cultureCode, StringComparison.OrdinalIgnoreCase));
        }

        public static string ParseCultureCodeFromRelativeUrl(string relativeUrl)
        {
            // Takes the segment after the first slash: "/de-DE/page" and "/de-DE" both give
            // "de-DE", since a missing second slash makes the segment run to the end.
            int idx = relativeUrl.IndexOf('/');
            if (idx == -1)
            {
                return null;
            }
            int endIdx = relativeUrl.IndexOf('/', idx + 1);
            if (endIdx == -1)
            {
                endIdx = relativeUrl.Length;
            }
            string cultureCode = relativeUrl.Substring(idx + 1, endIdx - idx - 1);
            if (IsValidCulture(cultureCode) == false)
            {
                return null;
            }
            return cultureCode;
        }

        public static string ParseCultureCodeFromAlias(PortalSettings portal)
        {
            string ret = PortalControllerEx.GetPortalCultureCode(portal);
            // A non-empty portal culture code is returned without looking at the alias.
            if (ret != "")
            {
                return ret;
            }

            string url = portal.GetPortalAlias().HttpAlias;
            int pos = url.LastIndexOf('/');
            if (pos == -1)
            {
                return null;
            }
            // The last alias segment is used, so "site.com/fr-FR" gives "fr-FR"; an invalid
            // segment falls back to the portal's culture code instead of null.
            ret = url.Substring(pos + 1);
            if (LocaleUtils.IsValidCulture(ret) == false)
            {
                return portal.CultureCode;
            }
            return ret;
        }
    }
}
