/*
 * Stores one configured action as a table row, with its free-form parameters kept as a JSON column
 * and exposed as a dictionary, and runs it. Execute evaluates the optional token condition and
 * asks the context to build the implementation from the action definition. It then fills each
 * implementation property marked with ActionParameterAttribute by reflection and calls Init,
 * executes, and disposes it. Parameters come either from this record's stored values or, for
 * constant scope, from the definition's settings. Nested action lists become ActionEvent delegates
 * that re-read the list when fired. CleanActionLists strips deleted entries from nested lists
 * recursively.
 */
using SelteRo.Common.Logging;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using DotNetNuke.Services.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElveZa.Connectors.Services;
using static ElveZa.Ioc.RootContainer;
using ElveZa.Lib.Helpers.Json;
using ElveZa.Lib.Helpers.Types.Extensions;
using ElveZa.Lib.Helpers.Types;
using SelteRo.Common.Orm.ActiveTable;
using SelteRo.Common.TypeEx;
using ElveZa.Lists.Models;
using ElveZa.Logging;
using SelteRo.Common.Config;
using SelteRo.Common.CredentialStore;
using ElveZa.Tokens.Contracts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using System.Xml.Serialization;

namespace SelteRo.Common.Actions
{
    /// <summary>
    /// T is the concrete action record type; nested action lists are materialized as List&lt;T&gt;
    /// by GetActions.
    /// </summary>
    public abstract class ActionInfoBase<T> : ActiveTableBase<T>, IActionInfoBase where T : IActionInfoBase
    {
        /// <summary>
        /// Excluded from XML serialization; ToString and Execute both use it to identify the
        /// record.
        /// </summary>
        [PrimaryKey(true), XmlIgnore]
        public int Id { get; set; }

        [Field]
        public string Description { get; set; }

        [Field]
        public string ActionType { get; set; }

        [Field]
        public int OrderIndex { get; set; }

        /// <summary>
        /// Token expression evaluated as a boolean by Execute; null or empty means the action
        /// always runs.
        /// </summary>
        [Field]
        public string Condition { get; set; }

        /// <summary>
        /// Set by Save on every persist and hidden from both JSON serializers.
        /// </summary>
        [ScriptIgnore, JsonIgnore, Field]
        public DateTime LastModified { get; set; }

        [ScriptIgnore, JsonIgnore, Field]
        public int? LastModifiedBy { get; set; }

        /// <summary>
        /// Working copy of the parameters; it is not a table field itself and is persisted only
        /// through ActionData.
        /// </summary>
        [XmlIgnore]
        public SettingsDictionary Parameters { get; set; }

        /// <summary>
        /// The persisted form of Parameters: reading it serializes the current dictionary, and
        /// writing it replaces the dictionary wholesale.
        /// </summary>
        [JsonIgnore, ScriptIgnore, Field]
        public string ActionData
        {
            get
            {
                // Serialized on every read, so changes made to Parameters after loading are
                // included in the next Save and in ToString.
                return JsonUtil.SerializeObject(Parameters, false);
            }
            set
            {
                // Nested objects become SettingsDictionary instances and arrays become arrays.
                // DateParseHandling.None keeps date-like strings as plain strings, so a stored
                // "Date"/"Time" pair stays text for GetDateTime to parse later.
                var parameters = JsonUtil.DeserializeObject<Dictionary<string, object>>(value, new DeserializationOptions { ObjectToSettingsDictionary = true, ObjectToArray = true, DateParseHandling = DateParseHandling.None });
                // When deserialization yields null, an empty dictionary is used so later lookups
                // never run against a null Parameters.
                if (parameters != null)
                {
                    this.Parameters = new SettingsDictionary(parameters);
                }
                else
                {
                    this.Parameters = new SettingsDictionary();
                }
            }
        }

        /// <summary>
        /// Stamps local time and the current user before the base class persists the row.
        /// </summary>
        public override void Save()
        {
            this.LastModified = DateTime.Now;
            var user = ServiceLocator<IUserController, UserController>.Instance.GetCurrentUserInfo();
            // Cleared first so a save with no user, or with the anonymous id -1, records no
            // modifier instead of keeping the previous one.
            this.LastModifiedBy = null;
            if (user != null && user.UserID != -1)
            {
                this.LastModifiedBy = user.UserID;
            }
            base.Save();
        }

        public override void Delete()
        {
            base.Delete();
        }

        /// <summary>
        /// Supplied by the concrete type. It may be null; InstantiateAction then throws and
        /// RemoveDeletedParameters does nothing.
        /// </summary>
        public abstract ActionDefinition Definition { get; }

        /// <summary>
        /// Guarantees a non-null Parameters even before ActionData is assigned from storage.
        /// </summary>
        public ActionInfoBase()
        {
            this.Parameters = new SettingsDictionary();
        }

        /// <summary>
        /// Overridable way of turning a stored ActionList value into records; both event creation
        /// and IList&lt;IActionInfoBase&gt; loading go through it.
        /// </summary>
        protected virtual List<T> GetActions(SettingsDictionary parameters, string parameterId)
        {
            return parameters.GetActions<T>(parameterId);
        }

        /// <summary>
        /// Drops nested entries marked deleted from every ActionList parameter declared in the
        /// definition, rewriting each as an object array.
        /// </summary>
        void RemoveDeletedParameters()
        {
            if (this.Definition == null) return;
            foreach (var param in this.Definition.Parameters.Where(x => x.Type == "ActionList"))
            {
                // The stored list is converted to object[], and each element to a dictionary, so
                // that its IsDeleted flag can be read.
                var actions = (this.Parameters[param.Id]).To<object[]>();
                this.Parameters[param.Id] = actions.Where(x =>
                {
                    var dictAction = x.To<Dictionary<string, object>>();
                    // An entry is kept unless it has an IsDeleted key whose value converts to
                    // true.
                    return !(dictAction.ContainsKey("IsDeleted") && dictAction["IsDeleted"].ToBool());
                }).ToArray();
            }
        }

        /// <summary>
        /// Returns null both when the condition fails and when the implementation has nothing to
        /// report; callers such as the event loop treat null as "continue".
        /// </summary>
        public virtual IActionResult Execute(ActionContext context)
        {
            // Stored before the condition is evaluated, so the id is already in the context for
            // the condition and for the implementation.
            context["_CurrentActionID"] = this.Id;
            if (!string.IsNullOrEmpty(this.Condition) && !context.ApplyAllTokensAsBool(this.Condition))
            {
                return null;
            }
            // Built outside the try, so the finally block only runs once an implementation exists.
            // It is disposed only if it implements IDisposable, even when Execute throws.
            var executableAction = GetExecutableAction(context);
            try
            {
                return executableAction.Execute(context);
            }
            finally
            {
                (executableAction as IDisposable)?.Dispose();
            }

        }

        /// <summary>
        /// Order matters: the instance is created, its attributed properties are filled, and only
        /// then Init receives the definition settings and raw parameters.
        /// </summary>
        public virtual IActionImpl GetExecutableAction(ActionContext context)
        {
            var actionImpl = this.InstantiateAction(context);
            this.LoadActionParameters(context, actionImpl);
            actionImpl.Init(this.Definition.Settings, this.Parameters);
            return actionImpl;
        }

        /// <summary>
        /// A null definition means the ActionType has no registered definition, which is reported
        /// as a missing extension.
        /// </summary>
        public virtual IActionImpl InstantiateAction(ActionContext context)
        {
            if (this.Definition == null)
                throw new Exception("Action " + this.ActionType + " not found. Make sure appropriate extensions are installed.");

            return context.InstantiateAction(this.Definition, this, this.ActionType);
        }

        /// <summary>
        /// Only public properties carrying ActionParameterAttribute are filled; every other
        /// property keeps whatever the implementation set itself.
        /// </summary>
        protected virtual void LoadActionParameters(ActionContext context, IActionImpl action)
        {
            foreach (var prop in action.GetType().GetProperties().Where(x => Attribute.IsDefined(x, typeof(ActionParameterAttribute))))
            {
                LoadValue(action, prop, context);
            }
        }

        /// <summary>
        /// Binds the context and this record's Parameters, so GetPropValue can turn an ActionList
        /// parameter name into an ActionEvent with only the name.
        /// </summary>
        protected virtual Func<string, ActionEvent> GetActionEventResult(ActionContext context)
        {
            return (actionParameterName) => CreateActionEvent(context, this.Parameters, actionParameterName);
        }

        /// <summary>
        /// Overridable factory that builds an ActionEvent from a context, a parameter dictionary
        /// and the name of an ActionList parameter.
        /// </summary>
        protected virtual Func<ActionContext, SettingsDictionary, string, ActionEvent> CreateActionEvent
        {
            get
            {
                return (context, _parameters, actionParameterName) =>
               {
                   // A missing parameter yields a default ActionEvent rather than null, so
                   // implementations can always dereference it.
                   if (!_parameters.ContainsKey(actionParameterName))
                   {
                       return new ActionEvent();
                   }
                   // This snapshot only feeds ActionCount and HasActions. Firing the event reloads
                   // the list, so the counts can differ from what actually runs.
                   var actions = this.GetActions(_parameters, actionParameterName) ?? new List<T>();
                   return new ActionEvent
                   {
                       Execute = (eventContext) =>
                       {
                           //reload the actions as they might have changed between the event context was setup, and when the event itself is triggered
                           var reloadedActions = this.GetActions(_parameters, actionParameterName);
                           // No nested actions means no result.
                           if (reloadedActions == null || reloadedActions.Count == 0) return null;
                           // Nested actions run in stored order, and the first non-null processed
                           // result ends the loop. For example, with A, B and C where B returns a
                           // result, C never runs.
                           foreach (T action in reloadedActions)
                           {
                               try
                               {
                                   // Logging goes through the context captured when the event was
                                   // built, while execution uses the context passed when the event
                                   // fires.
                                   context.Log(eLogLevel.Debug, "Executing action {0}", action.ToString());
                                   // The raw result goes through HttpContextHelper.ProcessResult
                                   // with the event context, and the processed value decides
                                   // whether the loop stops.
                                   var res = HttpContextHelper.Instance.ProcessResult(action.Execute(eventContext), eventContext);
                                   context.Log(eLogLevel.Debug, "  > Done executing action {0}", action.ToString());
                                   if (res != null)
                                   {
                                       return res;
                                   }
                               }
                               catch (Exception ex)
                               {
                                   // A failure in an action implementing ICommonActionInfoBase is
                                   // returned as an ActionExceptionMessage result, which stops the
                                   // loop. Any other failure is rethrown with its original stack.
                                   if (action is ICommonActionInfoBase commonAction)
                                       return new ActionExceptionMessage
                                       {
                                           Error = ex.Message,
                                           Action = commonAction,
                                           ExceptionThrown = ex
                                       };
                                   throw;

                               }





                           }

                           // Reached only when every nested action returned a null processed
                           // result.
                           return null;
                       },
                       ActionCount = actions.Count,
                       HasActions = actions.Any()
                   };
               };
            }
        }

        /// <summary>
        /// The property info we are loading is the action property.
        /// The name of the property should match the same parameter name
        /// </summary>
        public void LoadValue(IActionImpl action, PropertyInfo prop, ActionContext context)
        {
            // Uses this record's own event factory; the overload below lets a caller supply
            // another.
            LoadValue(action, prop, context, this.GetActionEventResult(context));
        }

        /// <summary>
        /// The property info we are loading is the action property.
        /// The name of the property should match the same parameter name
        /// </summary>
        public void LoadValue(IActionImpl action, PropertyInfo prop, ActionContext context, Func<string, ActionEvent> getActionEventResult)
        {
            // Computes the value first and assigns it by reflection, so a failed lookup leaves the
            // property untouched.
            try
            {
                var value = GetPropValue(action, prop, context, getActionEventResult);

                prop.SetValue(action, value, null);
            }
            catch (Exception exc) when (!(exc is RequiredParameterException))
            {
                // Any failure except RequiredParameterException is wrapped with the property name
                // and action type. Required-parameter errors pass through unchanged so their own
                // message reaches the caller. The context may be null here.
                throw new ModuleLoadException("Failed to load the value of '" + prop.Name + "' property for action '" + this.ActionType + "'.", exc, context?.Module);
            }

        }

        /// <summary>
        /// Resolves the value for one implementation property, falling back to type defaults when
        /// the definition does not declare the parameter.
        /// </summary>
        protected virtual object GetPropValue(IActionImpl action, PropertyInfo prop, ActionContext context, Func<string, ActionEvent> getActionEventResult)
        {
            // A property typed as IActionInfoBase receives this record itself, without consulting
            // the attribute or the definition.
            if (prop.PropertyType == typeof(IActionInfoBase))
            {
                return this;
            }

            // Precondition: the property carries ActionParameterAttribute, as LoadActionParameters
            // ensures, because attr is dereferenced immediately.
            var attr = (ActionParameterAttribute)prop.GetCustomAttributes(false).FirstOrDefault(x => x is ActionParameterAttribute);
            // The attribute's Name overrides the property name; the definition lookup that follows
            // is case-insensitive.
            var parameterName = attr.Name ?? prop.Name;
            var parameterDef = GetParameterDefinition(parameterName);
            if (parameterDef == null)
            {
                // Return immediately as the parameter name does not exist.
                return GetDefaultPropValue(action, prop);
            }

            // Reads from this record's own Parameters; the overload is protected so callers can
            // supply another dictionary.
            return GetPropValue(prop, attr, parameterDef, Parameters, context, getActionEventResult);
        }



        /// <summary>
        /// Instance and Any scopes read the stored parameters, while other scopes read constants
        /// from Definition.Settings. Property types are tested in order and the first match wins,
        /// so a type matching an earlier test never reaches the later ones.
        /// </summary>
        protected object GetPropValue(PropertyInfo prop, ActionParameterAttribute attr, ParameterDefinition parameterDef, SettingsDictionary parameters, ActionContext context, Func<string, ActionEvent> getActionEventResult)
        {
            var parameterName = parameterDef.Id;
            if (attr.Scope == eActionParameterScope.Instance || attr.Scope == eActionParameterScope.Any)
            {
                // Only a stored dictionary with both Date and Time keys takes this path; any other
                // DateTime value falls through to the generic cast at the end.
                if (prop.PropertyType == typeof(DateTime) && IsDateAndTimeDictionary(parameters, parameterName))
                {
                    return parameters.GetDateTime(parameterName);
                }
                if (prop.PropertyType == typeof(string))
                {
                    // Strings go through field resolution, token replacement and the required
                    // check in GetValue.
                    return GetValue(attr, context, parameters, parameterName);
                }
                // A missing int becomes -1. A present but non-numeric value throws only when the
                // parameter is required; otherwise it also becomes -1. For example, "abc" gives
                // -1, while "42" gives 42.
                if (prop.PropertyType == typeof(int))
                {
                    if (parameters.ContainsKey(parameterName))
                    {
                        var strVal = GetValue(attr, context, parameters, parameterName);
                        // A null result signals that the text could not be converted to an int.
                        var val = strVal.Cast<int?>(null);
                        if (val == null)
                        {
                            ThrowForRequiredParameter(context, attr, parameterName, null, $"Could not convert the value to int. (received value: {strVal})");
                        }
                        return val ?? -1;
                    }
                    return -1;
                }
                // Matches any type assignable to IList<KeyValuePair<string,string>>. Definitions
                // typed NameValueCollection (compared case-insensitively) use the dedicated
                // reader; a missing value gives an empty list.
                if (typeof(IList<KeyValuePair<string, string>>).IsAssignableFrom(prop.PropertyType))
                {
                    if (parameters.ContainsKey(parameterName))
                    {
                        if (parameterDef.Type.Equals("NameValueCollection", StringComparison.OrdinalIgnoreCase))
                        {
                            return parameters.GetListOfKeyValuePairsFromNameValueCollection<string>(parameterName);
                        }
                        else
                        {
                            return parameters.GetListOfKeyValuePairs<string>(parameterName);
                        }
                    }
                    return new List<KeyValuePair<string, string>>();
                }
                // A NameValueCollection definition with SupportsOrdering is rejected here, because
                // the dictionary target cannot keep order; the message points to the list type
                // instead.
                if (typeof(IDictionary<string, string>).IsAssignableFrom(prop.PropertyType))
                {
                    if (parameters.ContainsKey(parameterName))
                    {
                        if (parameterDef.Type.Equals("NameValueCollection", StringComparison.OrdinalIgnoreCase))
                        {
                            if (parameterDef.Settings.GetValue<bool>("SupportsOrdering", false)) throw new NotSupportedException("Ordering is not supported with the current type. Please use the IList<KeyValuePair<string,string>> instead");
                            return parameters.GetDictionaryFromNameValueCollection<string>(parameterName);
                        }
                        else
                        {
                            return parameters.GetDictionary<string>(parameterName);
                        }


                    }
                    return new Dictionary<string, string>();
                }
                // Same split as the string dictionary above, but without the ordering check.
                if (typeof(IDictionary<string, object>).IsAssignableFrom(prop.PropertyType))
                {
                    if (parameters.ContainsKey(parameterName))
                    {
                        if (parameterDef.Type.Equals("NameValueCollection", StringComparison.OrdinalIgnoreCase))
                        {
                            return parameters.GetDictionaryFromNameValueCollection<object>(parameterName);
                        }
                        else
                        {
                            return parameters.GetDictionary<object>(parameterName);
                        }

                    }
                    return new Dictionary<string, object>();
                }
                // The missing-key case is handled by the event factory, which returns an empty
                // ActionEvent.
                if (prop.PropertyType == typeof(ActionEvent))
                {
                    return getActionEventResult(parameterName);
                }
                // Exact type match only, so a property declared as List<IActionInfoBase> does not
                // take this branch.
                if (prop.PropertyType == typeof(IList<IActionInfoBase>))
                {
                    if (parameters.ContainsKey(parameterName))
                    {
                        // The records are re-exposed through the interface; a null result from
                        // GetActions becomes an empty list.
                        return this.GetActions(parameters, parameterName)?.Cast<IActionInfoBase>().ToList() ?? new List<IActionInfoBase>();
                    }
                    return new List<IActionInfoBase>();
                }
                // GetListItems accepts ListItem objects or Text/Value/Filter dictionaries.
                if (prop.PropertyType == typeof(IList<ListItem>))
                {
                    if (parameters.ContainsKey(parameterName))
                    {
                        return this.GetListItems(parameters, parameterName);
                    }
                    return new List<ListItem>();
                }
                // For a field selector, a stored name found in DataStore returns that DataStore
                // entry itself. Otherwise the stored text is wrapped in a new ContextField, with
                // tokens applied first when the value is an expression. For example, "Email"
                // present in DataStore returns DataStore["Email"].
                if (prop.PropertyType == typeof(ContextField))
                {
                    if (!parameters.ContainsKey(parameterName)) return new ContextField();
                    var field = parameters.GetValue<string>(parameterName, "");
                    var isExpression = parameters.IsExpression(parameterName);
                    if (IsField(attr, parameterName))
                    {
                        // A blank, non-expression field selection returns an empty ContextField
                        // without looking anything up.
                        if (!isExpression && field.IsNullOrWhitespace()) return new ContextField();
                        if (context.DataStore.ContainsKey(field))
                        {
                            return context.DataStore[field];
                        }
                    }
                    // Also reached when a field name is absent from DataStore, so an unmatched
                    // name is wrapped as literal text.
                    if (isExpression)
                    {
                        field = context.ApplyAllTokens(field);
                    }
                    return new ContextField()
                    {
                        ValueObj = field
                    };
                }
                // The stored value is cast into a fresh ListOfItems instance.
                if (prop.PropertyType == typeof(ListOfItems))
                {
                    if (parameters.ContainsKey(parameterName))
                    {
                        return parameters[parameterName].Cast(new ListOfItems());
                    }
                    return new ListOfItems();
                }
                // Credentials are built by a factory resolved from the root container from the
                // stored dictionary.
                if (prop.PropertyType == typeof(ActionCredentials))
                {
                    if (parameterDef == null) return prop.PropertyType.New();
                    // Credentials class has it's own parsing strategy, so we will get the value from the parameter definition.

                    var parameterDict = parameters.GetValue<Dictionary<string, object>>(parameterName, null);
                    var credentialsFactory = ServiceResolver.Invoke().Resolve<IActionCredentialsFactory>(false);
                    // A missing or non-dictionary value gives null here, unlike the empty
                    // instances other types receive.
                    if (parameterDict == null) return null;
                    return credentialsFactory.LoadFromDictionary(context, parameterDict);
                }
                // A "List" definition (case-insensitive) ignores the property type. Each item is
                // converted with ToString, an empty list fails the required check, and with
                // ApplyTokens each item is token-replaced separately.
                if (parameterDef.Type.Equals("List", StringComparison.OrdinalIgnoreCase))
                {
                    var val = parameters.GetListValue<object>(parameterName, new List<object>());

                    var list = val.Select(item => item.ToString()).ToList();

                    if (!list.Any())
                    {
                        ThrowForRequiredParameter(context, attr, parameterName, null);
                    }

                    if (list.Any() && attr.ApplyTokens)
                    {
                        list = list.Select(item => context.ApplyAllTokens(item)).ToList();
                    }

                    return list;
                }
                else
                {
                    // Generic path: the processed string is cast to the property type, with a new
                    // instance as the fallback when the cast fails.
                    if (parameters.ContainsKey(parameterName))
                    {
                        return GetValue(attr, context, parameters, parameterName)
                        .Cast(prop.PropertyType, prop.PropertyType.New());
                    }
                    else
                    {
                        // When nothing is stored, the definition's default is read from its
                        // "default" entry and cast the same way.
                        if (parameterDef.DefaultValue != null && parameterDef.DefaultValue.ContainsKey("default"))
                        {
                            return parameterDef.DefaultValue["default"]
                                .Cast(prop.PropertyType, prop.PropertyType.New());
                        }
                    }
                }
                // Reached when nothing is stored and the definition has no default.
                return prop.PropertyType.New();
            }
            else
            {
                // Generic Constant value defined in an action definition.
                if (prop.PropertyType == typeof(string))
                {
                    // Constant scope reads Definition.Settings by the definition's Id; a missing
                    // string setting becomes "".
                    if (Definition.Settings.ContainsKey(parameterName))
                    {
                        var val = Definition.Settings[parameterName].ToStringOrDefault("");
                        if (attr.ApplyTokens)
                        {
                            // The extra tokenizer resolves a token name to the DataStore entry's
                            // ToString, and returns null when the name is not in DataStore.
                            var token_params = new TokenParameters(context)
                            {
                                Context = attr.TokenContext,
                                FnTokenize = new List<Func<TokenDefinition, object>>()
                                {
                                            (token) =>
                                            {
                                                if(context.DataStore.ContainsKey(token.Name))
                                                    return context.DataStore[token.Name].ToString();
                                                return null;
                                            }
                                }
                            };
                            val = context.ApplyAllTokens(val, token_params);
                        }
                        return val;
                    }
                    return "";
                }
                else
                {
                    // Non-string constants are cast to the property type with a new-instance
                    // fallback; when absent, a new instance is returned.
                    if (Definition.Settings.ContainsKey(parameterName))
                    {
                        return Definition.Settings[parameterName]
                            .Cast(prop.PropertyType, prop.PropertyType.New());
                    }
                }
                return prop.PropertyType.New();
            }
        }

        /// <summary>
        /// A missing name gives null, but GetPropValue checks for the key before calling this.
        /// Elements that are neither ListItem nor a dictionary abort the load with an exception
        /// naming the element type.
        /// </summary>
        IList<ListItem> GetListItems(SettingsDictionary parameters, string name)
        {
            if (!parameters.ContainsKey(name)) return null;
            List<ListItem> res = new List<ListItem>();
            var arr = parameters.GetValue<ArrayList>(name, new ArrayList());
            foreach (var item in arr)
            {
                if (item is ListItem li)
                {
                    res.Add(li);
                    continue;
                }

                if (item is Dictionary<string, object> dict)
                {
                    // Absent keys become empty strings, so a partial dictionary still produces a
                    // ListItem.
                    ListItem newLi = new ListItem
                    {
                        Text = dict.ContainsKey("Text") ? dict["Text"].ToStringOrDefault("") : "",
                        Value = dict.ContainsKey("Value") ? dict["Value"].ToStringOrDefault("") : "",
                        Filter = dict.ContainsKey("Filter") ? dict["Filter"].ToStringOrDefault("") : ""
                    };
                    res.Add(newLi);
                    continue;

                }

                throw new Exception("Could not convert from '" + item.GetType().FullName + "' to ListItem.");
            }
            return res;
        }

        /// <summary>
        /// Used when the definition does not declare the parameter at all. Whatever the
        /// implementation already holds is kept, and null is replaced by a type-specific empty
        /// value. A non-nullable value type such as int comes back from GetValue boxed and
        /// non-null, so it keeps its current value.
        /// </summary>
        private object GetDefaultPropValue(IActionImpl action, PropertyInfo prop)
        {
            var val = prop.GetValue(action, null);
            if (val != null) return val;

            if (prop.PropertyType == typeof(string)) return "";
            if (prop.PropertyType == typeof(int)) return -1;
            if (prop.PropertyType == typeof(DateTime)) return DateTime.MinValue;
            if (typeof(IDictionary<string, string>).IsAssignableFrom(prop.PropertyType)) return new Dictionary<string, string>();
            if (typeof(IDictionary<string, object>).IsAssignableFrom(prop.PropertyType)) return new Dictionary<string, object>();
            if (prop.PropertyType == typeof(ActionEvent)) return new ActionEvent();
            if (prop.PropertyType == typeof(IList<IActionInfoBase>)) return new List<IActionInfoBase>();
            if (prop.PropertyType == typeof(IList<ListItem>)) return new List<ListItem>();
            if (prop.PropertyType == typeof(ContextField)) return new ContextField();
            if (prop.PropertyType == typeof(ListOfItems)) return new ListOfItems();
            if (prop.PropertyType == typeof(ActionCredentials)) return prop.PropertyType.New();
            // Any type assignable to IList<string> gets an empty List<string>.
            if (typeof(IList<string>).IsAssignableFrom(prop.PropertyType)) return new List<string>();


            return prop.PropertyType.New();
        }

        /// <summary>
        /// True only when the stored value is a Dictionary&lt;string, object&gt; containing both a
        /// Date and a Time key.
        /// </summary>
        private bool IsDateAndTimeDictionary(SettingsDictionary parameters, string name)
        {
            if (!parameters.ContainsKey(name))
            {
                return false;
            }
            var val = parameters[name] as Dictionary<string, object>;
            if (val == null) return false;
            return val.ContainsKey("Date") && val.ContainsKey("Time");
        }

        /// <summary>
        /// Order: field resolution in ParseValue, then output-token trimming or token replacement,
        /// then the required check. Output tokens return early and skip both later steps. For
        /// example, " [Result] " becomes "Result", and "[[x]]" becomes "x".
        /// </summary>
        protected string GetValue(ActionParameterAttribute attr, ActionContext context, SettingsDictionary parameters, string parameterName)
        {
            var val = ParseValue(attr, context, parameters, parameterName);
            if (attr.IsOutputToken)
            {
                return val?.Trim('[', ']', ' ');
            }

            // Empty values are not token-processed, so the required check sees them unchanged.
            if (attr.ApplyTokens && !string.IsNullOrEmpty(val))
            {
                var token_params = new TokenParameters(context)
                {
                    Context = attr.TokenContext,
                    FnTokenize = new List<Func<TokenDefinition, object>>()
                    {
                                (token) =>
                                {
                                    if(context.DataStore.ContainsKey(token.Name))
                                        return context.DataStore[token.Name].ToString();
                                    return null;
                                }
                    }
                };
                val = context.ApplyAllTokens(val, token_params);
            }
            // The check runs after replacement, so a value that becomes empty once tokens are
            // applied fails just like a missing one.
            ThrowForRequiredParameter(context, attr, parameterName, val);
            return val;
        }

        /// <summary>
        /// Throws only for required parameters whose value is null or empty. A custom
        /// RequiredMessage takes precedence; otherwise the exception is built from the parameter
        /// name.
        /// </summary>
        void ThrowForRequiredParameter(ActionContext context, ActionParameterAttribute attr, string parameterName, string parameterValue, string additionalMessage = null)
        {
            if (attr.IsRequired && string.IsNullOrEmpty(parameterValue))
            {
                if (!attr.RequiredMessage.IsNullOrEmpty())
                {
                    throw new RequiredParameterException(attr.RequiredMessage, context.Module, ActionType, additionalMessage, null);
                }
                else
                {
                    throw new RequiredParameterException(context.Module, ActionType, parameterName, additionalMessage, null);
                }
            }
        }

        /// <summary>
        /// Returns the raw stored string, or for field selectors the DataStore value it names. A
        /// missing key gives "".
        /// </summary>
        private string ParseValue(ActionParameterAttribute attr, ActionContext context, SettingsDictionary parameters, string parameterName)
        {
            if (!parameters.ContainsKey(parameterName))
            {
                return "";
            }
            var val = parameters.GetValue<string>(parameterName, "");
            if (IsField(attr, parameterName))
            {
                // A blank, non-expression selection returns "" before any DataStore lookup.
                if (!parameters.IsExpression(parameterName) && string.IsNullOrWhiteSpace(val)) return "";
                //for storing in the form fields
                if (context.DataStore.ContainsKey($"{val}:PortalPath"))
                {
                    // The ":PortalPath" entry is preferred. The following lookup then uses the
                    // replaced text, so "Photo" with "Photo:PortalPath" set to "photo-path" next
                    // tries DataStore["photo-path"].
                    val = context.DataStore[$"{val}:PortalPath"].ToStringOrDefault("");
                }

                if (context.DataStore.ContainsKey(val))
                {
                    val = context.DataStore[val].ToStringOrDefault("");
                }
            }
            return val;
        }


        /// <summary>
        /// Case-insensitive match on Id; returns null when the definition does not declare the
        /// name.
        /// </summary>
        protected ParameterDefinition GetParameterDefinition(string parameterName)
        {
            return Definition.Parameters.FirstOrDefault(p => string.Equals(p.Id, parameterName, StringComparison.OrdinalIgnoreCase));

        }

        /// <summary>
        /// Same lookup over the definition's outputs instead of its parameters.
        /// </summary>
        protected ParameterDefinition GetOutputDefinition(string parameterName)
        {
            return Definition.Output.FirstOrDefault(p => string.Equals(p.Id, parameterName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A true attribute flag always wins. Otherwise the definition type must be exactly
        /// "FieldSelect", compared case-sensitively unlike the other type checks.
        /// </summary>
        public bool IsField(ActionParameterAttribute attr, string parameterName)
        {
            if (attr.IsField) return attr.IsField;
            var paramDef = GetParameterDefinition(parameterName);
            if (paramDef == null) return false;
            return paramDef.Type == "FieldSelect";
        }

        /// <summary>
        /// Recursively removes deleted entries from every ActionList parameter and normalizes each
        /// list to object[]. A null dictionary or definition list is a no-op, which also ends the
        /// recursion when the callback finds no definitions.
        /// </summary>
        public void CleanActionLists(SettingsDictionary _parameters, List<ParameterDefinition> _paramDefs, Func<string, List<ParameterDefinition>> _recursiveParamDefs)
        {
            if (_parameters == null) return;
            if (_paramDefs == null) return;
            // Replacements are collected and applied after the loop, so _parameters is not
            // modified while it is being enumerated.
            Dictionary<string, object> newValues = new Dictionary<string, object>();
            // Id and Type must match exactly (case-sensitive) for a parameter to be treated as an
            // action list.
            foreach (var par in _parameters.Where(param => _paramDefs.Any(p => p.Id == param.Key && p.Type == "ActionList")))
            {
                // Arrays, ArrayLists and List<object> are accepted. Any other value, such as a
                // string, becomes an empty array and is written back that way.
                object[] actions = par.Value as object[] ?? new object[] { };
                if (par.Value is ArrayList)
                {
                    actions = (par.Value as ArrayList).ToArray();
                }
                else if (par.Value is List<object>)
                {
                    actions = (par.Value as List<object>).ToArray();
                }

                for (int i = 0; i < actions.Length; i++)
                {
                    //old Code, will still work, but these are later deleted 

                    if (actions[i] is IActionInfoBase actionInfo)
                    {
                        //set deleted actions to null
                        if (actionInfo.IsDeleted)
                            actions[i] = null;

                        // Typed records are dropped if deleted and otherwise kept as they are,
                        // without recursing into their parameters.
                        continue;
                    }
                    //Generic Actions
                    if (!(actions[i] is Dictionary<string, object> actionDict))
                    {
                        // Null elements also end up here, since null is not a dictionary.
                        throw new InternalException("Failed to clean sub action list (eg. OnError) for an action.");
                    }

                    // Only a boxed bool true counts as deleted here; a string "true" does not.
                    if ((actionDict.ContainsKey("IsDeleted") ? actionDict["IsDeleted"] : false) is bool isDeleted &&
                        isDeleted)
                    {
                        actions[i] = null;
                        continue;
                    }

                    //active rules will not clean their parameters, then we need to do it.
                    var actionDictParams = new SettingsDictionary((actions[i] as Dictionary<string, object>)["Parameters"] as Dictionary<string, object>);

                    // Each dictionary entry must have Parameters and ActionType keys. The
                    // ActionType picks the nested definitions used for the recursive clean, and
                    // the cleaned SettingsDictionary replaces the entry's Parameters.
                    var actionName = actionDict["ActionType"].ToString();
                    var actionDictDef = _recursiveParamDefs(actionName);
                    CleanActionLists(actionDictParams, actionDictDef, _recursiveParamDefs);

                    (actions[i] as Dictionary<string, object>)["Parameters"] = actionDictParams;
                }

                //remove nulls
                actions = actions.Where(p => p != null).ToArray();
                //Save it to parameters
                newValues[par.Key] = actions;
            }

            // Writes back the cleaned, null-free arrays, replacing the original values.
            foreach (var newVal in newValues)
            {
                _parameters[newVal.Key] = newVal.Value;
            }
        }


        /// <summary>
        /// Produces "ActionType #Id: json", for example MyAction #12: {"To":"x"}; the event loop
        /// logs actions in this form.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} #{1}: {2}", this.ActionType, this.Id, this.ActionData);
        }
    }
}
