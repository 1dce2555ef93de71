/*
 * One view of a template as read from template.config: its engine type name, template file, entry
 * point and client includes. RegisterIncludes adds each include to the page, as CSS by extension
 * and otherwise as script. App-rooted and absolute URLs pass through unchanged. Others have their
 * bracket tokens replaced, are prefixed with the template folder's URL when relative, and get the
 * app build as a version query.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using SelteRo.Common.Templating.Engines;

namespace SelteRo.Common.Templating
{
    public class TemplateView
    {
        /// <summary>
        /// The back-references are set by TemplateDefinition.Load and kept out of serialization.
        /// </summary>
        [ScriptIgnore]
        public AppInfo AppInfo { get; set; }

        [ScriptIgnore]
        public TemplateDefinition TemplateDefinition { get; set; }

        public string RenderEngine { get; set; }
        public IList<string> Includes { get; set; }
        public string TemplateFile { get; set; }
        public string EntryPoint { get; set; }
        
        [ScriptIgnore]
        public ITemplateEngine RenderEngineImpl
        {
            get { return ReflectionUtil.CreateInstance<ITemplateEngine>(RenderEngine); }
        }

        public void RegisterIncludes(Page page)
        {
            // Includes must be set; a view with no includes needs an empty list.
            foreach (var inc in Includes)
            {
                if (inc.EndsWith(".css", System.StringComparison.OrdinalIgnoreCase))
                    ClientResManager.RegisterCss(page, AppInfo, ResolveIncludeUrl(inc));
                else
                    ClientResManager.RegisterJs(page, AppInfo, ResolveIncludeUrl(inc));
            }
        }

        private string ResolveIncludeUrl(string url)
        {
            if (url.IndexOf("~/") == 0)
            {
                // With the app at "/site", "~/js/a.js" gives "/site/js/a.js"; at the root "/" it
                // gives "/js/a.js".
                return (HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/') + url.Substring(1));
            }
            if (url[0] == '/' || url.IndexOf("http://") == 0 || url.IndexOf("https://") == 0)
            {
                return url;
            }
            url = TokenUtil.Tokenize(url, Tokenize, null, "[]");
            if (UriUtil.IsRelativeToCurrentFolder(url))
                url = TemplateDefinition.Url + "/" + url;
            // "js/app.js" becomes the template Url + "/js/app.js?v=" + Build, so a new build
            // changes every such URL.
            return url + "?v=" + AppInfo.Build;
        }

        private string Tokenize(string tokenName)
        {
            // Token names match without their brackets and ignoring case, so [SharedUrl] and
            // [sharedurl] both resolve. Any other token is returned as received.
            switch (tokenName.Trim('[', ']').ToLower())
            {
                case "sharedurl":
                    return AppInfo.BaseUrl + "/static";
                case "sharedfolder":
                    return AppInfo.BasePath + "\\static";
            }

            return tokenName;
        }
    }
}
