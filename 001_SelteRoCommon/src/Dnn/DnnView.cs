/*
 * Base class for module views: InitView stores the AppInfo and current portal alias, then
 * publishes a state object into the page head as a global JavaScript variable. GetAppStateJson
 * builds that state from the request, portal settings and locale, and lets the caller extend it.
 * ResolveInclude and ResolveCommonInclude read AppInfo, so they need InitView to have run first.
 */
using System;
using System.Collections;
using SelteRo.Common.Logging;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Web.Client;
using DotNetNuke.Services.Localization;
using SelteRo.Common.Extensions;
using System.Collections.Specialized;
using DotNetNuke.Entities.Portals;

namespace SelteRo.Common.Dnn
{
    public class DnnView : PortalModuleBase
    {
        protected virtual bool IsDebug { get; set; }

        protected string StrAlias { get; set; }

        protected AppInfo AppInfo { get; set; }

        protected string CommonUrl => AppInfo.CommonUrl;

        protected string CommonPath => AppInfo.CommonPath;

        /// <summary>
        /// Without a module configuration, the view is not attached to a module instance, so the
        /// portal comes from the current HTTP context.
        /// </summary>
        protected int PortalId => ModuleConfiguration == null
            ? PortalControllerEx.GetCurrentPortal(HttpContext.Current).PortalId
            : base.PortalId;

        /// <summary>
        /// A base tab id of zero or less falls back to the active tab in the current portal
        /// settings.
        /// </summary>
        protected int TabId => base.TabId <= 0 ? DotNetNuke.Common.Globals.GetPortalSettings().ActiveTab.TabID : base.TabId;

        /// <summary>
        /// If the edit bar's proxy page type cannot be loaded, Type.GetType returns null and this
        /// is false.
        /// </summary>
        protected bool IsAddNewModuleRequest()
        {
            return Page.GetType() == Type.GetType("Dnn.EditBar.UI.Controllers.ContentEditorManager+ProxyPage, Dnn.EditBar.UI");
        }

        [Obsolete("Use overload without <Type controller> parameter. Marked in 1.18. Not in use in 1.21.")]
        protected void InitView(Type controller, AppInfo appInfo, Action<IDictionary<string, object>> fnJsData = null)
        {
            InitView(appInfo, fnJsData);
        }

        protected void InitView(AppInfo appInfo, Action<IDictionary<string, object>> fnJsData = null)
        {
            // Both AppInfo and StrAlias must be set before the state is built, because
            // GetAppStateJson reads them.
            AppInfo = appInfo;
            StrAlias = PortalControllerEx.GetCurrentPortalAliasStr(HttpContext.Current);
            RegisterJson("g_dnnsfState", GetAppStateJson(fnJsData));
        }

        protected void RegisterJson(string varName, object obj)
        {
            var state = JsonUtil.Serialize(obj);
            // Emits a head script of the form var g_dnnsfState = {...}; which client code reads as
            // a global.
            ClientResManager.RegisterHeadJsScript(Page, AppInfo, "var " + varName + " = " + state + ";");
        }

        protected string ManageUrl(string name)
        {
            return ManageUrl(name, null);
        }

        protected string ManageUrl(string name, NameValueCollection queryString)
        {
            // Example: name "Edit.aspx" with alias id 3, module 12, tab 40 and locale en-US gives
            // {TemplateSourceDirectory}/Edit.aspx?_aliasid=3&_mid=12&_tabid=40&language=en-US.
            var url = $"{TemplateSourceDirectory}/{name}" +
                      $"?_aliasid={PortalSettings.GetPortalAlias().PortalAliasId}" +
                      $"&_mid={ModuleId}" +
                      $"&_tabid={TabId}" +
                      $"&language={LocaleController.Instance.GetCurrentLocale(PortalId).Code}";

            // Extra pairs are URL-encoded and appended in collection order. A null collection adds
            // nothing.
            if (queryString != null)
                foreach (string key in queryString.Keys)
                    url += $"&{HttpUtility.UrlEncode(key)}={HttpUtility.UrlEncode(queryString[key])}";

            return url;
        }

        private Dictionary<string, object> GetAppStateJson(Action<IDictionary<string, object>> fnJsData)
        {
            var locale = LocaleController.Instance.GetCurrentLocale(PortalId).Code;
            // rootAlias drops a trailing /{locale} from the alias, compared case-insensitively.
            // Alias "site/en-us" with locale "en-US" loses 6 characters and becomes "site".
            var objAppSettings = new Dictionary<string, object>
            {
                { "commonUrl", AppInfo.CommonUrl },
                { "protocol", HttpContext.Current.Request.Url.Scheme },
                { "locale", locale },
                { "alias", StrAlias },
                { "aliasid", PortalSettings.GetPortalAlias().PortalAliasId },
                { "isEditor", new ModuleControllerEx().CanManage(UserInfo, PortalSettings, ModuleContext.Configuration) },
                { "tabId", TabId },
                { "commonVersion", AppInfo.CommonVersion },
                { "virtualDirectory", HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/') },
                { "rootAlias", StrAlias.EndsWith($"/{locale}", StringComparison.OrdinalIgnoreCase) ? StrAlias.Substring(0, StrAlias.Length - locale.ToString().Length - 1) : StrAlias },
                { "dnnPageQuery", DnnPageQuery() },
            };

            // The callback can add or overwrite entries before the dictionary is serialized.
            fnJsData?.Invoke(objAppSettings);
            return objAppSettings;
        }

        private string DnnPageQuery()
        {
            var ignoreList = new List<string>() { "tabid" };
            var pageQuery = HttpContext.Current.Request.QueryString;

            // A relative RawUrl is given a scheme and host because Uri.Query cannot be read from a
            // relative Uri.
            var url = new Uri(HttpContext.Current.Request.RawUrl, UriKind.RelativeOrAbsolute);
            if (!url.IsAbsoluteUri)
                url = new Uri("http://example.com" + url.OriginalString);
            var rawQS = HttpUtility.ParseQueryString(url.Query);

            // Keeps only keys that are in the request's QueryString but not in the raw URL's own
            // query, excluding tabid. The result starts with "?" even when no keys remain.
            return "?" + string.Join("&", pageQuery.AllKeys
                .Where(key => !rawQS.AllKeys.Contains(key))
                .Where(key => !ignoreList.Contains(key, StringComparer.OrdinalIgnoreCase))
                .Select(key => string.Format("{0}={1}", HttpUtility.UrlEncode(key), HttpUtility.UrlEncode(pageQuery[key]))));
        }

        protected string ResolveInclude(string relativePath)
        {
            // The build number in v makes the URL change with each build.
            return $"{AppInfo.BaseUrl}/static/{relativePath.TrimStart('/')}?v={AppInfo.Build}";
        }

        protected string ResolveCommonInclude(string relativePath)
        {
            return $"{HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/')}/DesktopModules/SelteRo/Common/static/{relativePath.TrimStart('/')}?v={AppInfo.Build}";
        }
    }
}
