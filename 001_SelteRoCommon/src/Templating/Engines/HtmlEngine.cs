/*
 * Fills an HTML template file with values from the model's public properties and the template
 * parameters, and adds the result to the container as literal markup. It registers no client
 * includes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI;

namespace SelteRo.Common.Templating.Engines
{
    /// <summary>
    /// Renders the view's HTML file with its [Name] tokens replaced by the template parameters and
    /// the model's properties.
    /// </summary>
    public class HtmlEngine : ITemplateEngine
    {
        public void RegisterIncludes(AppInfo app, Page page)
        {
            
        }

        public void Render(AppInfo app, Control container, string uniqueId, object model, TemplateDefinition template, TemplateView view, SettingsDictionary parameters = null)
        {
            // Keys ignore case and later sources overwrite earlier ones. A model property named
            // UniqueId replaces the id, and a parameter replaces either.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { ["UniqueId"] = uniqueId };
            foreach (var property in model?.GetType().GetProperties() ?? Enumerable.Empty<System.Reflection.PropertyInfo>())
                values[property.Name] = property.GetValue(model);
            foreach (var parameter in parameters ?? new SettingsDictionary())
                values[parameter.Key] = parameter.Value;

            // The template file is read from disk again on every render.
            var html = File.ReadAllText(Path.Combine(template.FolderPath, view.TemplateFile));
            container.Controls.Add(new LiteralControl(TokenUtil.TokenizeWithCollection(html, values, TokenUtil.eTokenContext.Plain, false)));
        }
    }
}
