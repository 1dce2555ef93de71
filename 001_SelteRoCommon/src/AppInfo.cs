/*
 * Holds one module's identity (name, code, version, build), its paths and URLs, and the flags the
 * module sets about itself, all in settable properties. Shared locations under DesktopModules, the
 * host GUID and the machine name are read from DNN, the web runtime or the environment each time
 * they are asked for. BuyUrl, DocUrl and UpgradeUrl each fill one URL template with a command,
 * Code and Version. MasterCacheKey must be set before it is read; reading it also makes sure a
 * master entry exists in the cache service. The static Common instance is the library's own
 * AppInfo, built once when the class is first used.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;
using DotNetNuke.Application;
using DotNetNuke.Entities.Host;
using DotNetNuke.Entities.Portals;
using SelteRo.Common.Extensions;

namespace SelteRo.Common {
    public class AppInfo : IAppInfo {
        public Func<bool> IsLicensed;

        /// <summary>
        /// URL template with three placeholders: {0} is the command, {1} the product code and {2}
        /// the version.
        /// </summary>
        const string v2LicensingUrl = "http://www.seltero.com/DesktopModules/RegCore/Api.aspx?cmd={0}&product={1}&version={2}";

        public string Name { get; set; }
        public string Code { get; set; }
        public string Key { get; set; }
        public string Version { get; set; }
        public string ApiVersion { get; set; }

        public string Build { get; set; }
        public DateTime? BuildDate { get; set; }

        public string BasePath { get; set; }
        public string BaseUrl { get; set; }
        public string CommonPath {
            get {
                // The trailing slash makes GetDirectoryName return the Common folder itself,
                // without a trailing separator, rather than its parent.
                return Path.GetDirectoryName(Path.Combine(DotNetNuke.Common.Globals.ApplicationMapPath, "DesktopModules/SelteRo/Common/"));
            }
        }
        /// <summary>
        /// Path.Combine may join with a backslash, so separators are turned into slashes and the
        /// leading ones trimmed before one slash is added back; with virtual path "/site" the
        /// result is "/site/DesktopModules/…/Common", and with "/" it is
        /// "/DesktopModules/…/Common".
        /// </summary>
        public string CommonUrl => "/" + Path.Combine(HttpRuntime.AppDomainAppVirtualPath, "DesktopModules/SelteRo/Common").Replace("\\", "/").TrimStart('/');

        public string CommonVersion {
            get {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            }
        }

        public string ProductUrl { get; set; }

        public string BuyUrl {
            get {
                // Code and Version are inserted as they are, without URL encoding.
                return string.Format(v2LicensingUrl, "buy", Code, Version);
            }
        }

        public string DocUrl {
            get {
                // Same template as BuyUrl with the "doc" command.
                return string.Format(v2LicensingUrl, "doc", Code, Version);
            }
        }

        public string UpgradeUrl {
            get {
                return string.Format(v2LicensingUrl, "buy", Code, Version);
            }
        }

        public string HostGuid {
            get {
                return Host.GUID;
            }
        }

        public string MachineName {
            get {
                return Environment.MachineName;
            }
        }
        public bool IsDebug { get; set; }
        public bool IsDevelop { get; set; }
        public bool IsActivated { get; set; }
        public bool SupportsWebAPI { get; set; }

        /// <summary>
        /// Requires a current HTTP request, since every step reads HttpContext.Current.
        /// </summary>
        public string GetActivationUrl(PortalSettings portal) {
            string returnTo = HttpContext.Current.Request.RawUrl;
            // The return target is chosen in this order: an explicit non-empty returnurl query
            // value, else the page for a _tabid that parses as an integer, else the raw URL of the
            // current request.
            if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["returnurl"])) {
                returnTo = HttpContext.Current.Request.QueryString["returnurl"];
            } else {
                int tabId;
                if (int.TryParse(HttpContext.Current.Request.QueryString["_tabid"], out tabId)) {
                    returnTo = DotNetNuke.Common.Globals.NavigateURL(tabId);
                }
            }

            // The result is BaseUrl followed by the activation page, the portal alias id of the
            // given portal and the URL-encoded return target.
            string retVal = this.BaseUrl + string.Format("/RegCore/Activate.aspx?_aliasid={0}", portal.GetPortalAlias().PortalAliasId)
              + "&returnurl=" + HttpUtility.UrlEncode(returnTo);
            // comm-prefix is forwarded whenever the parameter is present in the query, even with
            // an empty value.
            if (HttpContext.Current.Request.QueryString["comm-prefix"] != null) {
                retVal += "&comm-prefix=" + HttpUtility.UrlEncode(HttpContext.Current.Request.QueryString["comm-prefix"]);
            }
            return retVal;
        }

        /// <summary>
        /// Every read calls GetOrCreate on the cache service, so a master entry that was cleared is
        /// created again on the next read. Code that holds the key therefore always finds an entry
        /// to depend on.
        /// </summary>
        public virtual string MasterCacheKey {
            get {
                // Reading the key before any assignment throws, so each app has to set it first,
                // as CreateCommon does.
                if (_masterCacheKey == null) {
                    throw new Exception("The master cache key was not set in module '" + Name + "'.");
                }
                // make sure the master cache entry exists and depends on the root cache key
                ElveZa.Ioc.RootContainer.ServiceResolver().Resolve<ElveZa.Lib.Helpers.Caching.Services.ICacheService>()
                    .GetOrCreate<object>(_masterCacheKey, () => new ElveZa.Lib.Helpers.Caching.Services.CacheItem<object> {
                        Item = new object(),
                        Deps = new ElveZa.Lib.Helpers.Caching.Services.CacheDependency(new string[0], new string[] {
                            ElveZa.Ioc.RootContainer.ServiceResolver().Resolve<ElveZa.Lib.Helpers.Caching.Services.ICacheService>().RootCacheKey
                        })
                    });
                return _masterCacheKey;
            }
            set {
                // reset caches when changing the master cache key.
                if (!string.IsNullOrWhiteSpace(_masterCacheKey)) { // when changing the master cache key in the middle of the app.
                    ElveZa.Ioc.RootContainer.ServiceResolver().Resolve<ElveZa.Lib.Helpers.Caching.Services.ICacheService>()
                        .ClearItem(_masterCacheKey);
                }
                // The first assignment clears nothing because the previous key is still null.
                _masterCacheKey = value;
            }
        }
        string _masterCacheKey;

        /// <summary>
        /// The library's own app: the common web service and what the modules share, such as
        /// the credential store.
        /// </summary>
        public static AppInfo Common { get; } = CreateCommon();

        /// <summary>
        /// The MasterCacheKey initializer runs the setter, not the field, and BasePath is taken
        /// from CommonPath, which reads DNN's ApplicationMapPath during the static initialization
        /// of Common.
        /// </summary>
        private static AppInfo CreateCommon()
        {
            var common = new AppInfo { Name = "SelteRo.Common", Code = "Common", MasterCacheKey = "SelteRo.Common.MasterCacheKey" };
            common.BasePath = common.CommonPath;
            return common;
        }

        /// <summary>
        /// Goes through the Common getter, so each read also makes sure the master cache entry
        /// exists.
        /// </summary>
        public static string DnnMasterCacheKey => Common.MasterCacheKey;
    }
}
