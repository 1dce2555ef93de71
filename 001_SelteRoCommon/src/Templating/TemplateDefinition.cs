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

        /// <summary>
        /// Only the first view is rendered; an empty or null Views list throws here.
        /// </summary>
        public void Render(Control container, string uniqueId, object model,
            SettingsDictionary templateParameters = null)
        {
            var tv = Views[0];
            // Engine-wide scripts are registered before the view's own includes, so view scripts
            // can rely on them being on the page.
            tv.RenderEngineImpl.RegisterIncludes(AppInfo, container.Page);
            tv.RegisterIncludes(container.Page);
            tv.RenderEngineImpl.Render(AppInfo, container, uniqueId, model, this, tv, templateParameters);
        }

        public static TemplateDefinition Load(AppInfo appInfo, string relativePath)
        {
            // Mixed slashes are normalised to backslashes and a leading one is dropped, so "/a/b"
            // and "a\b" both give BasePath\a\b.
            var path = appInfo.BasePath + "\\" + relativePath.Replace('/', '\\').TrimStart('\\');
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            var file = Path.Combine(path, MainConfig);
            if (!File.Exists(file))
                throw new InternalException(string.Format("Template {0} does not exist", file), "Template does not exist");

            // FolderPath, Url and AppInfo are set after deserialisation, overriding anything the
            // config file holds for them.
            var td = JsonUtil.Deserialize<TemplateDefinition>(File.ReadAllText(file));
            td.AppInfo = appInfo;
            td.FolderPath = path;
            // The same relative path is turned into forward slashes for the URL, e.g. "a\b" gives
            // BaseUrl/a/b.
            td.Url = appInfo.BaseUrl + "/" + relativePath.Replace('\\', '/').TrimStart('/');
            // Views need the back references set here before RegisterIncludes or Render can
            // resolve URLs.
            if (td.Views != null)
                foreach (var tv in td.Views)
                {
                    tv.AppInfo = appInfo;
                    tv.TemplateDefinition = td;
                }

            // Without a name in the config, the folder name serves as the template name.
            if (string.IsNullOrEmpty(td.Name)) td.Name = Path.GetFileName(path);

            return td;
        }
    }
}
