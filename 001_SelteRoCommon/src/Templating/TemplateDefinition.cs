/*
 * Builds a template from the template.config JSON in its folder. Load sets the folder path, URL
 * and app on the definition and on each of its views. Render then goes through the first view,
 * asking that view's engine for page includes, then the view's own includes, then the markup. A
 * definition needs Load first, because Render depends on the AppInfo and the links Load sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using SelteRo.Common.Config;
using SelteRo.Common.Json;
using SelteRo.Common.Templating.Engines;

namespace SelteRo.Common.Templating
{
    public class TemplateDefinition
    {
        public const string MainConfig = "template.config";

        public string Name { get; private set; }

        public string FolderName
        {
            get { return Path.GetFileName(FolderPath); }
        }

        public string FolderPath { get; private set; }

        public string Url { get; private set; }

        public AppInfo AppInfo { get; set; }
        
        public List<TemplateView> Views { get; set; }
        public List<ParameterDefinition> Configuration { get; set; }

        public void Render(Control container, string uniqueId, object model,
            SettingsDictionary templateParameters = null)
        {
            // Only the first view is ever rendered, so the config must list at least one.
            var view = Views[0];
            view.RenderEngineImpl.RegisterIncludes(AppInfo, container.Page);
            view.RegisterIncludes(container.Page);
            view.RenderEngineImpl.Render(AppInfo, container, uniqueId, model, this, view, templateParameters);
        }

        public static TemplateDefinition Load(AppInfo appInfo, string relativePath)
        {
            // With BasePath "C:\apps\x" and relativePath "/templates/list", the folder is
            // "C:\apps\x\templates\list" and Url is BaseUrl + "/templates/list". Backslashes are
            // then swapped for the platform's separator.
            var path = appInfo.BasePath + "\\" + relativePath.Replace('/', '\\').TrimStart('\\');
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            var file = Path.Combine(path, MainConfig);
            if (!File.Exists(file))
                throw new InternalException(string.Format("Template {0} does not exist", file), "Template does not exist");

            var definition = JsonUtil.Deserialize<TemplateDefinition>(File.ReadAllText(file));
            definition.AppInfo = appInfo;
            definition.FolderPath = path;
            definition.Url = appInfo.BaseUrl + "/" + relativePath.Replace('\\', '/').TrimStart('/');
            // Each view gets back-links to the app and definition, which its include resolution
            // needs.
            if (definition.Views != null)
                foreach (var view in definition.Views)
                {
                    view.AppInfo = appInfo;
                    view.TemplateDefinition = definition;
                }

            // A config without a Name takes the folder name, e.g. "list".
            if (string.IsNullOrEmpty(definition.Name)) definition.Name = Path.GetFileName(path);

            return definition;
        }
    }
}
