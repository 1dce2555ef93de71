namespace SelteRo.Common
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Xsl;
    using SelteRo.Common.Actions;
    using DotNetNuke.Entities.Modules;
    using DotNetNuke.Entities.Users;
    using ElveZa.Ioc;
    using ElveZa.Lib.Helpers.Caching.Services;
    using ElveZa.Lib.Helpers.Serialization;

    public static class XslSimpleTransform
    {
        public static XslCompiledTransform GetXslTemplate(string mainFile, string masterCacheKey = null, XmlUrlResolver resolver = null)
        {
            // The key depends only on the path's hash. All calls for the same path share one
            // compiled transform, built with the options of the first call.
            string cacheKey = "SelteRo.Common.TemplateCache." + mainFile.GetHashCode().ToString();
            string templateFolder = Path.GetDirectoryName(mainFile);

            var fileDeps = new List<string>();
            // Cached entries depend on the files gathered from the template's folder, so changing
            // a file there rebuilds the transform.
            IO.DirectoryUtils.FillFileDeps(fileDeps, templateFolder);

            var cacheDeps = new List<string>();
            if (masterCacheKey != null)
            {
                // Removing the master key from the cache also evicts this template.
                cacheDeps.Add(masterCacheKey);
            }

            return RootContainer.ServiceResolver().Resolve<ICacheService>().GetOrCreate(cacheKey, () =>
            {
                // Script blocks in templates are compiled and run.
                var xsltSettings = new XsltSettings { EnableScript = true };
                var xslt = new XslCompiledTransform();
                // A default resolver handles xsl:include and xsl:import relative to mainFile.
                xslt.Load(mainFile, xsltSettings, resolver ?? new XmlUrlResolver());
                return new CacheItem<XslCompiledTransform>
                {
                    Item = xslt,
                    Deps = new CacheDependency(fileDeps.ToArray(), cacheDeps.ToArray())
                };
            });
        }

        public static string Transform(string xml, string tplPath, XsltArgumentList args = null)
        {
            using (var stringReader = new StringReader(xml))
            {
                return Transform(XmlReader.Create(stringReader), tplPath, args);
            }
        }

        public static string Transform(XmlReader xmlReader, string tplPath, XsltArgumentList args = null)
        {
            // This overload always uses the cache without a master key and with the default
            // resolver.
            XslCompiledTransform xslt = GetXslTemplate(tplPath);
            var output = new StringBuilder();
            using (var stringWriter = new XhtmlStringWriter(output))
            {
                using (var xhtmlWriter = new XhtmlTextWriter(stringWriter))
                {
                    xslt.Transform(xmlReader, args, xhtmlWriter);
                    // The output is read inside the using blocks, after the transform has written
                    // into the shared StringBuilder.
                    return output.ToString();
                }
            }
        }
    }

    public class XslTokens
    {
        /// <summary>
        /// The four methods differ only in casing, so templates can call any of these names on the
        /// extension object.
        /// </summary>
        public string Replace(string content)
        {
            return TokenUtil.Tokenize(content, (ModuleInfo)null, (UserInfo)null, -1, false, true);
        }

        public string replace(string content)
        {
            return TokenUtil.Tokenize(content, (ModuleInfo)null, (UserInfo)null, -1, false, true);
        }

        public string Tokenize(string content)
        {
            return TokenUtil.Tokenize(content, (ModuleInfo)null, (UserInfo)null, -1, false, true);
        }

        public string tokenize(string content)
        {
            return TokenUtil.Tokenize(content, (ModuleInfo)null, (UserInfo)null, -1, false, true);
        }
    }

    public class XslUtilsWithContext : XslUtils
    {
        private readonly ActionContext context;

        public XslUtilsWithContext(ActionContext context, string localeFile)
            : base(localeFile)
        {
            this.context = context;
        }

        public XslUtilsWithContext(ActionContext context, Dictionary<string, object> localization)
            : base(localization)
        {
            this.context = context;
        }

        public override string Tokenize(string content)
        {
            return TokenUtil.Tokenize(content, context, TokenUtil.eTokenContext.Plain);
        }
    }
}
namespace SelteRo.Common.Web
{
    using System;
    using System.Web;
    using System.Web.Hosting;
    using DotNetNuke.Entities.Portals;

    public class TemporaryHttpContext : IDisposable
    {
        private bool _isTemporary;

        public TemporaryHttpContext()
        {
            InitializeHttpContext();
        }

        public TemporaryHttpContext(PortalSettings portal)
        {
            InitializeHttpContext();
            // The portal is stored only when this instance created the context. The Items of a
            // real request are left as they are.
            if (portal != null && _isTemporary)
            {
                HttpContext.Current.Items["PortalSettings"] = portal;
            }
        }

        private void InitializeHttpContext()
        {
            if (HttpContext.Current == null)
            {
                // The worker request has an empty page and query and no output writer. It is
                // enough for code that only needs HttpContext.Current and Items.
                HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", null));
                _isTemporary = true;
            }
        }

        public void Dispose()
        {
            // Only a context created here is cleared, so disposing inside a real request leaves it
            // in place.
            if (_isTemporary)
            {
                HttpContext.Current = null;
            }
        }
    }
}
namespace SelteRo.Common.Upgrade
{
    using System;

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ForVersionAttribute : Attribute
    {
        public static readonly Version AnyVersion = new Version(0, 0, 0);
        public static readonly Version MaxVersion = new Version(999, 999, 999);

        public Version Version { get; private set; }

        public ForVersionAttribute(string strVersion)
        {
            // Version parsing throws on a string that is not of the form
            // "major.minor[.build[.revision]]".
            this.Version = new Version(strVersion);
        }

        public ForVersionAttribute(eForVersion forVersion)
        {
            // Any other enum value leaves Version null.
            if (forVersion == eForVersion.Any)
            {
                Version = AnyVersion;
            }
        }
    }
}
namespace SelteRo.Common.Services
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Web;
    using SelteRo.Common.Actions;
    using SelteRo.Common.ItemDataSources;
    using DotNetNuke.Entities.Portals;
    using ElveZa.Ioc;
    using ElveZa.Lib.Helpers.Json;
    using ElveZa.Lib.Helpers.Types;
    using ElveZa.Lists.Models;
    using ElveZa.Lists.Services;
    using ElveZa.Parameters.Tokenizers;

    public class DataSourceProvider
    {
        public IEnumerable<ListItem> GetItemsFromDatasourceRequestBased(
            AppInfo appInfo, 
            IDictionary<string, ItemDataSourceDefinition> itemDataSourceDefinition, 
            PortalSettings portalSettings, 
            string dataSource)
        {
            return GetItemsFromDatasourceWithSettingsRequestBased(appInfo, itemDataSourceDefinition, portalSettings, dataSource, null);
        }

        public IEnumerable<ListItem> GetItemsFromDatasourceWithSettingsRequestBased(
            AppInfo appInfo,
            IDictionary<string, ItemDataSourceDefinition> itemDataSourceDefinition,
            PortalSettings portalSettings,
            string dataSource,
            SettingsDictionary settings)
        {
            // The name is first tried as a type name. An enum type becomes a list of its values,
            // and any other name must be a key in the definitions.
            var type = Type.GetType(dataSource);
            if (type != null && type.IsEnum)
            {
                return RootContainer.ServiceResolver().Resolve<IListService>().FromEnum(type);
            }

            if (!itemDataSourceDefinition.TryGetValue(dataSource, out var datasource))
            {
                throw new Exception($"Invalid data source {dataSource}");
            }

            if (datasource.DataSource == null)
            {
                throw new Exception($"Invalid type for data source {dataSource}");
            }

            // A caller's dictionary is changed in place, and query values overwrite keys of the
            // same name.
            settings = settings ?? new SettingsDictionary();
            ActionContext context = new ActionContext
            {
                AppInfo = appInfo,
                PortalSettings = portalSettings,
            };

            // The factory is resolved only when at least one query key survives the filter.
            var tokenizerFactory = new Lazy<IParameterTokenizerFactory>(() => RootContainer.ServiceResolver().Resolve<IParameterTokenizerFactory>());
            // With no current request, no settings come from the query string.
            foreach (string key in HttpContext.Current?.Request?.QueryString ?? new NameValueCollection())
            {
                if (key.StartsWith("_") || queryStringKeysExcludedFromSettings.Contains(key))
                {
                    continue; // these parameters are processed by respective javascript objects and should not be read
                }

                object value = HttpContext.Current?.Request?.QueryString[key];
                // Parameters are matched ignoring case. Only a declared parameter has its value
                // parsed as JSON; any other value stays a raw string.
                var parameterDefinition = datasource.Parameters.FirstOrDefault(p => p.Id.Equals(key, StringComparison.OrdinalIgnoreCase));
                if (parameterDefinition != null)
                {
                    value = ParseQueryStringValue(value as string); // convert the values into its object value
                }

                // The key is stored with the casing sent in the query string.
                settings[key] = tokenizerFactory.Value.GetTokenizer(parameterDefinition).Tokenize(context, value);
            }

            // Request.Params also reads form fields, cookies and server variables, not only the
            // query string.
            var searchText = HttpContext.Current?.Request.Params.Get("searchText");
            var itemPath = HttpContext.Current?.Request.Params.Get("itemPath");
            var itemId = HttpContext.Current?.Request.Params.Get("itemId");
            var initiallySelected = HttpContext.Current?.Request.Params.Get("initiallySelected");

            return datasource.GetDataWithoutContext(appInfo, portalSettings, searchText, itemPath, itemId, initiallySelected, settings);
        }

        private object ParseQueryStringValue(string qsParamValue)
        {
            try
            {
                // Any value that doesn't deserialize as a settings dictionary is returned
                // unchanged.
                return JsonUtil.DeserializeObject<SettingsDictionary>(qsParamValue);
            }
            catch
            {
                // ignored
            }

            return qsParamValue;
        }

        private static HashSet<string> queryStringKeysExcludedFromSettings = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "tabid",
            "mid",
            "datasource",
            "method",
        };
    }
}
namespace SelteRo.Common.Services
{
    using SelteRo.Common.Dnn;
    using SelteRo.Common.ItemDataSources;
    using DotNetNuke.Entities.Portals;
    using DotNetNuke.Entities.Tabs;
    using ElveZa.Lib.Helpers.Types;
    using ElveZa.Lists.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.SessionState;

    /// <summary>
    /// This class provides a base for http handlers
    /// If implements IRequiresSessionState: Needed for allowing client datasources to call the ASMX web services
    /// This fixes issue #6362
    /// </summary>
    public abstract class WebServiceBase : IHttpHandler, IRequiresSessionState
    {
        /// <summary>
        /// A new handler is created for each request, so the per-instance Portal never leaks
        /// between requests.
        /// </summary>
        public bool IsReusable => false;

        /// <summary>
        /// When the object is ready to process a request
        /// </summary>
        /// <param name="httpContext">The current http context</param>
        public void ProcessRequest(HttpContext httpContext)
        {
            try
            {
                // The portal is resolved before the tab and culture are set, and Execute runs only
                // after both are in place.
                Portal = PortalControllerEx.GetCurrentPortal(httpContext);
                EnsureValidPortalSettings(httpContext);
                EnsureValidLocale(httpContext);

                // A value of "none" tells crawlers not to index or follow these responses.
                httpContext.Response.AppendHeader("X-Robots-Tag", "none");
                Execute(httpContext);
            }
            catch (DotNetNuke.Services.Exceptions.ModuleLoadException ex)
            {
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
                WriteUnexpectedErrorResponse(httpContext);
            }
            catch (System.Threading.ThreadAbortException) { }
            catch (Exception ex)
            {
                DotNetNuke.Services.Exceptions.Exceptions.LogException(ex);
                WriteUnexpectedErrorResponse(httpContext);
            }
        }

        private void WriteUnexpectedErrorResponse(HttpContext httpContext)
        {
            // Once headers are sent, the status can no longer change, but the JSON body is still
            // written.
            if (!HttpUtils.HeadersWritten(httpContext.Response))
            {
                httpContext.Response.StatusCode = 500;
                httpContext.Response.StatusDescription = "Internal Server Error";
            }

            httpContext.Server.ClearError();
            // This keeps IIS from replacing the JSON body with its own error page.
            httpContext.Response.TrySkipIisCustomErrors = true;
            httpContext.Response.ContentType = "application/json";
            httpContext.Response.Write("{\"error\": \"Unexpected error.\"}");
            httpContext.Response.Flush();
            // Suppressing content after the flush keeps later writes from being appended to the
            // error body.
            httpContext.Response.SuppressContent = true;

            // This skips the remaining pipeline events for the request.
            httpContext.ApplicationInstance.CompleteRequest();
        }

        private void EnsureValidPortalSettings(HttpContext httpContext)
        {
            // "tabid" takes precedence over "_tabid". Only positive integers count, so "0", "-3"
            // and "abc" give null.
            var tabId = TryGetTabId(httpContext, "tabid") ?? TryGetTabId(httpContext, "_tabid");
            // The tab is loaded only when it differs from the one already active.
            if (tabId.HasValue && (Portal.ActiveTab == null || Portal.ActiveTab.TabID != tabId.Value))
            {
                Portal.ActiveTab = TabController.Instance.GetTab(tabId.Value, Portal.PortalId, false);
            }

            // Items["PortalSettings"] is set unless it already holds this Portal.
            if (!httpContext.Items.Contains("PortalSettings")
                || httpContext.Items["PortalSettings"] == null
                || httpContext.Items["PortalSettings"] as PortalSettings != Portal)
            {
                httpContext.Items["PortalSettings"] = Portal;
            }
        }

        private void EnsureValidLocale(HttpContext httpContext)
        {
            // The ajax requests won't sendupdate the culture server side, so we set it here, DNN maintains the current culture on session info, not thread
            if (!string.IsNullOrEmpty(httpContext.Request.QueryString["language"]))
            {
                // INFO: comma separates several values, split and take the last. This can happen from client side.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(httpContext.Request.QueryString["language"].Split(',').LastOrDefault() ?? "en-us");
            }
        }

        private int? TryGetTabId(HttpContext httpContext, string tabIdKey)
        {
            int tabId = -1;
            if (httpContext.Request.QueryString[tabIdKey] != null
                && int.TryParse(httpContext.Request.QueryString[tabIdKey], out tabId)
                && tabId > 0)
            {
                return tabId;
            }

            return null;
        }

        /// <summary>
        /// Executed on derived types when responding to a WebMethod request
        /// </summary>
        /// <param name="httpContext">The current http handler</param>
        protected abstract void Execute(HttpContext httpContext);

        /// <summary>
        /// Gets the portal settings, this should be equivalent to <see cref="PortalSettings.Current"/>.
        /// </summary>
        protected PortalSettings Portal { get; set; }


        [Obsolete("This method is obsolete, use DataSourceProvider.GetItemsFromDatasourceRequestBased")]
        [SelteRo.Common.Api.WebMethod(
            DefaultResponseType = SelteRo.Common.Api.eResponseType.Json,
            AccessLevel = SelteRo.Common.Api.eAccessLevel.BasedOnModuleViewPermissions)]
        public IEnumerable<ListItem> GetItemsFromDatasource(
            AppInfo appInfo, 
            IDictionary<string, ItemDataSourceDefinition> itemDataSourceDefinition, 
            PortalSettings portalSettings, 
            string dataSource)
        {
            return new DataSourceProvider().GetItemsFromDatasourceRequestBased(appInfo, itemDataSourceDefinition, portalSettings, dataSource);
        }

        [Obsolete("This method is obsolete, use DataSourceProvider.GetItemsFromDatasourceWithSettingsRequestBased")]
        [SelteRo.Common.Api.WebMethod(
            DefaultResponseType = SelteRo.Common.Api.eResponseType.Json,
            AccessLevel = SelteRo.Common.Api.eAccessLevel.BasedOnModuleViewPermissions)]
        public IEnumerable<ListItem> GetItemsFromDatasourceWithSettings(
            AppInfo appInfo,
            IDictionary<string, ItemDataSourceDefinition> itemDataSourceDefinition,
            PortalSettings portalSettings,
            string dataSource,
            SettingsDictionary settings)
        {
            return new DataSourceProvider().GetItemsFromDatasourceWithSettingsRequestBased(appInfo, itemDataSourceDefinition, portalSettings, dataSource, settings);
        }

        [SelteRo.Common.Api.WebMethod(
            DefaultResponseType = SelteRo.Common.Api.eResponseType.Json,
            AccessLevel = SelteRo.Common.Api.eAccessLevel.BasedOnModuleEditPermissions)]
        public string TestFlush()
        {
            // Flush sends the headers, so the status and headers can no longer be changed after
            // this call.
            HttpResponse response = HttpContext.Current.Response;
            response.Output.WriteLine("Testing Flush Response");
            response.Flush();
            return "checked";
        }
    }
}

namespace SelteRo.Common.Tokens
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using DotNetNuke.Entities.Modules;
    using DotNetNuke.Entities.Users;
    using DotNetNuke.Services.Tokens;

    public class DynamicPropertyAccess : IPropertyAccess
    {
        private readonly Func<string, string> _DynamicExecution;

        public CacheLevel Cacheability
        {
            // Values are computed on every call, so the token engine must not cache them.
            get { return CacheLevel.notCacheable; }
        }

        public DynamicPropertyAccess(Func<string, string> dynamicExecution)
        {
            _DynamicExecution = dynamicExecution;
        }

        public string GetProperty(string propertyName, string format, System.Globalization.CultureInfo formatProvider, UserInfo accessingUser, Scope accessLevel, ref bool propertyNotFound)
        {
            // The delegate receives the whole property name, including any "=default" part.
            if (_DynamicExecution != null)
            {
                return _DynamicExecution(propertyName);
            }
            string defaultValue = "";
            // Without a delegate, the default after '=' is returned with quotes removed. For
            // example, "name='x'" gives "x", and a name with no '=' gives "". A leading '=' is not
            // treated as a default.
            if (propertyName.IndexOf("=") > 0)
            {
                defaultValue = propertyName.Substring(propertyName.IndexOf("=") + 1).Trim().Trim('\"', '\'');
                propertyName = propertyName.Substring(0, propertyName.IndexOf("=")).Trim();
            }
            return defaultValue;
        }
    }
}
namespace SelteRo.Common.Tokens
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// This class represents a string with tokens in it.
    /// This class recognizes default values specs. 
    /// The string itself should be represented by a format, and the tokens should be replaced with their corresponding string by calling <see cref="Compile"/>. When compiling, we can have a list of token processors for distinct token types.
    /// The token processors are executed in order and we can specify the fallback value for a token, in case that the first processer returns null.
    /// </summary>
    internal class TokenizedString
    {
        /// <summary>
        /// Define a token delimiter.
        /// </summary>
        private string Delim = "[]";

        /// <summary>
        /// Sets th format string
        /// </summary>
        private string StrFormat { get; set; }

        /// <summary>
        /// Holds the default value of the token
        /// </summary>
        private string DefaultValue { get; set; }
        /// <summary>
        /// Holds subtokens of this token.
        /// </summary>
        private List<TokenizedString> SubTokens { get; set; }

        private bool _wrapInQuotes;

        private bool _isWholeToken;

        /// <summary>
        /// Define a regular expression that will be used to analyze if this token is followed by the default value.
        /// The match should not contain any PIPE ('|') before itself.
        /// After a PIPE for example, it would be:
        ///   [script... |call=1]
        /// In which case, the '=' doesn't start a default value.
        /// </summary>
        private static Regex defaultValueDelimiterMatcher = new Regex(
            @"(?<!\|.*)(=)", RegexOptions.Compiled);

        /// <summary>
        /// The skipCurlyBracketEscape argument is not read. Sub-tokens always skip escaping because
        /// the parent already escaped them.
        /// </summary>
        private TokenizedString(string str, bool wrapInQuotes, string delim, bool skipCurlyBracketEscape)
        {
            Init(str, delim, wrapInQuotes, true);
        }

        public TokenizedString(string str, bool wrapInQuotes, string delim = "[]")
        {
            Init(str, delim, wrapInQuotes);
        }

        public TokenizedString(string str, string delim = "[]")
        {
            Init(str, delim);
        }

        private void Init(string str, string delim, bool wrapInQuotes = false, bool skipCurlyBracketEscape = false)
        {
            _wrapInQuotes = wrapInQuotes;
            Delim = delim;
            Parse(str, delim, skipCurlyBracketEscape);

            if (wrapInQuotes)
            {
                // Quoted placeholders such as "{0}" become {0}, because each quoted sub-token adds
                // its own quotes through fnWrap in Compile.
                StrFormat = Regex.Replace(StrFormat, @"""(\{\d\})""", "$1");
            }
        }

        /// <summary>
        /// Compiles the string into its textual representation.
        /// </summary>
        /// <param name="fnReplace">A collection of functions that will be called in order. First one returning not null will set how the token is replaced.</param>
        /// <returns>The string with tokens replaced.</returns>
        public string Compile(params Func<TokenDefinition, string>[] fnReplace)
        {
            string[] subTokenReplacements = SubTokens.Select(x => x.Compile(fnReplace)).ToArray();
            // The default value may contain placeholders of its own, so it is formatted with the
            // same sub-token results as the content.
            TokenDefinition tokenDefinition = new TokenDefinition { Content = string.Format(StrFormat, subTokenReplacements), DefaultValue = string.Format(this.DefaultValue ?? "", subTokenReplacements) };
            // Only a whole token is quoted. Outer quotes are removed and inner double quotes are
            // escaped, so 'ab"c' becomes "ab\"c".
            Func<string, string> fnWrap = x => _wrapInQuotes && _isWholeToken ? "\"" + x.Trim('\'', '"').Replace("\"", "\\\"") + "\"" : x;


            if (IsWholeToken(StrFormat, Delim))
            {
                foreach (var fx in fnReplace)
                {
                    if (fx == null)
                    {
                        continue;
                    }

                    var result = fx(tokenDefinition);
                    // A replacer that returns null or returns the content unchanged counts as not
                    // handling the token, and the next replacer is tried. An empty result is
                    // replaced by the default value, or by "" when there is none.
                    if (result != null && result != tokenDefinition.Content)
                    {
                        return fnWrap(result.Length == 0 ? tokenDefinition.DefaultValue ?? "" : result);
                    }
                }

                // When no replacer handles the token, the default value is used. Otherwise the
                // content is returned with its delimiters.
                if (!string.IsNullOrEmpty(tokenDefinition.DefaultValue))
                {
                    return fnWrap(tokenDefinition.DefaultValue);
                }
            }

            return fnWrap(tokenDefinition.Content);
        }

        /// <summary>
        /// Tells if a string input is surrounded by delim chars and a closing bracket is found after the latest char
        /// </summary>
        /// <param name="input">The input to be checked</param>
        /// <param name="delim">The token delimiters</param>
        /// <returns>True if string surrounds input, otherwise false.</returns>
        private bool IsWholeToken(string input, string delim)
        {
            // A whole token starts with the opening delimiter, ends with the closing one, and its
            // depth reaches 0 only at the last character. For example, "[a[b]]" is a whole token
            // but "[a][b]" is not. An empty input returns false.
            if (input.Length == 0 || input[0] != delim[0] || input[input.Length - 1] != delim[1])
            {
                return false;
            }

            int searchIteration = 1;
            for (int i = 1; i < input.Length; i++)
            {
                if (input[i] == delim[0])
                {
                    searchIteration++;
                }

                if (input[i] == delim[1])
                {
                    searchIteration--;
                }

                if (searchIteration == 0 && i != input.Length - 1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Parses the string so that the internal format string and subtokens are set. Once the string is parsed, the <see cref="Compile"/> method can render the string inflated with each token replaced by its corresponding value.
        /// It first escapes any token delimiters that could have been used for some other purpose. All curly brackets are escaped for the same reason: they need to match curly brackets
        /// escaped when calling String.Format and in order to avoid escaping them for every token, only <paramref name="str"/> is escaped.
        /// </summary>
        /// <param name="str">The string to be parsed</param>
        /// <param name="delim">The token delimiters</param>
        /// <param name="skipCurlyBracketsEscape">Set to true if curly brackets should be skipped to be escaped (they should be escaped generally, only for recursive calls this is true)</param>
        private void Parse(string str, string delim = "[]", bool skipCurlyBracketsEscape = false)
        {
            // Braces are reserved for the string.Format placeholders built below.
            if (delim[0] == '{' || delim[1] == '}')
            {
                throw new ArgumentException("{} can't be used for delimiting tokens.");
            }

            StrFormat = "";
            StringBuilder formatBuilder = new StringBuilder();
            SubTokens = new List<TokenizedString>();

            // Null or empty input leaves an empty format and no sub-tokens, so Compile returns "".
            if (string.IsNullOrEmpty(str))
            {
                return;
            }

            if (!skipCurlyBracketsEscape)
            {
                // Braces are doubled so string.Format in Compile keeps them as literal text. For
                // example, "a{b}[x]" gives the format "a{{b}}{0}". Sub-tokens are built from text
                // that is already escaped, so the private constructor always passes true.
                str = str.Replace("{", "{{").Replace("}", "}}");
            }

            _isWholeToken = IsWholeToken(str, delim);
            if (_isWholeToken)
            {
                // Only the single outer pair is removed. The text inside is not trimmed, because
                // it may start or end with an inner token's delimiters.
                str = str.Substring(1, str.Length - 2); // strip off start and end [], don't trim, they might be part of the first and last tokens delims
            }

            // Check for delim presence
            int segmentStartIndex = 0;
            int delimPointer = 0;

            while ((delimPointer = str.IndexOf(delim[0], delimPointer)) != -1)
            {
                // An opening delimiter that is not followed by a letter, digit, '_' or '$' is kept
                // as literal text, so "[ x]" is not a token.
                if (delimPointer != str.Length - 1 && !char.IsLetterOrDigit(str[delimPointer + 1]) && str[delimPointer + 1] != '_' && str[delimPointer + 1] != '$')
                {
                    delimPointer++;
                    continue;
                }

                // Analizing the tokens

                int matchingBracket = FindMatchingTokenBracket(str, delimPointer + 1, delim);

                // With no matching close, the delimiter stays in the literal text and scanning
                // moves on by one character.
                if (matchingBracket == -1)
                {
                    delimPointer++;
                    continue;
                }

                string bracketPart = str.Substring(delimPointer, matchingBracket - delimPointer + 1);
                if (delimPointer != segmentStartIndex)
                {
                    formatBuilder.Append(str.Substring(segmentStartIndex, delimPointer - segmentStartIndex));
                }

                // "{{{0}}}" produces "{n}", where n is the index the sub-token is about to take in
                // SubTokens.
                formatBuilder.AppendFormat("{{{0}}}", SubTokens.Count);
                bool subTokenIsWholeToken = IsWholeToken(bracketPart, delim);
                // The ^ binds tighter than &&, so a sub-token is quoted only when quoting is on
                // and exactly one of this string and the sub-token is a whole token. This keeps a
                // whole token inside a whole token from being quoted twice.
                bool wrapInQuotes = _wrapInQuotes && _isWholeToken ^ subTokenIsWholeToken;
                SubTokens.Add(new TokenizedString(bracketPart, wrapInQuotes, delim, true));
                // Scanning continues right after the closing delimiter, so nested tokens are
                // parsed by the sub-token and not here.
                delimPointer = segmentStartIndex = matchingBracket + 1;
            }

            if (segmentStartIndex != str.Length)
            {
                formatBuilder.Append(str.Substring(segmentStartIndex));
            }

            if (_isWholeToken)
            {
                // The outer delimiters are put back so that IsWholeToken(StrFormat) in Compile
                // still sees a whole token. For example, "[a[b]]" is stripped to "a[b]", gives the
                // format "a{0}", and is wrapped again to "[a{0}]".
                formatBuilder.Insert(0, delim[0]);
                formatBuilder.Append(delim[1]);
            }

            StrFormat = formatBuilder.ToString();

            if (_isWholeToken)
            {
                // When the token has parameters, the search for the default value starts after the
                // last ')', so an '=' inside the parentheses is not read as a default.
                int iParamsEnd = StrFormat.IndexOf('(') == -1 ? -1 : StrFormat.LastIndexOf(')');
                RecognizeDefaultValue(delim, iParamsEnd);
            }
        }

        /// <summary>
        /// After parsing the template and creating the StrFormat and Subtokens, it checks if the format has a default value.
        /// </summary>
        /// <param name="delim">The token delims</param>
        /// <param name="iParamsEnd">The end of the parameters, all default values should be after this</param>
        private void RecognizeDefaultValue(string delim, int iParamsEnd)
        {
            if (iParamsEnd < 0)
            {
                iParamsEnd = 0;
            }

            // The lookbehind skips an '=' that has a '|' anywhere before it, so "[script|call=1]"
            // has no default value. When nothing matches, Index is 0, which points at the opening
            // delimiter, so the '=' check below rejects it.
            int iEqualSymbol = defaultValueDelimiterMatcher.Match(StrFormat, iParamsEnd).Groups[1].Index;
            if (iEqualSymbol < 0 || iEqualSymbol >= StrFormat.Length)
                return;

            // if there is an equal symbol, we have a default value
            if (StrFormat[iEqualSymbol] == '=')
            {
                // For example, "[name='x']" gives DefaultValue "x" and StrFormat "[name]". TrimEnd
                // removes every trailing closing delimiter, not just one.
                DefaultValue = StrFormat.Substring(iEqualSymbol + 1).TrimEnd(delim[1]);
                StrFormat = StrFormat.Substring(0, iEqualSymbol) + delim[1];
                if (IsQuoted(DefaultValue))
                {
                    DefaultValue = DefaultValue.Substring(1, DefaultValue.Length - 2);
                }
            }
        }

        /// <summary>
        /// Determines whether value is surrounded by apostrophes or quotes.
        /// </summary>
        /// <param name="value">The value to be checked</param>
        /// <returns>True if value is quoted, otherwise false.</returns>
        private bool IsQuoted(string value)
        {
            return value.StartsWith("\"") && value.EndsWith("\"") || value.StartsWith("\'") && value.EndsWith("\'");
        }

        /// <summary>
        /// Finds the matching token bracket to a bracket
        /// </summary>
        /// <param name="strPart">The string to be checked</param>
        /// <param name="afterIndex">The index that should be after brackets (normally at token end)</param>
        /// <param name="delim">The token separators to speficfy when brackets start and end</param>
        /// <returns>-1 if not found, else the index for the matching bracket</returns>
        private int FindMatchingTokenBracket(string strPart, int afterIndex, string delim = "[]")
        {
            int openedBrackets = 0;

            // Depth counts nested opens. The first close found at depth 0 is the match, and -1
            // means the brackets are unbalanced.
            for (int i = afterIndex; i < strPart.Length; i++)
            {
                if (strPart[i] == delim[0])
                {
                    openedBrackets++;
                }
                else if (strPart[i] == delim[1])
                {
                    if (openedBrackets == 0)
                    {
                        return i;
                    }
                    openedBrackets--;
                }
            }
            return -1;
        }
    }
}
namespace SelteRo.Common.Extensions
{
    using DotNetNuke.Abstractions.Portals;
    using DotNetNuke.Entities.Portals;

    public static class PortalSettingsExtensions
    {
        public static IPortalAliasInfo GetPortalAlias(this IPortalSettings portalSettings)
        {
            // This returns null when the settings object is not a PortalSettings instance.
            return (portalSettings as PortalSettings)?.PortalAlias;
        }
    }
}

namespace SelteRo.Common.Logging
{
    using System;
    using System.Collections;
    using System.Data;
    using DotNetNuke.Instrumentation;

    /// <summary>
    /// Implements a logging strip utility for every module.
    /// </summary>
    public class Logger : TypedLogger<Unused>
    {
    }
}
