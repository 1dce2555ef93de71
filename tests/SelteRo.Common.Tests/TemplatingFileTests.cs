/*
 * Exercises template folders, portal XML files, directory copying and lookups, file renaming and
 * LESS compilation, and asserts the exact text or values each call yields. The template test
 * writes one JSON config per folder under a fresh temporary base path. It loads each folder as a
 * definition and renders it into a placeholder that sits inside a page. It then reads back the
 * literal output, the client resources recorded in the page items, and the script controls and
 * blocks the render added.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.FileSystem;
using SelteRo.Common.Actions;
using SelteRo.Common.dotLess;
using SelteRo.Common.IO;
using SelteRo.Common.Templating;
using SelteRo.XmlAddon;
using Xunit;

namespace SelteRo.Common.Tests
{
    public class TemplatingFileTests
    {
        /// <summary>
        /// The name is a GUID in "N" format (32 hex digits, no dashes), so every call yields an
        /// empty folder that no other test or run shares.
        /// </summary>
        private static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "selte-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Creates missing parent folders first, because File.WriteAllText throws
        /// DirectoryNotFoundException otherwise; an existing file is overwritten.
        /// </summary>
        private static void Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// Joins the Text of LiteralControl children only, in child order; other child controls are
        /// skipped, which is why the Angular case reads InnerHtml directly.
        /// </summary>
        private static string Rendered(Control container) => string.Concat(container.Controls.OfType<LiteralControl>().Select(c => c.Text));

        [Fact]
        public void TemplateFolder_ReadIntoADefinitionAndRenderedByEachEngine()
        {
            SiteRequest.Start();
            var app = new AppInfo { BasePath = TempFolder(), BaseUrl = "/DesktopModules/Shop", Build = "3" };
            // {0} and {1} are filled with string.Replace rather than string.Format, since Format
            // would reject the JSON's literal braces.
            var views = "[{ \"RenderEngine\": \"SelteRo.Common.Templating.Engines.{0}, SelteRo.Common\", \"TemplateFile\": \"{1}\", \"EntryPoint\": \"productList\", \"Includes\": [\"style.css\", \"[SharedUrl]/lib.js\"] }]";
            // Card's config has no Name, so its definition is expected to take the folder name
            // "Card".
            Write(Path.Combine(app.BasePath, "Templates", "Card", TemplateDefinition.MainConfig), "{ \"Views\": " + views.Replace("{0}", "HtmlEngine").Replace("{1}", "card.html") + " }");
            // Title and Price come from the model object, Note from the settings dictionary, and
            // Currency has no value, so its default after '=' gives "EUR".
            Write(Path.Combine(app.BasePath, "Templates", "Card", "card.html"), "<b>[Title]</b> [Price] [Currency=EUR] [Note]");
            Write(Path.Combine(app.BasePath, "Templates", "List", TemplateDefinition.MainConfig), "{ \"Name\": \"Product list\", \"Views\": " + views.Replace("{0}", "XslEngine").Replace("{1}", "list.xsl") + " }");
            // Localize and Tokenize are reached through the urn:utils and urn:tokens extension
            // namespaces. exclude-result-prefixes keeps those declarations off the output ul, and
            // uniqueId receives the id passed to Render.
            Write(Path.Combine(app.BasePath, "Templates", "List", "list.xsl"),
                "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:utils=\"urn:utils\" xmlns:tokens=\"urn:tokens\" exclude-result-prefixes=\"utils tokens\">" +
                "<xsl:output method=\"html\" omit-xml-declaration=\"yes\" /><xsl:param name=\"uniqueId\" />" +
                "<xsl:template match=\"/\"><ul id=\"{$uniqueId}\"><xsl:for-each select=\"//p\"><li><xsl:value-of select=\"utils:Localize(@label)\" /></li></xsl:for-each>" +
                "<li><xsl:value-of select=\"tokens:Tokenize('[Portal:PortalName]')\" /></li></ul></xsl:template></xsl:stylesheet>");
            // Only "shoe" has an entry; the expected output shows that the unmatched "hat" label
            // comes back as its key unchanged.
            Write(Path.Combine(app.BasePath, "Templates", "List", "list.resx"), "<root><data name=\"shoe\"><value>Shoe</value></data></root>");
            // No grid.html is written: the Angular output asserted below carries only the
            // template's URL.
            Write(Path.Combine(app.BasePath, "Templates", "Grid", TemplateDefinition.MainConfig), "{ \"Views\": " + views.Replace("{0}", "AngularEngine").Replace("{1}", "grid.html") + " }");

            // Load accepts a leading slash here, backslashes for List and no leading slash for
            // Grid, and the Url joins BaseUrl and the folder with forward slashes.
            var card = TemplateDefinition.Load(app, "/Templates/Card");
            Assert.Equal(("Card", "/DesktopModules/Shop/Templates/Card"), (card.Name, card.Url));
            var page = new DotNetNuke.Framework.CDefault();
            // The head placeholder's ID is what the Angular render looks for: its first child is
            // read below as the script tag.
            var head = new PlaceHolder { ID = "ClientDependencyHeadJs" };
            var container = new PlaceHolder();
            page.Controls.Add(head);
            page.Controls.Add(container);
            // The container is attached to the page before Render so that the include list can be
            // stored in page.Items and script blocks registered on ClientScript.
            card.Render(container, "c1", new { Title = "Shoe", Price = 20 }, new SettingsDictionary { ["Note"] = "new" });
            Assert.Equal("<b>Shoe</b> 20 EUR new", Rendered(container));
            // Each include is recorded as provider|priority|url with "?v=" plus Build. style.css
            // resolves under the template's URL for the header provider. [SharedUrl] becomes
            // BaseUrl + "/static" for the body provider.
            Assert.Equal(new[] { "DnnPageHeaderProvider|200|/DesktopModules/Shop/Templates/Card/style.css?v=3", "DnnBodyProvider|200|/DesktopModules/Shop/static/lib.js?v=3" },
                (System.Collections.Generic.List<string>) page.Items["ClientResources"]);

            var list = TemplateDefinition.Load(app, "Templates\\List");
            Assert.Equal("Product list", list.Name);
            container.Controls.Clear();
            // An XElement model goes to the XSL engine, which transforms it with "l1" as uniqueId.
            list.Render(container, "l1", XElement.Parse("<products><p label=\"shoe\" /><p label=\"hat\" /></products>"));
            Assert.Equal("<ul id=\"l1\"><li>Shoe</li><li>hat</li><li>My Website</li></ul>", Rendered(container).Trim());

            container.Controls.Clear();
            TemplateDefinition.Load(app, "Templates/Grid").Render(container, "g1", new[] { 1, 2 });
            var angular = ((System.Web.UI.HtmlControls.HtmlGenericControl) container.Controls[0]).InnerHtml;
            // The module name is "SelteRo" + the unique id + "App", and it depends on the
            // 'seltero' module registered under the selteroModule key.
            Assert.Contains("angular.module('SelteRog1App', [ 'seltero' ])", angular);
            Assert.Contains("data-product-list=\"\" data-template-url=\"/DesktopModules/Shop/Templates/Grid/grid.html\"", angular);
            Assert.Equal("/DesktopModules/Shop/static/angular/angular.min.js?v=3", ((System.Web.UI.HtmlControls.HtmlGenericControl) head.Controls[0]).Attributes["src"]);
            Assert.True(page.ClientScript.IsClientScriptBlockRegistered(typeof(Page), "selteroModule"));

            // A folder without a config fails with InternalException, whose FriendlyMessage is
            // what a user would see.
            var missing = Assert.Throws<InternalException>(() => TemplateDefinition.Load(app, "Templates/None"));
            Assert.Equal("Template does not exist", missing.FriendlyMessage);
        }

        [Fact]
        public void XmlFile_WrittenReadAndQueriedInThePortalFiles()
        {
            SiteRequest.Start();
            var context = new ActionContext { PortalSettings = new PortalSettings(0) };
            // The file is written as orders.txt, yet read back as orders.xml, so the stored name
            // is expected to end in .xml.
            XMLUtils.UpdateXMLFile(context, "Xml", "orders.txt", XDocument.Parse("<orders><order id=\"1\"><total>5</total></order></orders>"));
            var doc = XDocument.Load(XMLUtils.GetStreamFromFile(context, "Xml", "orders.xml"));
            Assert.Equal("5", XMLUtils.GetXElement(doc, "/orders/order[@id='1']/total").Value);
            // "missing" does not exist, so the path is walked back one step to the nearest element
            // that does, here order.
            Assert.Equal("order", XMLUtils.GetFirstValidParent(doc, "/orders/order/missing").Name.LocalName);
            // An XPath sum yields a double, hence 5d rather than an int or string.
            Assert.Equal(5d, XMLUtils.GetXPathEvaluate(doc.Root, "sum(order/total)"));
            // The last step is dropped together with its predicate: "orders/order/total[@x='1']"
            // becomes "orders/order".
            Assert.Equal("orders/order", XMLUtils.RemoveLastFilter("orders/order/total[@x='1']"));
            Assert.Contains("Xml/orders.xml", XMLUtils.GetXmlFileList(0, "Xml/orders.xml"));
            // A missing file surfaces as a plain Exception, not FileNotFoundException.
            Assert.Equal("File not found", Assert.Throws<Exception>(() => XMLUtils.GetStreamFromFile(context, "Xml", "none.xml")).Message);
            Assert.Equal("~/x[@a=1]", XMLUtils.FakeTokenize(context, "~/x[@a=1]"));
        }

        [Fact]
        public void Directories_CopiedWithRelativePathsAndFolderLookups()
        {
            var source = TempFolder();
            Write(Path.Combine(source, "a.xsl"), "1");
            Write(Path.Combine(source, "sub", "b.XSL"), "2");
            Write(Path.Combine(source, "sub", "c.txt"), "3");
            var target = Path.Combine(TempFolder(), "copy");
            var copied = new System.Collections.Generic.List<string>();
            // The callback receives each copied file; three are expected, including the two in
            // sub.
            DirectoryUtils.Copy(source, target, true, false, copied.Add);
            Assert.Equal(3, copied.Count);
            Assert.Equal("3", File.ReadAllText(Path.Combine(target, "sub", "c.txt")));
            // With the fourth argument false, copying again onto existing files throws
            // IOException; with it true, the next call passes.
            Assert.Throws<IOException>(() => DirectoryUtils.Copy(source, target, true, false));
            DirectoryUtils.Copy(source, target, true, true);
            Assert.Throws<IOException>(() => DirectoryUtils.Copy(source, target, true, false, 2, 1));

            var deps = new System.Collections.Generic.List<string>();
            // Two of the three files on disk are collected, so FillFileDeps filters what it
            // gathers.
            DirectoryUtils.FillFileDeps(deps, target);
            Assert.Equal(2, deps.Count);
            // The result keeps a leading backslash and Windows separators; a path on another drive
            // is returned whole, with backslashes.
            Assert.Equal("\\sub\\c.txt", DirectoryUtils.MakeRelative("c:/site", "c:/site/sub/c.txt"));
            Assert.Equal("d:\\x", DirectoryUtils.MakeRelative("c:/site", "d:/x"));

            SiteRequest.Start();
            // Leading and trailing backslashes are normalised to "Uploads/2026/", and the second
            // call, in another form, must return the same folder rather than a new one.
            var folder = StorageUtils.GetOrCreateFolder(0, "\\Uploads\\2026\\");
            Assert.Equal("Uploads/2026/", folder.FolderPath);
            Assert.Equal(folder.FolderID, StorageUtils.GetOrCreateFolder(0, "Uploads/2026").FolderID);
            // The physical path under the portal home maps back to its folder, and the file name
            // comes out separately.
            Assert.Equal(folder.FolderID, DirectoryUtils.GetFolderInfo(Path.Combine(new PortalSettings(0).HomeDirectoryMapPath, "Uploads/2026/a.txt"), 0, out var name).FolderID);
            Assert.Equal("a.txt", name);
        }

        [Fact]
        public void RenameFile_FollowsEachRenamingMethod()
        {
            SiteRequest.Start();
            var folder = StorageUtils.GetOrCreateFolder(0, "Renames");
            foreach (var file in new[] { "a.txt", "a (3).txt", "A (7).txt" })
                File.WriteAllText(Path.Combine(folder.PhysicalPath, file), "");
            RenameOptions Options(RenamingMethod method, string fileName) => new RenameOptions { RenameMethod = method, FileName = fileName, Pattern = "_v2", ParentFolder = folder };

            Assert.Equal("a.txt", RenameUtils.RenameFile(Options(RenamingMethod.Overwrite, "a.txt")));
            Assert.Equal("a_v2.txt", RenameUtils.RenameFile(Options(RenamingMethod.PatternRename, "a.txt")));
            // The existing files are a.txt, "a (3).txt" and "A (7).txt". "a (4).txt" shows
            // numbering continues after 3 instead of filling from 1. It also shows that "A
            // (7).txt", which differs only in case, is not counted.
            Assert.Equal("a (4).txt", RenameUtils.RenameFile(Options(RenamingMethod.WindowsRename, "a.txt")));
            // A name not yet in the folder is returned unchanged by the renaming methods, as the
            // b.txt cases show.
            Assert.Equal("b.txt", RenameUtils.RenameFile(Options(RenamingMethod.WindowsRename, "b.txt")));
            Assert.Matches(@"^a-\d{8}-\d{8}\.txt$", RenameUtils.RenameFile(Options(RenamingMethod.DateTimeRename, "a.txt")));
            Assert.Equal("b.txt", RenameUtils.RenameFile(Options(RenamingMethod.DateTimeRename, "b.txt")));
        }

        [Fact]
        public void Less_CompiledToCssAndErrorsReturnedAsText()
        {
            var css = Less.Compile("@main: #336699;\n.box { color: @main; .title { margin: 0; } }");
            Assert.Contains(".box {\n  color: #336699;\n}", css.Replace("\r\n", "\n"));
            Assert.Contains(".box .title {\n  margin: 0;\n}", css.Replace("\r\n", "\n"));
            // Compile errors come back as the returned text instead of being thrown.
            Assert.Contains("missing closing", Less.Compile(".box { color: red;"));
        }
    }
}
