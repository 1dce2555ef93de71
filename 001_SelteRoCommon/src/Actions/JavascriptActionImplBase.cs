/*
 * Base for actions that run configured JavaScript. Init loads the code either from a file, read
 * through a shared cache, or directly from the JavaScriptCode setting. Execute wraps the code in
 * an immediately invoked function whose local 'context' variable holds the JSON-serialized
 * ClientContext. Subclasses fill ClientContext in PopulateClientContext, which runs on every
 * execution before serialization.
 */
using Newtonsoft.Json;
using ElveZa.Ioc;
using ElveZa.Lib.Helpers.Caching.Services;
using ElveZa.Lib.Helpers.Json;
using ElveZa.Lib.Helpers.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelteRo.Common.Actions
{
    public abstract class JavascriptActionImplBase : IActionImpl
    {
        /// <summary>
        /// {0} receives the JSON context and {1} the script; doubled braces produce literal braces,
        /// giving e.g. "(function() { var context = {...}; ... })();".
        /// </summary>
        private const string ExecutableFunction = "(function() {{ \nvar context = {0};\n{1}\n}})();\n";

        protected string _javaScriptCode;

        protected SettingsDictionary ClientContext { get; set; }

        protected abstract void PopulateClientContext(ActionContext context);

        protected virtual string CacheKey { get => "SelteRo.Actions.JavaScriptFiles"; }

        public virtual void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
        {
            if (actionTypeSettings.ContainsKey("JavaScriptFile"))
            {
                // The file path is relative to DesktopModules/SelteRo under the application root.
                this._javaScriptCode = this.GetJSCodeFromFile(System.IO.Path.Combine(DotNetNuke.Common.Globals.ApplicationMapPath, "DesktopModules/SelteRo", actionTypeSettings["JavaScriptFile"]));
            }
            else
            {
                this._javaScriptCode = actionTypeSettings["JavaScriptCode"];
            }
        }

        public virtual IActionResult Execute(ActionContext context)
        {
            return new ExecuteJavascript
            {
                JsCode = ComputeExecutableJsCode(context)
            };
        }

        protected string ComputeExecutableJsCode(ActionContext context)
        {
            // Must run first so that ClientContext reflects the current action context before it
            // is serialized.
            this.PopulateClientContext(context);

            string jsonData = JsonUtil.SerializeObject(this.ClientContext, false);
            return string.Format(JavascriptActionImplBase.ExecutableFunction, jsonData, this._javaScriptCode);
        }

        private string GetJSCodeFromFile(string filePath)
        {
            ICacheService cache = RootContainer.ServiceResolver().Resolve<ICacheService>(false);

            // The update callback adds the file's text to a case-insensitive path-to-code
            // dictionary shared by all scripts under CacheKey; it returns null when the path is
            // already present or the file does not exist.
            var cacheData = cache.CreateOrUpdateItem<IDictionary<string, string>>(CacheKey,
                                old =>
                                {
                                    var item = new CacheItem<IDictionary<string, string>>();
                                    item.Item = old;
                                    if (old == null)
                                        item.Item = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                                    if (item.Item.ContainsKey(filePath))
                                        return null;

                                    if (System.IO.File.Exists(filePath))
                                    {
                                        item.Item[filePath] = System.IO.File.ReadAllText(filePath);
                                    }
                                    else
                                        return null;

                                    // Ties the cached dictionary to every file path it holds and
                                    // to the cache root key.
                                    item.Deps = new CacheDependency(item.Item.Keys.ToArray(), new[] { cache.RootCacheKey });
                                    return item;
                                });

            // The lookup ignores case; a path with no entry yields the default pair, so the
            // returned code is null.
            var jsFile = cacheData.FirstOrDefault(kvp => kvp.Key.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            return jsFile.Value;
        }
    }
}
