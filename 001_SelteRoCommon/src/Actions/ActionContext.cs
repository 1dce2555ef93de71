/*
 * Holds the state shared by a chain of actions. That state is a case-insensitive DataStore of
 * named ContextFields plus the DNN user, portal, page and module, taken from the current request
 * or from ActionEventArguments. Callers merge data in and fork child contexts, which receive the
 * parent's fields without overwriting their own and share its Entities dictionary. Tokens resolve
 * through ApplyAllTokens, which layers special-context, ISO and DataStore lookups onto TokenUtil.
 * InstantiateAction creates action implementations by type name and caches per-definition license
 * results. CreateActionEvent wraps configured actions into an ActionEvent that runs them in order
 * until one yields a result, and failures can be routed through BaseGetResultOrThrowException.
 */
using SelteRo.Common.Dnn;
using SelteRo.Common.Logging;
using ElveZa.Application.Licensing.Services;
using ElveZa.Ioc;
using ElveZa.Lists.Models;
using ElveZa.Lib.Helpers.Json;
using ElveZa.Lib.Helpers.Caching.Services;
using ElveZa.Lib.Helpers;
using ElveZa.Licensing;
using ElveZa.Licensing.Model;
using ElveZa.Logging;
using ElveZa.Logging.Services;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lists.Services;
using ElveZa.Tokens.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.UI;
using SelteRo.Common.Actions.Enums;
using DotNetNuke.Abstractions.Portals;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Tokens;

namespace SelteRo.Common.Actions
{
    /// <summary>
    /// Serves DNN property access through GetProperty and tokenizing through the ApplyTokens
    /// family; its logging and completion members are empty virtual hooks for subclasses to fill.
    /// </summary>
    public class ActionContext : IPropertyAccess, ITokenizer, ISimpleLogger
    {
        /// <summary>
        /// Both services are resolved in the parameterless constructor and used only by
        /// InstantiateAction.
        /// </summary>
        private readonly ILicensingService licensingService;
        private readonly ICacheService cacheService;

        public AppInfo AppInfo { get; set; }
        /// <summary>
        /// Each fork gets its own copy of this set, so ids added in a child do not reach the
        /// parent.
        /// </summary>
        public HashSet<int> Users { get; set; }

        /// <summary>
        /// The parameterless constructor creates this with OrdinalIgnoreCase, so "Email" and
        /// "email" address the same field.
        /// </summary>
        public IDictionary<string, ContextField> DataStore { get; set; }

        public virtual object this[string key]
        {
            get
            {
                // A missing key yields null rather than throwing.
                return !DataStore.ContainsKey(key) ? null : DataStore[key].ValueObj;
            }

            set
            {
                // A ContextField replaces the entry outright. Any other value updates the existing
                // field's ValueObj in place, keeping its other properties, or creates a new field
                // named by the key. Example: this["x"] = 5 on an empty store creates field "x"; a
                // later this["x"] = "a" changes that same object.
                var field = value as ContextField;
                if (field != null)
                {
                    DataStore[key] = field;
                    return;
                }

                if (DataStore.ContainsKey(key))
                {
                    DataStore[key].ValueObj = value;
                }
                else
                {
                    DataStore[key] = new ContextField { Name = key, ValueObj = value };
                }
            }
        }

        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        public virtual void ExpandTokens()
        {
        }

        public string DefaultEntity { get; set; }

        public UserInfo User { get; set; }
        public IPortalSettings PortalSettings { get; set; }

        [Obsolete("Use property PortalSettings of type IPortalSettings instead.")]
        public PortalSettings Portal
        {
            // Returns null when PortalSettings holds an IPortalSettings that is not the concrete
            // PortalSettings class.
            get
            {
                return PortalSettings as PortalSettings;
            }
            set
            {
                PortalSettings = value;
            }
        }

        public TabInfo Page { get; set; }
        public ModuleInfo Module { get; set; }

        public Control Container { get; set; }
        public ContextEntity CurrentEntity { get; set; }

        public SpecialContext SpecialContext { get; set; }

        public bool IsDebug { get; set; }

        /// <summary>
        /// FnLog defaults to a no-op; OnError defaults to logging through DNN's Exceptions and
        /// returning no result.
        /// </summary>
        public LoggerAction FnLog { get; set; }
        public Func<IActionInfoBase, Exception, IActionResult> OnError { get; set; }
        
        public SettingsDictionary Settings { get; set; }

        private Exception _CurrentException;

        public Exception CurrentException
        {
            get
            {
                return _CurrentException;
            }
            // Mirrors the exception into four DataStore entries so tokens can reference it.
            // Setting null removes all four, and a non-null value writes them through the indexer,
            // updating any existing fields in place.
            set
            {
                _CurrentException = value;
                if (value == null)
                {
                    DataStore.Remove("Exception");
                    DataStore.Remove("ExceptionType");
                    DataStore.Remove("ExceptionMessage");
                    DataStore.Remove("ExceptionStack");
                    return;
                }

                this["Exception"] = value.FlattenException();
                this["ExceptionType"] = value.GetType().ToString();
                this["ExceptionMessage"] = value.Message;
                this["ExceptionStack"] = value.StackTrace;
            }
        }

        public CacheLevel Cacheability
        {
            // Always reports notCacheable, so DNN token replacement is told not to cache values
            // read from this context.
            get
            {
                return CacheLevel.notCacheable;
            }
        }

        public string CurrentEntityListName { get; set; }
        /// <summary>
        /// Shared by reference with every fork, so entity collections added in a child are visible
        /// to the parent.
        /// </summary>
        public IDictionary<string, ContextCollection> Entities { get; set; } = new Dictionary<string, ContextCollection>(); 

        /// <summary>
        /// Captured from the thread's culture when the context is constructed.
        /// </summary>
        public CultureInfo Culture { get; set; } = CultureInfo.CurrentCulture;

        /// <summary>
        /// Seeds the context from the current request: current user, current portal settings and
        /// current page. Module stays null until set.
        /// </summary>
        public ActionContext()
        {
            SpecialContext = SpecialContext.None;
            Entities = new Dictionary<string, ContextCollection>();
            DataStore = new Dictionary<string, ContextField>(StringComparer.OrdinalIgnoreCase);
            User = ServiceLocator<IUserController, UserController>.Instance.GetCurrentUserInfo();
            PortalSettings = ServiceLocator<IPortalController, PortalController>.Instance.GetCurrentSettings();
            Page = TabController.CurrentPage;
            Settings = new SettingsDictionary();
            Users = new HashSet<int>();

            FnLog = (level, message, parameters) => { };
            OnError = (action, ex) =>
            {
                Exceptions.LogException(ex);
                return null;
            };

            licensingService = RootContainer.ServiceResolver().Resolve<ILicensingService>(false);
            cacheService = RootContainer.ServiceResolver().Resolve<ICacheService>(false);
        }

        /// <summary>
        /// Replaces the request defaults with values from the event arguments. The portal is always
        /// taken from args, while -1 for UserId, ModuleId or TabId leaves the request-derived value
        /// from this().
        /// </summary>
        public ActionContext(ActionEventArguments args) : this()
        {
            AppInfo = new AppInfo { Code = args.ProductCode };
            PortalSettings = new PortalSettings(args.PortalId);
            if (args.UserId != -1)
            {
                User = ServiceLocator<IUserController, UserController>.Instance.GetUser(args.PortalId, args.UserId);
            }

            if (args.ModuleId != -1)
            {
                Module = ServiceLocator<IModuleController, ModuleController>.Instance.GetModule(args.ModuleId, args.TabId, false);
            }

            if (args.TabId != -1)
            {
                Page = ServiceLocator<ITabController, TabController>.Instance.GetTab(args.TabId, args.PortalId, false);
            }

            // The single-argument call binds to the form-data Merge, which skips keys starting
            // with an underscore.
            Merge(args.GetConvertedDataStore());

            // Written directly after the merge because Merge would drop an underscore key.
            DataStore["_CurrentActionID"] = new ContextField { Id = "_CurrentActionID", Name = "_CurrentActionID", ValueObj = args.ActionId };
        }

        public ActionContext(ActionEventArguments args, bool overrideCurrentPortalSettings) : this(args)
        {
            // Stores the settings in HttpContext.Current.Items["PortalSettings"], where DNN looks
            // up the request's portal settings, so later DNN calls see the event's portal. This
            // needs a live HttpContext.
            if (overrideCurrentPortalSettings)
            {
                /* Dnn 7.0 error fix:  Is not able to load portalsettings with
                    * PortalAliasInfo bound to the browser request url portal.  Instead the 
                    * portal alias needs to be reloaded contrained to the portal id.
                    */
                var portalSettings = new PortalSettings(args.PortalId);
                if (portalSettings.PortalAlias == null)
                {
                    portalSettings.PortalAlias = PortalControllerEx.GetCurrentPortalAliasInfo(portalSettings.PortalId);
                }
                HttpContext.Current.Items["PortalSettings"] = portalSettings;
            }
        }

        /// <summary>
        /// Null or empty input is a no-op. With overwrite false, keys already present win. Field
        /// objects are assigned by reference, so both dictionaries then hold the same ContextField
        /// instances.
        /// </summary>
        public void Merge(IDictionary<string, ContextField> fields, bool overwrite)
        {
            if (null == fields || fields.Count == 0)
            {
                return;
            }

            foreach (var k in fields.Keys)
            {
                if (!overwrite && DataStore.ContainsKey(k))
                {
                    continue;
                }

                DataStore[k] = fields[k];
            }
        }

        /// <summary>
        /// Copies form data as new string-valued fields. Keys beginning with "_" are skipped except
        /// "_reportkey" in any case. A failure, including a null dictionary or a bad value, is
        /// rethrown wrapped with its cause.
        /// </summary>
        public void Merge(Dictionary<string, object> data)
        {
            try
            {
                foreach (var k in data.Keys)
                {
                    if (k.StartsWith("_") && ! k.Equals("_reportkey", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    DataStore[k] = new ContextField { Id = k, Name = k, ValueObj = GetValue(data[k]) };
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to merge the form data", ex);
            }
        }

        /// <summary>
        /// Lets callers build a context of a specific subtype and then fill it from this one
        /// without overwriting fields the new context already has.
        /// </summary>
        public virtual T Fork<T>(Func<T> factory) where T : ActionContext
        {
            var c = factory();
            return MergedForkedContext(c);
        }

        /// <summary>
        /// MemberwiseClone keeps the runtime type, so this returns null unless T is that type or
        /// one of its bases.
        /// </summary>
        public virtual T Fork<T>() where T : ActionContext
        {
            return Fork() as T;
        }

        /// <summary>
        /// The shallow clone shares User, Settings, delegates and other references with the parent.
        /// It gets a fresh DataStore and no current entity before the parent's fields are merged
        /// in.
        /// </summary>
        public virtual ActionContext Fork()
        {
            var c = MemberwiseClone() as ActionContext;
            c.DataStore = new Dictionary<string, ContextField>(StringComparer.OrdinalIgnoreCase);
            c.CurrentEntity = null;
            c.CurrentEntityListName = null;
            c.Users = new HashSet<int>();
            return MergedForkedContext(c);
        }

        /// <summary>
        /// Fields are copied without overwrite and share ContextField instances. A fork writing
        /// this["k"] for an inherited key therefore updates the parent's value too, while new keys
        /// stay local.
        /// </summary>
        private T MergedForkedContext<T>(T forkedContext) where T : ActionContext
        {
            forkedContext.Merge(DataStore, false);
            forkedContext.Entities = Entities;
            forkedContext.Users = new HashSet<int>(Users);
            return forkedContext;
        }

        // Needed because JSON does not deserialize by generics, which is a serious issue.
        public string GetValue(object item)
        {
            var dItem = item as Dictionary<string, object>;
            if (null != dItem)
            {
                return dItem["ValueObj"]?.ToString();
            }

            var field = item as ContextField;
            if (null != field)
            {
                return field.ValueObj?.ToString();
            }

            try
            {
                return JsonUtil.DeserializeObject<ContextField>(item.ToString()).ValueObj?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A cached unlicensed result for def.Id throws before any instance is created. A cached
        /// licensed result does not skip the check; every FeatureLock instance is checked again and
        /// its cache entry refreshed.
        /// </summary>
        public virtual IActionImpl InstantiateAction(ActionDefinition def, IActionInfoBase actionInfoBase, string actionType)
        {
            // The license token changes the hashcode, so we need to include it in the cache dependency.        
            var licenseToken = this.licensingService.GetCacheKey();
            var cacheKey = def.CacheKey + ".Features";            

            var cachedItemsFeatures = cacheService.GetOrCreateDictionaryCache<string, FeatureItem>(
                cacheKey, () => null);
            if ((cachedItemsFeatures ?? new Dictionary<string, FeatureItem>()).
                TryGetValue(def.Id, out var itemCheckCacheLicencing) && !itemCheckCacheLicencing.IsLicensed)
            {
                ILicensingServiceExtensions.ThrowNotLicensed(itemCheckCacheLicencing.Feature);
            }

            IActionImpl result;
            // A client action type that loads but does not implement IClientActionImpl makes
            // CreateInstance return null; Type.GetType tells that apart from a type that cannot be
            // found.
            if (def.IsClientAction)
            {
                result = ReflectionUtil.CreateInstance<IClientActionImpl>(def.TypeStr);
                if (result == null && Type.GetType(def.TypeStr) != null)
                {
                    throw new Exception("Action '"+actionType+"' is marked as client action but does not implement the proper interface.");
                }
            }
            else
            {
                result = ReflectionUtil.CreateInstance<IActionImpl>(def.TypeStr);
            }

            if (result == null)
            {
                throw new Exception("Action " + actionType + " could not be instantiated. Make sure appropriate extensions are installed.");
            }

            if (result is FeatureLock featureLock)
            {
                var feature = featureLock.GetFeature(actionInfoBase);
                var isLicensed = ILicensingServiceExtensions.IsFeatureLicensed(licensingService.GetLicenseFeatures(), feature);
                // The entry depends on def.CacheKey and the license token, so it is dropped when
                // either changes.
                cacheService.CreateOrUpdateDictionaryCache(cacheKey, def.Id, () =>
                            new FeatureItem(isLicensed, feature),
                            () => new Dictionary<string, FeatureItem>(),
                            def.CacheKey, licenseToken);

                if (!isLicensed)
                {
                    ILicensingServiceExtensions.ThrowNotLicensed(feature);
                }
            }

            return result;
        }

        /// <summary>
        /// Adds a resolver for names starting with SpecialContext.TokenNamespace. It returns true
        /// only when the rest of the name equals the current SpecialContext's string form, and null
        /// for other names.
        /// </summary>
        private TokenParameters GetTokenParameters(TokenParameters tParams = null)
        {
            tParams = tParams ?? new TokenParameters(this);
            tParams.FnTokenize.Add(token =>
            {
                if (token.Name.StartsWith(SpecialContext.TokenNamespace, StringComparison.OrdinalIgnoreCase))
                {
                    return token.Name.Substring(SpecialContext.TokenNamespace.Length) == (string)SpecialContext;
                }

                return null;
            });

            return tParams;
        }

        public string ApplyTokens(string content)
        {
            return ApplyAllTokens(content);
        }

        public string ApplyAllTokens(string input, ModuleInfo module = null)
        {
            return ApplyAllTokens(input, GetTokenParameters(new TokenParameters(this)
            {
                Module = module ?? Module
            }));
        }

        /// <summary>
        /// This mutates the passed parameters, appending the DataStore resolver to their FnTokenize
        /// list. In the Iso context a field named token+":ISO" is preferred over the plain field.
        /// </summary>
        public string ApplyAllTokens(string input, TokenParameters tokenParameters)
        {
            tokenParameters = GetTokenParameters(tokenParameters);
            tokenParameters.FnTokenize.Add(token =>
            {
                ContextField specialField;
                if (tokenParameters.Context == TokenUtil.eTokenContext.Iso &&
                    DataStore.TryGetValue(token.Name + ":ISO", out specialField))
                {
                    return specialField.ToString();
                }

                ContextField field;
                if (DataStore.TryGetValue(token.Name, out field))
                {
                    return field.ToString();
                }

                // For an unknown token, content without a colon gives the DefaultValue or else the
                // raw Content, so plain unknown tokens stay visible. Content with a colon gives
                // null.
                return token.Content.IndexOf(':') == -1
                    ? (string.IsNullOrEmpty(token.DefaultValue) ? token.Content : token.DefaultValue)
                    : (string) null;
            });

            return TokenUtil.Tokenize(input, tokenParameters);
        }

        /// <summary>
        /// Empty input evaluates to true. The initializer replaces FnTokenize with a DataStore-only
        /// resolver, and GetTokenParameters then adds the special-context one; missing keys resolve
        /// to null.
        /// </summary>
        public bool ApplyAllTokensAsBool(string input, ModuleInfo module = null)
        {
            if (string.IsNullOrEmpty(input)) return true;
            return TokenUtil.EvaluateTokenExpression(input, GetTokenParameters(new TokenParameters(this)
            {
                Module = module ?? Module,
                FnTokenize = new List<Func<TokenDefinition, object>>
                {
                    (token =>
                    {
                        if (!DataStore.ContainsKey(token.Name))
                        {
                            return null;
                        }

                        return DataStore[token.Name].ToString();
                    })
                }
            }));
        }

        /// <summary>
        /// Same resolution as ApplyAllTokens, but with the Sql token context handed to TokenUtil.
        /// </summary>
        public string ApplyAllTokensEncodeSql(string input)
        {
            return ApplyAllTokens(input, GetTokenParameters(new TokenParameters(this)
            {
                Context = TokenUtil.eTokenContext.Sql
            }));
        }

        /// <summary>
        /// Takes a snapshot of the keys first because assigning values while enumerating a
        /// Dictionary's Keys throws InvalidOperationException.
        /// </summary>
        public void ApplyAllTokensDictionaryValues(IDictionary<string, string> dic)
        {
            if (dic == null || dic.Count <= 0)
            {
                return;
            }

            foreach (var k in new List<string>(dic.Keys))
            {
                dic[k] = ApplyAllTokens(dic[k]);
            }
        }

        /// <summary>
        /// Builds bare parameters from the context's DNN objects only; none of this context's
        /// resolvers or DataStore fields are attached.
        /// </summary>
        public TokenParameters GetDefaultTokenizeParameters(TokenUtil.eTokenContext tokenizationContext)
        {
            return new TokenParameters
            {
                Module = Module,
                User = User,
                PortalSettings = PortalSettings,
                Page = Page,
                AppInfo = AppInfo,
                ApplyDnnTokens = true,
                ApplyMyTokens = true,
                Context = tokenizationContext
            };
        }

        public void ExpandListItemTokens(ListItem item, string title)
        {
            // Each key/value the list service produces is written through the indexer, updating
            // existing fields in place.
            RootContainer.ServiceResolver().Resolve<IListService>(false).ExpandTokens(item, title, (key, value) => this[key] = value);
        }

        /// <summary>
        /// The first item's Settings keys define the columns. Each column joins all items' values
        /// with commas, with an empty string for null items or missing keys. Example: title
        /// "Colors" with items {Name:"Red"} and {Name:"Blue"} sets this["Colors:Name"] =
        /// "Red,Blue". Keys found only on later items are ignored.
        /// </summary>
        public void ExpandListItemTokens(List<ListItem> items, string title)
        {
            if (null == items || items.Count < 1)
            {
                return;
            }

            var first = items.FirstOrDefault();
            if (null == first || null == first.Settings)
            {
                return;
            }

            foreach (var k in first.Settings.Keys)
            {
                var list = new List<string>();
                foreach (var i in items)
                {
                    if (null == i || null == i.Settings)
                    {
                        list.Add("");
                        continue;
                    }

                    var val = i.Settings.TryGetValue(k, out var s) ? s.ToString() : "";
                    list.Add(val);
                }

                this[title + ":" + k] = string.Join(",", list.ToArray());
            }
        }

        /// <summary>
        /// Keys already present are kept. The entry is stored under prefix+key while the field's
        /// Name stays unprefixed: prefix "qs:" and key "id" give DataStore["qs:id"] with Name "id".
        /// </summary>
        public void LoadData(NameValueCollection data, string prefix = "")
        {
            foreach (string k in data)
            {
                if (DataStore.ContainsKey(prefix + k))
                {
                    continue;
                }
                DataStore[prefix + k] = new ContextField { Name = k, ValueObj = data[k] };
            }
        }

        /// <summary>
        /// No-op in this class; subclasses supply output.
        /// </summary>
        public virtual void Log(eLogLevel level, string message)
        {
        }

        public virtual void Log(eLogLevel level, string format, params object[] args)
        {
        }

        public virtual void Log(eLogLevel level, Func<string> lazyMessage)
        {
            // The message is built immediately, and a null delegate passes a null message.
            Log(level, lazyMessage?.Invoke());
        }

        /// <summary>
        /// Empty completion hooks for subclasses.
        /// </summary>
        public virtual void Done(IActionResult result)
        {
        }

        public virtual void Done(IActionResult result, bool ignoreRedirect)
        {
        }

        public bool IsActionOnMultiFileParameter()
        {
            // True only when the field holds a non-empty string; other value types count as false.
            return !string.IsNullOrEmpty(this["MultiFileCurrentFieldName"] as string);
        }

        public string GetValueByFieldType(string fieldType)
        {
            // Returns the first match in dictionary enumeration order. With no match, the default
            // pair has a null Value and an empty string is returned.
            var element = DataStore.FirstOrDefault(e => e.Value.IsFieldOfType(fieldType));
            if (element.Value == null)
            {
                return string.Empty;
            }

            return element.Value.ValueObj.ToStringOrDefault("");
        }

        public string GetFieldType(string fieldId)
        {
            // Linear case-insensitive scan, returning "" when the field is absent or reports no
            // type.
            return DataStore.FirstOrDefault(f => f.Key.Equals(fieldId, StringComparison.OrdinalIgnoreCase)).Value?.GetFieldType() ?? "";
        }

        /// <summary>
        /// Accepts a name with a default, such as City="Paris", which looks up City and falls back
        /// to Paris. An unresolved name without a default returns "[City]" so it stays visible. A
        /// leading "=" is not split, and the format, culture, user and scope arguments are ignored.
        /// </summary>
        public string GetProperty(string propertyName, string format, CultureInfo formatProvider, UserInfo accessingUser, Scope accessLevel, ref bool propertyNotFound)
        {
            string defaultValue = null;
            if (propertyName.IndexOf("=") > 0)
            {
                defaultValue = propertyName.Substring(propertyName.IndexOf("=") + 1).Trim().Trim('"', '\'');
                propertyName = propertyName.Substring(0, propertyName.IndexOf("=")).Trim();
            }

            if (DataStore.ContainsKey(propertyName))
            {
                return DataStore[propertyName].ToString();
            }

            if (defaultValue != null)
            {
                return defaultValue;
            }

            return "[" + propertyName + "]";
        }

        /// <summary>
        /// The base throws; product-specific subclasses override this and use the generic helper
        /// below.
        /// </summary>
        public virtual ActionEvent CreateActionEvent(SettingsDictionary parameters, string actionParameterName)
        {
            throw new NotSupportedException("Feature not supported in the current product.");
        }

        protected virtual ActionEvent CreateActionEvent<T>(SettingsDictionary parameters, string actionParameterName, Func<Dictionary<string, object>, T> instantiateActionType = null) where T : IActionInfoBase
        {
            // A missing parameter yields an ActionEvent that does nothing and reports no actions.
            if (!parameters.ContainsKey(actionParameterName))
            {
                return new ActionEvent();
            }

            List<T> GetActions()
            {
                if (instantiateActionType == null)
                {
                    return parameters.GetActions<T>(actionParameterName) ?? new List<T>();
                }

                return parameters.GetActions(actionParameterName, instantiateActionType) ?? new List<T>();
            }

            IActionResult ExecuteEvent(ActionContext eventContext)
            {
                // Actions are read again on every Execute call, so the counts below come from
                // creation time while execution uses the parameters as they are then.
                var listActions = GetActions();
                if (listActions == null || listActions.Count == 0)
                {
                    return null;
                }

                foreach (var action in listActions)
                {
                    try
                    {
                        Log(eLogLevel.DEBUG, "Executing action {0}", action.ToString());
                        // Each result passes through HttpContextHelper.ProcessResult; the first
                        // non-null result stops the loop.
                        var res = HttpContextHelper.Instance.ProcessResult(action.Execute(eventContext), eventContext);
                        Log(eLogLevel.DEBUG, "  > Done executing action {0}", action.ToString());
                        if (null != res)
                        {
                            return res;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only actions implementing ICommonActionInfoBase turn an exception into
                        // an ActionExceptionMessage result; others rethrow it to the caller.
                        if (action is ICommonActionInfoBase actionInfoBase)
                        {
                            return new ActionExceptionMessage
                            {
                                Error = ex.Message,
                                Action = actionInfoBase,
                                ExceptionThrown = ex
                            };
                        }

                        throw;
                    }
                }

                return null;
            }

            var actions = GetActions();
            return new ActionEvent
            {
                Execute = ExecuteEvent,
                ActionCount = actions.Count,
                HasActions = actions.Any()
            };
        }

        /// <summary>
        /// Details are shown when debugging or when the user is in the Administrators role; the
        /// second overload adds an explicit flag.
        /// </summary>
        public IActionResult GetResultOrThrowException(IList<IActionInfoBase> onError, Exception ex)
            => BaseGetResultOrThrowException(onError, ex, this.IsDebug || (User?.IsInRole("Administrators") ?? false));

        public IActionResult GetResultOrThrowException(IList<IActionInfoBase> onError, Exception ex, bool showToUsers)
            => BaseGetResultOrThrowException(onError, ex, this.IsDebug || showToUsers || (User?.IsInRole("Administrators") ?? false));

        private IActionResult BaseGetResultOrThrowException(IList<IActionInfoBase> onError, Exception ex, bool showToUsers)
        {
            // Error actions run in order against this context, and the first non-null result is
            // returned with the exception swallowed.
            if (onError != null && onError.Count > 0)
            {
                foreach (var error in onError)
                {
                    var res = error.Execute(this);
                    if (null != res)
                    {
                        return res;
                    }
                }
            }

            this.Log(eLogLevel.ERROR, ex.FlattenException());
            if (showToUsers)
            {
                //Just rethrow the exception and let it show up in the HTML
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                return null;
            }

            // Otherwise a generic exception without the original as inner exception is thrown,
            // keeping details off the page.
            throw new Exception("There was an error. Please contact the administrator or check logs for more info.");
        }
    }

    /// <summary>
    /// Default state does nothing: Execute returns null with zero actions, which is what
    /// CreateActionEvent returns when the parameter is missing.
    /// </summary>
    public class ActionEvent
    {
        public ActionEvent()
        {
            Execute = _ => null;
            ActionCount = 0;
            HasActions = false;
        }

        public Func<ActionContext, IActionResult> Execute { get; set; }
        public int ActionCount { get; set; }
        public bool HasActions { get; set; }
    }

}
