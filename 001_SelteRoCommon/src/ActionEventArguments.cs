/*
 * Carries the data of one action event: product, user, portal, module, tab and action ids copied
 * from an ActionContext, plus a copy of the context's data store in Data. The constructors mark
 * the event as coming from a field (FieldId set, ActionId reset) or from an action (the action
 * serialized into ActionData). Merge later overwrites Data entries with ContextField wrappers, and
 * GetConvertedDataStore turns JSON token values back into typed objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common.Actions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelteRo.Common
{
	public class ActionEventArguments
	{
		/// <summary>
		/// Product code
		/// </summary>
		public string ProductCode { get; set; }

		/// <summary>
		/// ActionId being ran
		/// </summary>
		public int ActionId { get; set; } = -1;

		/// <summary>
		/// Name of event fired
		/// </summary>
		public string ActionEventName { get; set; }

		public int UserId { get; set; } = -1;
		public int PortalId { get; set; } = -1;
		public int ModuleId { get; set; } = -1;
		public int TabId { get; set; } = -1;
		public bool ExecuteDone { get; set; } = true;
		public Dictionary<string, object> Data { get; set; }
		/// <summary>
		/// A missing key reads as null. A set wraps the value in a ContextField named by the key,
		/// so reading it back returns the wrapper, not the raw value. The parameterless constructor
		/// leaves Data unassigned, so it must be set before the indexer is used.
		/// </summary>
		public virtual object this[string key] {
			get => (!Data.TryGetValue(key, out var result)) ? null : result;
			set => Data[key] = new ContextField() { Name = key, ValueObj = value };
		}

		public bool IsFieldEvent { get; private set; }
		public string ActionData { get; set; }
		public string FieldId { get; private set; }
		public bool FinalRedirect { get; set; }

		public ActionEventArguments() {
		}
		public ActionEventArguments(ActionContext context) {
			ProductCode = context.AppInfo.Code;
			UserId = context.User?.UserID ?? -1;
			PortalId = context.PortalSettings?.PortalId ?? -1;
			ModuleId = context.Module?.ModuleID ?? -1;
			TabId = context.Page?.TabID ?? -1;
			// The action id is read from the "_CurrentActionID" store entry through
			// Convert.ToInt32; when the entry is absent it stays -1.
			ActionId = context.DataStore.ContainsKey("_CurrentActionID") ? Convert.ToInt32(context["_CurrentActionID"]) : -1;
			FinalRedirect = false;

			// The store's entries are copied into a new dictionary, so later changes to Data do
			// not add keys to the context's store.
			Data = context.DataStore?.ToDictionary(x => x.Key, x => (object)x.Value)
				?? new Dictionary<string, object>();
		}
		/// <summary>
		/// A null fieldId throws after the base constructor has already run.
		/// </summary>
		public ActionEventArguments(string fieldId, ActionContext context) : this(context) {
			FieldId = fieldId ?? throw new ArgumentNullException(nameof(fieldId));
			IsFieldEvent = true;
			ActionId = -1;
		}

		/// <summary>
		/// ActionId is reset to -1 because the running action is carried as JSON in ActionData.
		/// </summary>
		public ActionEventArguments(IActionInfoBase action, ActionContext context) : this(context) {
			ActionId = -1;
			this.ActionData = ElveZa.Lib.Helpers.Json.JsonUtil.SerializeObject(action, false);
		}

		/// <summary>
		/// Every store key overwrites any existing Data entry with a ContextField whose value is
		/// resolved through context.GetValue. On a failure, entries merged before it stay, and the
		/// error is rethrown wrapped.
		/// </summary>
		public void Merge(ActionContext context) {
			try
			{
				foreach (var key in context.DataStore.Keys)
				{
					Data[key] = new ContextField() { Id = key, Name = key, ValueObj = context.GetValue(context.DataStore[key]) }	;
				}
			} catch (Exception exc)
			{
				throw new Exception("Failed to merge the ActionContext data into the ActionEventArguments", exc);
			}
		}

		public static ActionEventArguments EventOriginatingFromField(string fieldId, ActionContext context) {
			return new ActionEventArguments(fieldId, context);
		}
		public static ActionEventArguments EventOriginatingFromAction(ActionContext context) {
			return new ActionEventArguments(context);
		}

		public Dictionary<string, object> GetConvertedDataStore() {
			// JSON token values with a ValueObj become a ContextField, other objects a dictionary.
			// If conversion fails or yields null, the raw value is kept.
			return Data.ToDictionary(kvp => kvp.Key, kvp => {
				JToken token = kvp.Value as JToken;
				if (token != null) {
					try {
						// A token that cannot be converted, such as an array, throws inside the
						// try and falls through to the raw value.
						object objRet = token["ValueObj"] != null ? token.ToObject<ContextField>() : null;
						if (objRet == null) {
							objRet = token.ToObject<Dictionary<string, object>>();
						}
						if (objRet != null)
							return objRet;
					} catch { }
				}

				return kvp.Value;
			});
		}
	}
}
