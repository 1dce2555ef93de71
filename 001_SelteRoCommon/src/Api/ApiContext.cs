/*
 * Dispatches a legacy HTTP API call to a public method on a handler object, chosen by the "method"
 * request parameter, once that method carries WebMethodAttribute and passes its access check. Load
 * fills a case-insensitive table of named lazy values (tab, module, portal, user, locale, context)
 * from the query string. Execute reads that table through the PortalSettings, TabInfo and
 * ModuleInfo properties and through GetParamValue, so Load should run first. The method's return
 * value is written in the format its attribute names, and any failure becomes a JSON error body, a
 * login redirect or a 500 status.
 */
using SelteRo.Common.Dnn;
using ElveZa.Lib.Helpers.Json;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Common;
using DotNetNuke.Entities.Modules;

namespace SelteRo.Common.Api
{
    [Obsolete("Switch to using WebApi")]
    public class ApiContext
    {
        /// <summary>
        /// Keys ignore case, so "tabId" and "TABID" reach the same entry. Values are factories run
        /// on every read, so lookups such as tabInfo or userInfo are repeated each time they are
        /// asked for.
        /// </summary>
        private Dictionary<string, Func<object>> Parameters { get; set; } = new Dictionary<string, Func<object>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps SQL Server error numbers to text sent to the client; numbers not listed here are
        /// not rewritten.
        /// </summary>
        private static readonly Dictionary<int, string> messages = new Dictionary<int, string>
        {
            { 8152, "Input text exceeds the allowed limit" },
        };

        /// <summary>
        /// Replaces any entry with the same name, including those set by Load. The name also
        /// becomes a method parameter name that GetParamValue binds ahead of request values.
        /// </summary>
        public void AddProperty(string name, Func<object> fn)
        {
            Parameters[name] = fn;
        }

        public PortalSettings PortalSettings
        {
            get
            {
                // A registered but null factory is treated as absent, and "as" yields null if the
                // factory returns some other type.
                if (Parameters.TryGetValue("portalSettings", out var propertyFn) && propertyFn != null)
                {
                    return propertyFn.Invoke() as PortalSettings;
                }

                return null;
            }
        }

        public TabInfo TabInfo
        {
            get
            {
                if (Parameters.TryGetValue("tabInfo", out var propertyFn) && propertyFn != null)
                {
                    return propertyFn.Invoke() as TabInfo;
                }

                return null;
            }
        }

        public ModuleInfo ModuleInfo
        {
            get
            {
                if (Parameters.TryGetValue("moduleInfo", out var propertyFn) && propertyFn != null)
                {
                    return propertyFn.Invoke() as ModuleInfo;
                }

                return null;
            }
        }

        public int ModuleId
        {
            get
            {
                if (Parameters.TryGetValue("moduleId", out var propertyFn) && propertyFn != null)
                {
                    // Unlike the reference-typed properties, this is a direct unboxing cast, so a
                    // factory added through AddProperty that returns anything but a boxed int
                    // throws InvalidCastException. An unregistered entry gives -1.
                    return (int)propertyFn.Invoke();
                }

                return -1;
            }
        }

        public int TabId
        {
            get
            {
                if (Parameters.TryGetValue("tabId", out var propertyFn) && propertyFn != null)
                {
                    return (int)propertyFn.Invoke();
                }

                return -1;
            }
        }

        public void Load(AppInfo appInfo, HttpContext context)
        {
            var portal = PortalControllerEx.GetCurrentPortal(context);

            // "tabid" wins and "_tabid" is read only when the first gives -1, which this code
            // treats as "not given".
            var tabId = context.Request.QueryString["tabid"].Cast(-1);
            if (tabId == -1)
            {
                tabId = context.Request.QueryString["_tabid"].Cast(-1);
            }
            // The tab is attached only for a positive id and a known portal. Remove comes before
            // Add because HttpContext.Items.Add throws on a key that is already present.
            if (tabId > 0 && portal != null)
            {
                portal.ActiveTab = TabController.Instance.GetTab(tabId, portal.PortalId, false);
                context.Items.Remove("PortalSettings");
                context.Items.Add("PortalSettings", portal);
            }

            // Same fallback as the tab id: "mid" first, then "_mid".
            var mid = context.Request.QueryString["mid"].Cast(-1);
            if (mid == -1)
            {
                mid = context.Request.QueryString["_mid"].Cast(-1);
            }

            // Copied out so the closures below can report -1 without touching a null portal.
            var portalId = portal == null ? -1 : portal.PortalId;

            // Each closure captures the values computed above, so ids are fixed for this request.
            // Lookups such as tabInfo, moduleInfo and the user run again on every invocation; a
            // missing tab yields an empty TabInfo rather than null.
            Parameters["tabId"] = () => tabId;
            Parameters["tabInfo"] = () => TabController.Instance.GetTab(tabId, portalId, false) ?? new TabInfo();
            Parameters["portalId"] = () => portalId;
            Parameters["portalAlias"] = () => portal.PortalAlias;
            Parameters["portalSettings"] = () => portal;
            Parameters["moduleId"] = () => mid;
            Parameters["moduleInfo"] = () => ModuleController.Instance.GetModule(mid, tabId, false);
            Parameters["userId"] = () => UserController.Instance.GetCurrentUserInfo().UserID;
            Parameters["userInfo"] = () => UserController.Instance.GetCurrentUserInfo();
            // Read lazily, so when there is no portal the culture set by SetLanguage in Execute is
            // the one reported.
            Parameters["locale"] = () => portal == null ? Thread.CurrentThread.CurrentCulture.ToString() : portal.CultureCode;
            Parameters["httpContext"] = () => context;

            // Registered only when given, so a method parameter named appInfo otherwise falls
            // through to request values or its default.
            if (appInfo != null)
            {
                Parameters["appInfo"] = () => appInfo;
            }
        }

        /// <summary>
        /// Both obsolete overloads forward with no error logger and the default serialization
        /// context.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never), Obsolete("Use the Execute(IHttpHandler, HttpContext, Action<eLogLevel, string>, Action<Exception>, eSerializationContext) overload.")]
        public void Execute(IHttpHandler handler, HttpContext httpContext)
        {
            this.Execute(handler, httpContext, null);
        }

        [EditorBrowsable(EditorBrowsableState.Never), Obsolete("Use the Execute(IHttpHandler, HttpContext, Action<eLogLevel, string>, Action<Exception>, eSerializationContext) overload.")]
        public void Execute(IHttpHandler handler, HttpContext httpContext, Action<eLogLevel, string> log)
        {
            this.Execute(handler, httpContext, log, null, default(eSerializationContext));
        }

        public void Execute(IHttpHandler handler, HttpContext httpContext, Action<eLogLevel, string> log, Action<Exception> errorLogger, eSerializationContext serializationContext)
        {
            // A no-op delegate lets the catch block call log without a null check.
            if (log == null)
            {
                log = delegate (eLogLevel level, string message)
                {
                };
            }
            if (httpContext == null)
            {
                throw new ArgumentNullException("httpContext");
            }
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }
            // Runs first so the requested culture is set before arguments are bound and the result
            // is serialized.
            this.SetLanguage(httpContext);
            // Prefers the portal captured by Load, and stores it in Items unconditionally,
            // replacing whatever was there.
            var portal = PortalSettings ?? PortalControllerEx.GetCurrentPortal(httpContext);
            httpContext.Items["PortalSettings"] = portal;
            var user = UserController.Instance.GetCurrentUserInfo();
            // A missing "method" becomes "", which GetMethod does not match, so the call ends in
            // the "Invalid API Method" error. Overloaded names make GetMethod throw
            // AmbiguousMatchException, which the same catch handles.
            var methodName = httpContext.Request.Params["method"] ?? "";

            try
            {
                // IgnoreCase lets "getitems" match GetItems; only public instance methods are
                // considered.
                var method = handler.GetType().GetMethod(methodName, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);
                if (method == null)
                {
                    throw new ArgumentException("Invalid API Method " + methodName);
                }

                // With inherit set to false, the attribute must be declared on the resolved method
                // itself.
                var webMethodAttr = method.GetCustomAttributes(false).FirstOrDefault(x => x is WebMethodAttribute) as WebMethodAttribute;
                if (webMethodAttr == null)
                {
                    throw new UnauthorizedAccessException(method.Name + " is not allowed");
                }

                // An explicit "tabId" in the query replaces the tab from Load; QueryString keys
                // are case-insensitive, so "tabid" also triggers this.
                TabInfo tabInfo = TabInfo;
                if (httpContext.Request.QueryString["tabId"] != null)
                {
                    tabInfo = TabController.Instance.GetTab(httpContext.Request.QueryString["tabId"].Cast(-1), portal.PortalId, false);
                }

                // The module is looked up on the resolved tab, or with tab id -1 when no tab was
                // found.
                ModuleInfo moduleInfo = ModuleInfo;
                if (httpContext.Request.QueryString["mid"] != null)
                {
                    if (tabInfo != null)
                    {
                        moduleInfo = ModuleController.Instance.GetModule(httpContext.Request.QueryString["mid"].Cast(-1), tabInfo.TabID, false);
                    }
                    else
                    {
                        moduleInfo = ModuleController.Instance.GetModule(httpContext.Request.QueryString["mid"].Cast(-1), -1, false);
                    }
                }

                // The attribute decides access from the portal, user, tab and module resolved
                // above.
                if (!webMethodAttr.CanAccess(portal, user, tabInfo, moduleInfo))
                {
                    if (log != null)
                    {
                        log(eLogLevel.Error, "Access denied! Method: " + methodName + " (from class " + method.DeclaringType.FullName + ")");
                    }
                    throw new UnauthorizedAccessException("Access denied! Method: " + methodName);
                }


                // Each argument is bound before headers are written, so a missing required
                // parameter fails before any output.
                var parameters = method.GetParameters();
                object[] methodParams = new object[parameters.Length];

                for (var i = 0; i < parameters.Length; i++)
                {
                    methodParams[i] = GetParamValue(parameters[i], httpContext);
                }
                // No-store is set before the method runs so even partial output is not cached. The
                // content type is set before the call, and SerializeResult may still change it.
                httpContext.Response.Cache.SetNoStore();
                this.WriteHeaders(httpContext, webMethodAttr, serializationContext);
                // Reflection wraps anything the method throws in TargetInvocationException, which
                // the catch block unwraps.
                var result = method.Invoke(handler, methodParams);
                this.SerializeResult(result, httpContext, webMethodAttr, serializationContext);
            }
            catch (Exception ex)
            {
                // Response.End and Response.Redirect raise ThreadAbortException; it is treated as
                // a normal end and is not logged.
                if (ex is ThreadAbortException)
                {
                    return;
                }
                if (errorLogger != null)
                {
                    Exception exception = ex;
                    // Only TargetInvocationException layers are peeled off, so the logger gets the
                    // method's own exception.
                    while (exception.InnerException != null && exception is TargetInvocationException)
                    {
                        exception = exception.InnerException;
                    }
                    // When a module is known, the exception is wrapped with that module's info
                    // unless it already is a ModuleLoadException.
                    if (!(exception is ModuleLoadException) && this.ModuleInfo != null)
                    {
                        exception = new ModuleLoadException(string.Concat(new string[]
                        {
                            "[Common.ApiContext] Failed to execute API '",
                            methodName,
                            "' in Controller '",
                            handler.GetType().FullName,
                            "'"
                        }), exception, this.ModuleInfo);
                    }
                    errorLogger(exception);
                }
                else
                {
                    // Without an error logger, the flattened text goes to the log delegate, which
                    // may be the no-op set above.
                    log(eLogLevel.Error, ex.FlattenException());
                }
                httpContext.Response.Cache.SetNoStore();
                // The status is changed only while headers are still unsent, since setting it
                // after they are flushed throws.
                if (!HttpUtils.HeadersWritten(httpContext.Response))
                {
                    httpContext.Response.StatusCode = 500;
                    httpContext.Response.StatusDescription = "Internal Server Error";
                }
                // Clearing the error and skipping IIS custom errors keeps IIS from replacing this
                // JSON body with its own error page.
                httpContext.Server.ClearError();
                httpContext.Response.TrySkipIisCustomErrors = true;
                httpContext.Response.ContentType = "application/json";
                // Unlike the unwrapping above, this follows every inner exception down to the
                // innermost one.
                var exRef = ex;
                while (exRef.InnerException != null)
                {
                    exRef = exRef.InnerException;
                }

                // Example: an innermost SqlException numbered 8152 writes {"error": "Input text
                // exceeds the allowed limit"} and returns. Any other SQL number gives "" and falls
                // through to GetErrorMessage.
                if (exRef is SqlException sqlException)
                {
                    var msg = BeautifySqlErrorMessage(sqlException);
                    if (exRef != null && msg != "")
                    {
                        httpContext.Response.Write($"{{ \"error\": {JsonUtil.Serialize(msg)} }}");
                        return;
                    }
                }

                this.GetErrorMessage(httpContext, ex, user, portal);
            }
        }

        /// <summary>
        /// "" means "no mapped text" to the caller.
        /// </summary>
        private string BeautifySqlErrorMessage(SqlException ex)
        {
            if (ex == null)
                return "";
            if (!messages.ContainsKey(ex.Number))
                return "";

            return messages[ex.Number];
        }

        /// <summary>
        /// An unknown culture name makes the CultureInfo constructor throw; the empty catch keeps
        /// the current culture and lets the request continue.
        /// </summary>
        public void SetLanguage(HttpContext httpContext)
        {
            if (!string.IsNullOrEmpty(httpContext.Request.QueryString["language"]))
            {
                try
                {
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(httpContext.Request.QueryString["language"]);
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(httpContext.Request.QueryString["language"]);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Checks run in order: an InternalException (directly or one level down) gives its
        /// friendly text, or the full text for admins when it allows that. An access denial gives a
        /// login redirect. Anything else gives generic text to non-admins and the flattened
        /// exception to admins.
        /// </summary>
        private void GetErrorMessage(HttpContext httpContext, Exception ex, UserInfo user, PortalSettings portal)
        {
            if ((ex.InnerException != null) && (ex.InnerException is InternalException))
                ex = ex.InnerException;

            var internalEx = ex as InternalException;
            if (internalEx != null)
            {
                string msg = internalEx.FriendlyMessage;
                if (internalEx.ShowStacktraceForAdmins && this.IsAdmin(user, portal))
                {
                    msg = ex.FlattenException();
                }

                this.WriteError(httpContext, msg);
                return;
            }

            // Where the user returns after login, in order of preference: the "_url" query value,
            // the page for a numeric "tabid", then the referrer's path and query.
            if (ex is UnauthorizedAccessException)
            {
                var redirectUrl = "";
                if (httpContext.Request.QueryString["_url"] != null)
                {
                    redirectUrl = httpContext.Request.QueryString["_url"];
                }
                else
                {
                    var tabId = -1;
                    if ((httpContext.Request.QueryString["tabid"] != null) && int.TryParse(httpContext.Request.QueryString["tabid"], out tabId))
                    {
                        redirectUrl = Globals.NavigateURL(tabId);
                    }
                }

                if (String.IsNullOrEmpty(redirectUrl) && httpContext.Request.UrlReferrer != null)
                {
                    redirectUrl = httpContext.Request.UrlReferrer.PathAndQuery;
                }
                // The return address is URL-encoded before being handed to LoginURL.
                this.WriteRedirect(httpContext, "Access denied.", Globals.LoginURL(HttpUtility.UrlEncode(redirectUrl), false));
                return;
            }

            // Non-admins never see exception details.
            if (!this.IsAdmin(user, portal))
            {
                this.WriteError(httpContext, "An error has ocurred. Check logs for more info.");
                return;
            }

            // Admins get the method's own exception, with reflection wrappers removed.
            while (ex.InnerException != null && ex is TargetInvocationException)
                ex = ex.InnerException;

            this.WriteError(httpContext, ex.FlattenException());
        }

        private void WriteError(HttpContext httpContext, string errorMsg)
        {
            httpContext.Response.Write(JsonUtil.Serialize(new { error = errorMsg }));
        }

        /// <summary>
        /// The body carries both "error" and "redirect" fields for the client to act on.
        /// </summary>
        private void WriteRedirect(HttpContext httpContext, string errorMsg, string redirectUrl)
        {
            httpContext.Response.Write(JsonUtil.Serialize(new { error = "Access denied.", redirect = redirectUrl }));
        }

        /// <summary>
        /// Without a module, super users and members of the portal's administrator role count as
        /// admins. With a module, the module admin permission decides. ModuleInfo here comes from
        /// the Load table, not from the module Execute resolved.
        /// </summary>
        private bool IsAdmin(UserInfo user, PortalSettings portal)
        {
            if (ModuleInfo == null)
            {
                return user.IsSuperUser || user.IsInRole(portal.AdministratorRoleName);
            }

            return ModulePermissionController.CanAdminModule(ModuleInfo);
        }

        /// <summary>
        /// Precedence: a same-named entry in Parameters, then Request.Params (query, form, cookies,
        /// server variables), then the declared default. Example: a parameter named tabId gets
        /// Load's value even when the request also sends tabId. Request strings are converted to
        /// the parameter type with a new instance of that type as the fallback.
        /// </summary>
        private object GetParamValue(ParameterInfo pInfo, HttpContext httpContext)
        {
            if (Parameters.ContainsKey(pInfo.Name))
            {
                return Parameters[pInfo.Name].Invoke();
            }

            if (httpContext.Request.Params[pInfo.Name] != null)
            {
                return httpContext.Request.Params[pInfo.Name].Cast(pInfo.ParameterType, pInfo.ParameterType.New());
            }

            if (!pInfo.IsOptional)
            {
                throw new ArgumentException($"Missing value for parameter '{pInfo.Name}' (method '{pInfo.Member.Name}' of '{pInfo.Member.DeclaringType.FullName}' from url: {httpContext?.Request?.Url})");
            }

            // DefaultValue is Missing for optional parameters that declare no default value; a new
            // instance of the type is used instead.
            if (pInfo.DefaultValue is Missing)
            {
                return pInfo.ParameterType.New();
            }
            return pInfo.DefaultValue;
        }

        /// <summary>
        /// An HtmlResponse result is written as HTML whatever the attribute says. Otherwise the
        /// attribute's response type picks the writer, and any type not listed below writes
        /// nothing.
        /// </summary>
        private void SerializeResult(object result, HttpContext httpContext, WebMethodAttribute attr, eSerializationContext serializationContext)
        {
            if (result is HtmlResponse)
            {
                httpContext.Response.ContentType = "text/html";
                httpContext.Response.Write(result);
                return;
            }

            switch (attr.DefaultResponseType)
            {
                default:
                    // do not write anything
                    return;
                case eResponseType.Text:
                    httpContext.Response.Write(result);
                    return;
                case eResponseType.Html:
                    httpContext.Response.Write(result);
                    return;
                case eResponseType.Json:
                    // Strings are written as they are, taken to be JSON already.
                    if (result != null && result is string)
                    {
                        httpContext.Response.Write(result);
                        return;
                    }

                    var serializer = new JsonTargetedSerializer();
                    // Only the exact value "true" turns on lowercase property names.
                    bool lowercaseJsonNames = httpContext.Request.QueryString["JsonLowercaseNames"] == "true";

                    var jsonString = serializer.Serialize(result,
                        "*",
                        lowercaseJsonNames ? new JsonTargetedPropertyAttribute()
                        {
                            LowercaseNames = true
                        } : null,
                        serializationContext);
                    httpContext.Response.Write(jsonString);
                    return;
                case eResponseType.JsonNewtonSoft:
                    // Enums are written as strings unless the attribute turns that off.
                    httpContext.Response.Write(JsonUtil.SerializeObject(result, new SerializationOptions()
                    {
                        EnumAsString = !attr.Newtonsoft_DisableEnumAsString,
                    }));
                    return;
                case eResponseType.Xml:
                    // The serializer is built for the result's runtime type, not the method's
                    // declared return type.
                    var xmlSerializer = new XmlSerializer(result.GetType());
                    StringBuilder str = new StringBuilder();
                    XmlWriter xmlWriter = XmlWriter.Create(str);
                    xmlSerializer.Serialize(xmlWriter, result);
                    httpContext.Response.Write(str.ToString());
                    return;
            }
        }

        /// <summary>
        /// Mirrors the switch in SerializeResult. Response types not listed here leave the content
        /// type as it was.
        /// </summary>
        private void WriteHeaders(HttpContext httpContext, WebMethodAttribute attr, eSerializationContext serializationContext)
        {
            switch (attr.DefaultResponseType)
            {
                case eResponseType.Text:
                    httpContext.Response.ContentType = "text/plain";
                    return;
                case eResponseType.Html:
                    httpContext.Response.ContentType = "text/html";
                    return;
                case eResponseType.Json:
                    httpContext.Response.ContentType = "application/json";
                    return;

                case eResponseType.JsonNewtonSoft:
                    httpContext.Response.ContentType = "application/json";
                    return;

                case eResponseType.Xml:
                    httpContext.Response.ContentType = "application/xml";
                    return;
            }
        }
    }
}
