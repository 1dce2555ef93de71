using System.Web.UI;

namespace SelteRo.Common.Templating.Engines
{
    /// <summary>
    /// Both members are empty, so selecting this engine produces no output.
    /// </summary>
    public class HtmlEngine : ITemplateEngine
    {
        public void RegisterIncludes(AppInfo app, Page page)
        {
            
        }

        public void Render(AppInfo app, Control container, string uniqueId, object model, TemplateDefinition template, TemplateView view, SettingsDictionary paremeters = null)
        {
            
        }
    }
}
