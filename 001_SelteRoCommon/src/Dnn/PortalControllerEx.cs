using ElveZa.Ioc;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework;
using DotNetNuke.UI.Skins;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using ElveZa.Lib.Helpers.Caching.Services;
using ElveZa.Lib.Helpers.Types.Extensions;
using SelteRo.Common.Extensions;

namespace SelteRo.Common.Dnn
{
    /// <summary>
    /// Every member is static and the class has no fields; the only state shared across calls lives
    /// in ICacheService and HttpContext.Items.
    /// </summary>
    [Obsolete("This is here because still being used inside Common. Otherwise use PortalService")]
    internal class PortalControllerEx
    {
        /// <summary>
        /// Negative ids give null; otherwise the portal's alias and home tab go to GetPortal(tabId,
        /// alias). An id with no portal gives a null alias, which that overload rejects with
        /// ArgumentNullException.
        /// </summary>
        internal static PortalSettings GetPortal(int portalId)
        {
            if (portalId < 0)
            {
                return null; 
            }

            var portalAlias = GetPortalAlias(portalId);
            var portal = ServiceLocator<IPortalController, PortalController>.Instance.GetPortal(portalId);
            return GetPortal(portal?.HomeTabId ?? Null.NullInteger, portalAlias);
        }

        /// <summary>
        /// Returns the portal's primary alias, or its first alias when none is primary. Returns
        /// null for negative ids or unknown portals.
        /// </summary>
        private static PortalAliasInfo GetPortalAlias(int portalId)
        {
            if (portalId < 0)
            {
                return null; 
            }

            var portal = ServiceLocator<IPortalController, PortalController>.Instance.GetPortal(portalId);
            if (portal != null)
            {
                // First throws InvalidOperationException when the portal has no aliases, so an
                // existing portal must have at least one.
                var aliases = PortalAliasController.Instance.GetPortalAliasesByPortalId(portalId);

                //If no primary alias take the first one
                return aliases.FirstOrDefault(alias => alias.IsPrimary) ?? aliases.First();
            }

            return null;
        }

        /// <summary>
        /// Builds settings from an alias alone, using the home tab of the alias's portal; both the
        /// alias and its portal are dereferenced, so both must exist.
        /// </summary>
        private static PortalSettings GetPortal(PortalAliasInfo portalAlias)
        {
            var portal = ServiceLocator<IPortalController, PortalController>.Instance.GetPortal(portalAlias.PortalID);
            return GetPortal(portal.HomeTabId, portalAlias);
        }

        /// <summary>
        /// Returns a valid PortalSettings given a TabId and alias
        /// </summary>
        /// <param name="tabId">TabId of the portaltab we are trying to retrive its settings</param>
        /// <param name="portalAlias">alias object from the httpcontext we are going to use to get the portalsettings from</param>
        /// <returns></returns>
        private static PortalSettings GetPortal(int tabId, PortalAliasInfo portalAlias)
        {
            if (portalAlias == null)
            {
                throw new ArgumentNullException("portalAlias");
            }

            if (HttpContext.Current == null)
            {
                return new PortalSettings(tabId, portalAlias);
            }

            // Per-request settings are read under the key from BuildCacheKey. When none is stored,
            // a new PortalSettings is returned without being stored.
            string cacheKey = BuildCacheKey(tabId, portalAlias.PortalID, portalAlias.CultureCode);

            if (!HttpContext.Current.Items.Contains(cacheKey))
            {
                return new PortalSettings(tabId, portalAlias);
            }

            return HttpContext.Current.Items[cacheKey] as PortalSettings;
        }

        /// <summary>
        /// Keyed by portal, culture and tab, e.g. portal 0, culture "en-us", tab 55 gives
        /// "SelteRo_PortalSettings:0:en-us:55".
        /// </summary>
        private static string BuildCacheKey(int tabId, int portalId, string cultureCode)
        {
            return string.Format("SelteRo_PortalSettings:{0}:{1}:{2}", portalId, cultureCode, tabId);
        }


        /// <summary>
        /// Finds the URL the client asked for, checking in order: a query that starts with ?404;,
        /// then the UrlRewrite:OriginalUrl item, then the request URL itself.
        /// </summary>
        private static Uri GetOriginalUrl(HttpContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("Invalid HTTP Context to get original URL from.");
            }
            // assumption: this is a website that does not respond to 404's
            // and instead just 'allows' everything to pass through. Use this to allow people to create 
            // their own content URL's when needed.
            if (context.Request.Url.Query.IndexOf("?404;") == 0)
            {
                // Substring(5) drops the five characters of ?404;, so a query of ?404;/page yields
                // /page. RelativeOrAbsolute accepts both path-only and full URLs.
                return new Uri(context.Request.Url.Query.Substring(5), UriKind.RelativeOrAbsolute);
            }
            // running under universal crawler
            if (context.Items["UrlRewrite:OriginalUrl"] != null)
            {
                return new Uri((string) context.Items["UrlRewrite:OriginalUrl"]);
            }

            // default processing, not running under universal crawler
            return context.Request.Url;
        }

        /// <summary>
        /// Builds a case-insensitive map from alias text, without its trailing slash, to the alias.
        /// The map is stored in ICacheService under a fixed key and rebuilt only when that entry is
        /// missing.
        /// </summary>
        private static Dictionary<string, PortalAliasInfo> GetAliasLookup()
        {
            var cache = RootContainer.ServiceResolver.Invoke().Resolve<ICacheService>(false);
            var cacheKey = "DNN_SelteRo.Common.PortalControllerEx_AliasLookup";
            return cache.GetOrCreate<Dictionary<string, PortalAliasInfo>>(cacheKey, () =>
            {
                var ct = new CacheItem<Dictionary<string, PortalAliasInfo>>();

                var aliasLookup = new Dictionary<string, PortalAliasInfo>(StringComparer.OrdinalIgnoreCase);

                foreach (IPortalAliasInfo alias in PortalAliasController.Instance.GetPortalAliases().Values)
                {
                    var portalAlias = alias as PortalAliasInfo;
                    // Real aliases are written with plain assignment, so they replace any
                    // www-toggled variant that an earlier alias added under the same key.
                    aliasLookup[alias.HttpAlias.TrimEnd('/')] = portalAlias;

                    var wwwAlias = alias.HttpAlias.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ?
                                            alias.HttpAlias.Substring(4).TrimEnd('/') :
                                            "www." + alias.HttpAlias.TrimEnd('/');
                    if (!aliasLookup.ContainsKey(wwwAlias))
                    {
                        aliasLookup[wwwAlias] = portalAlias;
                    }
                }

                ct.Item = aliasLookup;
                return ct;
            });
        }

        /// <summary>
        /// Resolves the request's alias, trying in order: the cached per-request PortalSettings, an
        /// _aliasid or alias query value, a portalid query value, then the request host, port and
        /// path.
        /// </summary>
        private static PortalAliasInfo GetCurrentPortalAlias(HttpContext context)
        {
            if (context == null)
            {
                return null; 
            }

            PortalSettings portalSettings = GetCachedAlias(context);
            if (portalSettings != null)
            {
                //If we found the PortalAlias in the cache Return the HttpAlias
                if (portalSettings.PortalAlias != null)
                {
                    return portalSettings.PortalAlias;
                }
                //If PortalId is not null return the first PortalAlias of that portal
                var aliases = PortalAliasController.Instance.GetPortalAliasesByPortalId(portalSettings.PortalId);
                if (aliases != null)
                {
                    // First throws if the portal has no aliases; a null list falls through to the
                    // query-string checks.
                    return aliases.First();
                }
            }

            // _aliasid wins over alias when both are present. A numeric value is an alias id;
            // anything else is parsed as host text such as example.com:8080/child.
            var portalAliasString = context.Request.QueryString["_aliasid"] ?? context.Request.QueryString["alias"];

            int portalAliasId;
            if (int.TryParse(portalAliasString, out portalAliasId))
            {
                return PortalAliasController.Instance.GetPortalAliasByPortalAliasID(portalAliasId);
            }
            if (!string.IsNullOrEmpty(portalAliasString))
            {
                return GetCurrentPortalAlias(portalAliasString);  
            }
            //Check if we have a QueryString "portalid"
            var portalIdParamName = context.Request.QueryString.AllKeys
                                 .Where(key => !key.IsNullOrWhitespace())
                                 .FirstOrDefault(key => key.Equals("portalid", StringComparison.OrdinalIgnoreCase));

            // The portalid key is matched ignoring case. A value that does not parse becomes
            // Null.NullInteger, which GetPortalAlias turns into null, so resolution moves on to
            // the host.
            if (portalIdParamName != null)
            {
                int portalId;
                if (!int.TryParse(context.Request.QueryString[portalIdParamName], out portalId))
                {
                    portalId = Null.NullInteger;
                }
                var portalAliasInfo = GetPortalAlias(portalId);
                if (portalAliasInfo != null)
                {
                    return portalAliasInfo; 
                }
            }
            string url = context.Request.RawUrl;
            if (url.IndexOf('?') != -1)
            {
                url = url.Substring(0, url.IndexOf('?'));
            }
            return GetCurrentPortalAlias(context.Request.Url.Host, context.Request.Url.Port, url);
        }
        internal static PortalAliasInfo GetCurrentPortalAlias(Uri uri)
        {
            return GetCurrentPortalAlias(uri.Host, uri.Port, uri.AbsolutePath);
        }
        private static PortalAliasInfo GetCurrentPortalAlias(string host)
        {
            return GetCurrentPortalAlias(host, "");
        }

        /// <summary>
        /// Parses host text of the form host[:port[/segment]]: example.com:8080/child gives host
        /// example.com, port 8080 and path /child. With no colon, the port is 80 and the path is /.
        /// </summary>
        private static PortalAliasInfo GetCurrentPortalAlias(string host, string cultureCode)
        {
            var portStr = "80";
            var absolutePath = "/";

            var items = host.Split(':');
            if (items.Length == 2)
            {
                host = items[0];
                portStr = items[1];

                items = portStr.Split('/');
                if (items.Length == 2)
                {
                    portStr = items[0];
                    absolutePath = "/" + items[1];
                }
            }

            // Port text that is not a number falls back to 80. An example is 8080/a/b, whose split
            // gives three parts and so is left unsplit.
            if (!int.TryParse(portStr, out var port))
            {
                port = 80;
            }

            return GetCurrentPortalAlias(host, port, absolutePath, cultureCode);
        }

        private static PortalAliasInfo GetCurrentPortalAlias(string host, int port, string absolutePath)
        {
            return GetCurrentPortalAlias(host, port, absolutePath, "");
        }
        /// <summary>
        /// Resolves by host, port and path. When a culture code is given, it then prefers a
        /// same-portal alias that ends in /culture.
        /// </summary>
        private static PortalAliasInfo GetCurrentPortalAlias(string host, int port, string absolutePath, string cultureCode)
        {
            IPortalAliasInfo portalAliasInfo = GetCurrentPortalAliasInternal(host, port, absolutePath);

            //If we have a valid portalAlias alias, and we have a culturecode, try look for 
            //a portalAlias with <portalAlias alias>/<cultureCode>, if we found it and 
            //it belongs to the same portal as the portal alias then overwrite the portalAlias
            //with the new one as we already have all the information we need there 
            //to render desired culture
            if (!string.IsNullOrWhiteSpace(cultureCode) && portalAliasInfo != null)
            {
                // The host is removed from the front of the alias text, then the lower-cased
                // culture is appended unless already there. For example, alias example.com, host
                // example.com and culture de-DE give /de-de, looked up as example.com/de-de.
                var portalAlias = portalAliasInfo.HttpAlias.TrimEnd('/');
                if (portalAlias.StartsWith(host, StringComparison.OrdinalIgnoreCase))
                {
                    portalAlias = portalAlias.Substring(host.Length);
                }

                if (!portalAlias.EndsWith("/" + cultureCode, StringComparison.OrdinalIgnoreCase))
                {
                    portalAlias = portalAlias + "/" +  cultureCode.ToLower();
                }

                IPortalAliasInfo newPortalAliasInfo = GetCurrentPortalAliasInternal(host, port, portalAlias);
                if (newPortalAliasInfo != null && newPortalAliasInfo.PortalId == portalAliasInfo.PortalId)
                {
                    portalAliasInfo = newPortalAliasInfo;
                }
            }

            return portalAliasInfo as PortalAliasInfo;
        }
        /// <summary>
        /// Builds host[:port]path and shortens it one segment at a time from the right until it is
        /// a key of the alias lookup. Returns null when nothing matches.
        /// </summary>
        private static PortalAliasInfo GetCurrentPortalAliasInternal(string host, int port, string absolutePath)
        {
            string path;
            switch (port)
            {
                // Ports 80 and 443 add nothing to the key, so http and https requests to one host
                // build the same text; other ports appear as :port.
                case 80:
                case 443:
                    path = "";
                    break;
                default:
                    path = ":" + port;
                    break;
            }

            var ret = host + path + absolutePath;

            var aliasLookup = GetAliasLookup();

            //Loop Trough the local Client Dictionary Cache
            while ((!aliasLookup.ContainsKey(ret)))
            {
                //Check if it is the last Index of / in the URL
                var lastIndex = ret.LastIndexOf('/');
                // Example: example.com:8080/shop/items tries example.com:8080/shop, then
                // example.com:8080. With no slash left the loop stops, and the final ContainsKey
                // decides between that alias and null.
                if (lastIndex == -1)
                {
                    //We are at the end of the domain name and haven't found an alias  
                    break;
                }
                //If we didn't find the alias remove everything after the last slash from the end 
                //and look up again for example WWW.YourDomain.COM/PageName, will start checking 
                //for WWW.YourDomain.COM/PageName then if not found will fall back to WWW.YourDomain.COM
                ret = ret.Substring(0, lastIndex);
            }
            return (aliasLookup.ContainsKey(ret)) ? aliasLookup[ret] : null;
        }

        /// <summary>
        /// Picks the given portal's alias that matches the request host, adding :port for
        /// non-default ports. With no request or no match it returns the portal's first alias, or
        /// null when it has none.
        /// </summary>
        internal static PortalAliasInfo GetCurrentPortalAliasInfo(int portalId)
        {
            var aliases = PortalAliasController.Instance.GetPortalAliasesByPortalId(portalId);
            if (HttpContext.Current == null)
            {
                return aliases.FirstOrDefault();
            }
            var request = HttpContext.Current.Request;
            var hostName = request.Url.Host;
            if (!request.Url.IsDefaultPort)
            {
                hostName += ":" + request.Url.Port;
            }

            var thisAlias = GetAliasInfo(hostName, aliases);
            if (thisAlias != null)
            {
                return thisAlias as PortalAliasInfo;
            }

            //try again with www removed
            if (hostName.IndexOf("www") == 0)
            {
                hostName = hostName.Substring("www.".Length);
                thisAlias = GetAliasInfo(hostName, aliases);
                if (thisAlias != null)
                {
                    thisAlias.HttpAlias = "www." + thisAlias.HttpAlias;
                    return thisAlias as PortalAliasInfo;
                }
            }
            return aliases.FirstOrDefault();
        }

        /// <summary>
        /// Returns the current alias as text, checking in order: the _aliasid query value, the
        /// alias query value used verbatim, the alias of the PortalSettings in HttpContext.Items,
        /// then resolution from the request. A null context, request, query or items throws
        /// NullReferenceException.
        /// </summary>
        internal static string GetCurrentPortalAliasStr(HttpContext context)
        {
            if (context == null)
            {
                throw new NullReferenceException("context was null");
            }
            if (context.Request == null)
            {
                throw new NullReferenceException("context.Request was null");
            }
            if (context.Request.QueryString == null)
            {
                throw new NullReferenceException("context.Request.QueryString was null");
            }
            if (context.Request.QueryString["_aliasid"] != null)
            {
                return SanitizePortalAlias(GetOriginalUrl(context), GetCurrentPortalAlias(context)?.HTTPAlias)?.TrimEnd('?');
            }
            if (context.Request.QueryString["alias"] != null)
            {
                return context.Request.QueryString["alias"];
            }

            if (context.Items == null)
            {
                throw new NullReferenceException("context.Items was null");
            }

            if (context.Items.Contains("PortalSettings"))
            {
                if (!(context.Items["PortalSettings"] is PortalSettings))
                {
                    throw new ArgumentException("context.Items[\"PortalSettings\"] was not of type PortalSettings");
                }
                var portalAlias = (context.Items["PortalSettings"] as PortalSettings).GetPortalAlias();
                if (portalAlias != null)
                {
                    return SanitizePortalAlias(portalAlias.HttpAlias);
                }
            }
            var defPortalAlias = GetCurrentPortalAlias(context)?.HTTPAlias;
            return SanitizePortalAlias(GetOriginalUrl(context), defPortalAlias)?.TrimEnd('?');
        }

        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise it sanitizes against the
        /// original URL of HttpContext.Current, which GetOriginalUrl requires to be non-null.
        /// </summary>
        internal static string SanitizePortalAlias(string portalAlias)
        {
            if (string.IsNullOrEmpty(portalAlias))
            {
                return "";
            }
            return SanitizePortalAlias(GetOriginalUrl(HttpContext.Current), portalAlias);
        }
        private static string SanitizePortalAlias(Uri currentUrl, string portalAlias)
        {
            if (string.IsNullOrEmpty(portalAlias))
            {
                return "";
            }
            int portalAliasIndex = currentUrl.ToString().IndexOf(portalAlias, StringComparison.OrdinalIgnoreCase);
            if (portalAliasIndex == -1)
            {
                return portalAlias;
            }

            portalAlias = currentUrl.ToString().Substring(portalAliasIndex, portalAlias.Length);
            // Check that "www." hasn't been added or removed.
            if (currentUrl.Host.IndexOf("www.", StringComparison.OrdinalIgnoreCase) == 0 && portalAlias.IndexOf("www.", StringComparison.OrdinalIgnoreCase) != 0)
            {
                return "www." + portalAlias;
            }
            if (currentUrl.Host.IndexOf("www.", StringComparison.OrdinalIgnoreCase) == -1 && portalAlias.IndexOf("www.", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return portalAlias.Substring("www.".Length);
            }

            return portalAlias;
        }

        /// <summary>
        /// Reuses the PortalSettings in HttpContext.Items only when there is no _aliasid query
        /// value, or when it equals that settings' alias id compared as text ignoring case.
        /// Otherwise returns null.
        /// </summary>
        private static PortalSettings GetCachedAlias(HttpContext context)
        {
            if (context.Items.Contains("PortalSettings"))
            {
                var possibleRet = context.Items["PortalSettings"] as PortalSettings;
                if (context.Request.QueryString["_aliasid"] == null || context.Request.QueryString["_aliasid"].Equals(possibleRet.GetPortalAlias().PortalAliasId.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return possibleRet;
                }
            }
            return null;
        }
        #region From Portal Settings

        /// <summary>
        /// Returns the usable cached settings. Otherwise it resolves the alias and builds settings
        /// for the tabid query value; an unresolvable alias throws with the request URL in the
        /// message.
        /// </summary>
        internal static PortalSettings GetCurrentPortal(HttpContext context)
        {
            if (context == null)
            {
                return null; 
            }
            PortalSettings portalSettings = GetCachedAlias(context);
            if (portalSettings != null)
            {
                return portalSettings;
            }

            PortalAliasInfo portalAlias = GetCurrentPortalAlias(context);
            if (portalAlias == null)
            {
                throw new Exception("Unknown portal alias. Context URL: " + context.Request.Url.ToString());
            }
            // A missing or empty tabid gives -1, while a value that does not parse gives 0,
            // because int.TryParse writes 0 to its out argument on failure.
            int tabId = -1;
            if (!string.IsNullOrEmpty(context.Request.QueryString["tabid"]))
            {
                int.TryParse(context.Request.QueryString["tabid"], out tabId);
            }

            return GetPortal(tabId, portalAlias);
        }
        /// <summary>
        /// Resolves settings from host text such as example.com:8080/child. The text must match
        /// some alias, since GetPortal(alias) dereferences the result.
        /// </summary>
        internal static PortalSettings GetCurrentPortal(string strAlias)
        {
            return GetPortal(GetCurrentPortalAlias(strAlias));
        }
        #endregion

        /// <summary>
        /// Returns the first alias that equals the host. For child portals, it instead returns the
        /// first alias that starts with the host plus the first path segment of the raw URL.
        /// Requires HttpContext.Current.
        /// </summary>
        private static IPortalAliasInfo GetAliasInfo(string host, IEnumerable aliases)
        {
            var request = HttpContext.Current.Request;
            foreach (IPortalAliasInfo portalAlias in aliases)
            {
                if (portalAlias.HttpAlias.IndexOf(host, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }
                if (portalAlias.HttpAlias.Equals(host, StringComparison.OrdinalIgnoreCase))
                {
                    return portalAlias;
                }

                //handle child portals
                if (request.RawUrl.IndexOf('/', 1) <= 0)
                {
                    continue;
                }
                // Example: RawUrl /child/Home gives /child, so alias example.com/child matches
                // host example.com. A RawUrl with no second slash, such as /Home, skips child
                // matching for this alias.
                var serverPath = request.RawUrl.Substring(0, request.RawUrl.IndexOf('/', 1));
                if (serverPath.Equals("/DesktopModules", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                //match to a child
                if (portalAlias.HttpAlias.IndexOf(host + serverPath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return portalAlias;
                }
            }

            //didn't match anything
            return null;
        }

        /// <summary>
        /// Prefers the module's portal, then the current request's portal, and returns
        /// Null.NullInteger when neither is given. The context branch throws when no alias matches
        /// the request.
        /// </summary>
        internal static int GetPortalId(ModuleInfo module, HttpContext context)
        {
            if (module != null)
            {
                return module.PortalID; 
            }

            if (context != null)
            {
                return GetCurrentPortal(context).PortalId; 
            }

            return Null.NullInteger;
        }

        /// <summary>
        /// Returns the alias culture in lower case, else the portal culture in lower case, else an
        /// empty string; alias culture de-DE gives de-de.
        /// </summary>
        internal static string GetPortalCultureCode(PortalSettings portal)
        {
            var ret = "";
            var fallback = portal.PortalAlias?.CultureCode;
            if (!string.IsNullOrEmpty(fallback))
            {
                ret = fallback.ToLower();
            }
            else if (!string.IsNullOrEmpty(portal.CultureCode))
            {
                ret = portal.CultureCode.ToLower();
            }

            return ret;
        }
    }
}
