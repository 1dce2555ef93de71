/*
 * Contract that each template engine meets: RegisterIncludes adds page-level resources and Render
 * adds one view's output to a container.
 */
using System.Web.UI;

namespace SelteRo.Common.Templating.Engines
{
    public interface ITemplateEngine
    {
        void RegisterIncludes(AppInfo app, Page page);
        void Render(AppInfo app, Control container, string uniqueId, object model, TemplateDefinition template, TemplateView view, SettingsDictionary parameters = null);
    }
}
