using System.IO;
using System.Web.UI;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace SelteRo.Common.Templating.Engines
{
    /// <summary>
    /// Renders the model, XML, with the view's XSL file; the template calls the extension objects
    /// urn:tokens (XslTokens) and urn:utils (XslUtils, with the texts of the .resx file beside the
    /// XSL file).
    /// </summary>
    public class XslEngine : ITemplateEngine
    {
        public void RegisterIncludes(AppInfo app, Page page)
        {
            
        }

        public void Render(AppInfo app, Control container, string uniqueId, object model, TemplateDefinition template,
            TemplateView view, SettingsDictionary parameters = null)
        {
            var xslFile = Path.Combine(template.FolderPath, view.TemplateFile);
            var args = new XsltArgumentList();
            args.AddParam("uniqueId", "", uniqueId);
            args.AddExtensionObject("urn:tokens", new XslTokens());
            args.AddExtensionObject("urn:utils", new XslUtils(Path.ChangeExtension(xslFile, ".resx")));
            var xml = model is XNode node ? node.ToString() : model?.ToString() ?? "<root />";
            container.Controls.Add(new LiteralControl(XslSimpleTransform.Transform(xml, xslFile, args)));
        }
    }
}
