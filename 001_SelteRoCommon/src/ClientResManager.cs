/*
 * Registers script and stylesheet files on a WebForms Page. On a CDefault page it uses DNN's
 * client resource manager; otherwise it falls back to ClientScript includes or tags added to the
 * header. Paths starting with "~/" are rebased on the application virtual path, and non-DNN output
 * gets a "v=" query parameter from app.Build. On the DNN path, priorities come from per-request
 * counters in HttpContext.Current.Items that start at 200. Unblocking CSS needs a loadCSS helper
 * script, which is emitted once per request before the first link.
 */
using DotNetNuke.Framework;
using DotNetNuke.Web.Client;
using DotNetNuke.Web.Client.ClientResourceManagement;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace SelteRo.Common {
	/// <summary>
	/// Utility class used for registering client JS and CSS in a consistent manner for DNN 7 and 8
	/// </summary>
	public static class ClientResManager {
		/// <summary>
		/// Js function that can be used to asynchronously load a CSS
		/// </summary>
		private const string loadCSS = @"

function loadCSS(href) {
	""use strict"";
	var ss = window.document.createElement(""link"");
	var sheets = window.document.styleSheets;
	ss.rel = ""stylesheet""; ss.href = href; ss.media = ""only x"";
    document.head.appendChild(ss);
	function toggleMedia(){
		var defined;
		for (var i = 0; i < sheets.length; i++)
			if (sheets[i].href && sheets[i].href.indexOf(href) > -1)
				defined = true;
		
		if (defined) ss.media = ""all"";  
        else setTimeout(toggleMedia);
	}
	toggleMedia();
}";
		/// <summary>
		/// Angular is too heavy, lets load it at the end
		/// </summary>
		private const int AngularPriority = 110;
		/// <summary>
		/// DNNSF must be loaded at the end, after Angular all scripts are done
		/// </summary>
		private const int DnnsfPriority = 120;
		/// <summary>
		/// Each call within a request returns the next counter value, so stylesheets keep
		/// registration order: the first gets 200, the second 201. It needs a live HttpContext.
		/// </summary>
		private static int GetCssPriority(string path) {
			if (!HttpContext.Current.Items.Contains("Crm.Css"))
				HttpContext.Current.Items["Crm.Css"] = 200;

			var css = (int)HttpContext.Current.Items["Crm.Css"];
			HttpContext.Current.Items["Crm.Css"] = (css + 1);

			return css;
		}
		/// <summary>
		/// The query string is dropped before matching, so "angular.min.js?x=1" still gets the
		/// fixed Angular value.
		/// </summary>
		private static int GetJsPriority(string path) {
			string filename = System.IO.Path.GetFileName(UriUtil.DropQueryString(path));
			switch (filename) { // Here we override script load priorieties
				case "angular.min.js":
				case "angular.js": {
						return AngularPriority;
					}
				case "dnnsf.js": {
						return DnnsfPriority;
					}
			}

			// The JS counter is separate from the CSS counter, so both sequences start at 200.
			if (!HttpContext.Current.Items.Contains("Crm.Js"))
				HttpContext.Current.Items["Crm.Js"] = 200;

			var js = (int)HttpContext.Current.Items["Crm.Js"];
			HttpContext.Current.Items["Crm.Js"] = (js + 1);

			return js;
		}

		/// <summary>
		/// On a CDefault page, DNN's own jQuery library is requested. Otherwise the shared copy is
		/// added to the head under the key "jQuery".
		/// </summary>
		public static void RegisterJquery(Page page, AppInfo app) {
			if (page is CDefault) {
				DotNetNuke.Framework.JavaScriptLibraries.JavaScript.RequestRegistration(DotNetNuke.Framework.JavaScriptLibraries.CommonJs.jQuery);
				return;
			}

			RegisterHeadJs(page, app, "jQuery", $"{HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/')}/Resources/Shared/scripts/jquery/jquery.min.js");
		}
		public static void RegisterJqueryUi(Page page, AppInfo app) {
			if (page is CDefault) {
				DotNetNuke.Framework.JavaScriptLibraries.JavaScript.RequestRegistration(DotNetNuke.Framework.JavaScriptLibraries.CommonJs.jQueryUI);
				return;
			}

			RegisterHeadJs(page, app, "jQueryUI", $"{HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/')}/Resources/Shared/scripts/jquery/jquery-ui.min.js");
		}

		public static void RegisterJs(Page page, AppInfo app, string path) {
			RegisterJs(page, app, path, path);
		}
		/// <summary>
		/// Scripts go to the body provider by default; only the three file names listed are sent to
		/// the page header.
		/// </summary>
		public static void RegisterJs(Page page, AppInfo app, string id, string path) {
			string provider = ClientResManagerProviders.DnnBody;
			string filename = System.IO.Path.GetFileName(UriUtil.DropQueryString(path));
			if (filename == "angular.min.js" || filename == "dnnsf.js" || filename == "seamless.child.js") {
				provider = ClientResManagerProviders.DnnPageHeader;
			}
			RegisterJs(page, app, id, path, provider);
		}
		public static void RegisterJs(Page page, AppInfo app, string id, string path, string provider) {
			// With application path "/site", "~/x.js" becomes "/site/x.js". At the root "/",
			// trimming leaves an empty prefix, giving "/x.js".
			if (path.IndexOf("~/") == 0) {
				path = $"{HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/')}{path.Substring(1)}";
			}

			if (page is CDefault) {
				ClientResourceManager.RegisterScript(page, path, GetJsPriority(path), provider);
				return;
			}

			// A path that already has a query string gets "&": "a.js?x=1" becomes "a.js?x=1&v="
			// plus the build.
			string fullpath = $"{path}{(path.IndexOf('?') > 0 ? '&' : '?')}v={app.Build}";
			// Registration is keyed by id, so a second include with the same id is ignored.
			page.ClientScript.RegisterClientScriptInclude(typeof(Page), id, fullpath);
		}

		public static void RegisterUnblockingJs(Page page, AppInfo app, string path) {
			RegisterUnblockingJs(page, app, path, path);
		}
		public static void RegisterUnblockingJs(Page page, AppInfo app, string id, string path) {
			if (path.IndexOf("~/") == 0) {
				path = $"{HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/')}{path.Substring(1)}";
			}

			string fullpath = $"{path}{(path.IndexOf('?') > 0 ? '&' : '?')}v={app.Build}";
			// The file is fetched with jQuery.getScript once the DOM is ready, so jQuery must
			// already be on the page.
			string js = "$(function() { jQuery.getScript('" + fullpath + "'); });";
			page.ClientScript.RegisterClientScriptBlock(typeof(Page), id, js, true);
		}
		public static void RegisterUnblockingCss(Page page, AppInfo app, string path) {
			RegisterUnblockingCss(page, app, path, path);
		}
		public static void RegisterUnblockingCss(Page page, AppInfo app, string id, string path) {
			if (path.IndexOf("~/") == 0) {
				path = $"{HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/')}{path.Substring(1)}";
			}

			// A flag in Items ensures the loadCSS helper is emitted once per request.
			if (HttpContext.Current.Items["loadCSS"] == null) {
				RegisterHeadJsScript(page, app, loadCSS);
				HttpContext.Current.Items["loadCSS"] = true;
			}

			string fullpath = $"{path}{(path.IndexOf('?') > 0 ? '&' : '?')}v={app.Build}";
			// The helper adds the link with media "only x" so it does not block rendering. It then
			// polls document.styleSheets until the sheet appears and switches media to "all".
			string js = $@"loadCSS(""{fullpath}"");";
			page.ClientScript.RegisterClientScriptBlock(typeof(Page), id, js, true);
		}

		public static void RegisterHeadJs(Page page, AppInfo app, string path) {
			RegisterHeadJs(page, app, path, path);
		}
		public static void RegisterHeadJs(Page page, AppInfo app, string id, string path) {
			// This catches ids that an earlier call registered through the ClientScript fallback
			// below.
			if (page.ClientScript.IsClientScriptIncludeRegistered(id))
				return;

			if (path.IndexOf("~/") == 0) {
				path = $"{HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/')}{path.Substring(1)}";
			}
			// The tag carries an ID from the key, so a second call for the same key adds no second
			// tag to the header or placeholder.
			var control = new HtmlGenericControl("script") { ID = "RegisterHeadJs" + id.GetHashCode().ToString("X") };
			if (page.FindControl(control.ID) != null)
				return;
			control.Attributes.Add("type", "text/javascript");
			control.Attributes.Add("src", $"{path}{(path.IndexOf('?') > 0 ? '&' : '?')}v={app.Build}");
			// Placement order: the ClientDependencyHeadJs placeholder if present, then a writable
			// header, and only then a ClientScript include.
			if (page.FindControl("ClientDependencyHeadJs") is PlaceHolder hph) {
				hph.Controls.Add(control);
				return;
			}
			if (page.Header is object && !page.Header.Controls.IsReadOnly) {
				page.Header.Controls.Add(control);
				return;
			}
			page.ClientScript.RegisterClientScriptInclude(id, control.Attributes["src"]);
		}
		public static void RegisterJsScript(Page page, AppInfo app, string id, string script) {
			if (page.ClientScript.IsClientScriptBlockRegistered(id))
				return;

			page.ClientScript.RegisterClientScriptBlock(typeof(Page), id, script + ";", true);
		}
		public static void RegisterHeadJsScript(Page page, AppInfo app, string script) {
			// The key comes from the hash of the script text, so identical text passed twice
			// yields one block.
			string key = "RegisterHeadJsScript" + script.GetHashCode().ToString();

			// register script this way to avoid double Adding onclick with RegisterClientScriptBlock(script)
			// this will cause some issue with script such as DNN SearchSkinObject
			// because search button need to call OnClientSearch function before it start Do Search
			if (page.FindControl("ClientDependencyHeadJs") is PlaceHolder hph) {
				AddScriptBlockToControl(hph, key, script);
				return;
			}
			if (page.Header is object && !page.Header.Controls.IsReadOnly) {
				AddScriptBlockToControl(page.Header, key, script);
				return;
			}

			// Only this fallback checks ClientScript; the control paths above rely on
			// AddScriptBlockToControl's ID lookup to skip duplicates.
			if (page.ClientScript.IsClientScriptBlockRegistered(key))
				return;

			page.ClientScript.RegisterClientScriptBlock(page.GetType(), key, script, true);
		}

		public static void RegisterCss(Page page, AppInfo app, string path) {
			if (path.IndexOf("~/") == 0) {
				path = $"{HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/')}{path.Substring(1)}";
			}

			// The DNN path adds no version parameter; the ordering value comes from the CSS
			// counter.
			if (page is CDefault) {
				ClientResourceManager.RegisterStyleSheet(page, path, GetCssPriority(path));
				return;
			}

			// If the page has no header or it is read-only, the stylesheet is not registered at
			// all.
			if (page.Header is object && !page.Header.Controls.IsReadOnly) {
				string hkey = "dnnsfcss" + path.GetHashCode().ToString();
				if (page.Header.FindControl(hkey) != null) {
					return;
				}

				var l = new Literal() {
					Text = $@"<link href=""{path}{(path.IndexOf('?') > 0 ? '&' : '?')}v={app.Build}"" type=""text/css"" rel=""stylesheet"" />",
					ID = hkey
				};
				page.Header.Controls.Add(l);
			}
		}

		private static void AddScriptBlockToControl(Control control, string scriptKey, string scriptContent) {
			// FindControl looks up the script key as a control ID, so an existing block under that
			// ID stops a second one being added.
			if (control.FindControl(scriptKey) != null) {
				return;
			}

			var script = new HtmlGenericControl("script");
			script.Attributes.Add("type", "text/javascript");
			script.InnerHtml = scriptContent;
			script.ID = scriptKey;
			control.Controls.Add(script);
		}
	}
}
