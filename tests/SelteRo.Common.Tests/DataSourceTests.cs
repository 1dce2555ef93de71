/*
 * Checks the item data sources against a site whose files the static constructor writes to disk
 * before any test runs: portal files, containers, page templates, an XML list and global
 * resources. Definition either takes a definition from the shared specs by id or builds one from a
 * short class name plus settings. Items starts a site request with a query string and user, builds
 * an action context for portal 0 and runs GetData. Each test therefore runs under the request its
 * latest Items call set up. Texts reduces results to their display texts for comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DotNetNuke.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.FileSystem;
using ElveZa.Ioc;
using ElveZa.Lib.ConfigFolder.Models;
using ElveZa.Lib.ConfigFolder.Services;
using ElveZa.Lists.Models;
using SelteRo.Common.Actions;
using SelteRo.Common.CredentialStore;
using SelteRo.Common.Dnn.Jobs;
using SelteRo.Common.ItemDataSources;
using SelteRo.Common.Orm.ActiveTable;
using Xunit;

namespace SelteRo.Common.Tests
{
    public class DataSourceTests
    {
        /// <summary>
        /// Runs once before the first test of the class, so the files exist by the time the folder,
        /// file, container, template and XML sources read the disk.
        /// </summary>
        static DataSourceTests()
        {
            // The stand-in site's files: a portal folder with files, containers, page templates,
            // the global resources with e-mail templates and an XML list.
            var home = new PortalSettings(0).HomeDirectoryMapPath;
            Write(Path.Combine(home, "Images", "Logo.png"), "png");
            Write(Path.Combine(home, "Images", "Icons", "Star.gif"), "gif");
            Write(Path.Combine(home, "Documents", "Terms.pdf"), "pdf");
            Write(Path.Combine(home, "Users", "Notes.txt"), "txt");
            // The empty .ascx files only need to exist, because the container source names them by
            // folder and file, as "Site: Blue - Title" shows.
            Write(Path.Combine(home, "Containers", "Blue", "Title.ascx"), "");
            Write(Path.Combine(Globals.HostMapPath, "Containers", "Plain", "Container.ascx"), "");
            // Landing.png beside the template becomes that template's icon, which the templates
            // test checks.
            Write(Path.Combine(home, "Templates", "Landing.page.template"), "<tabs/>");
            Write(Path.Combine(home, "Templates", "Landing.png"), "png");
            Write(Path.Combine(Globals.HostMapPath, "Templates", "Blank.page.template"), "<tabs/>");
            Write(Path.Combine(home, "Colors.xml"), "<root><item><Text>Red</Text><Value>R</Value></item><item><Text>Green</Text><Value>G</Value></item></root>");
            // The test expects a single e-mail template from the SUBJECT and BODY pair, so
            // Other.Text does not appear as an item.
            Write(Path.Combine(Globals.ApplicationMapPath, "App_GlobalResources", "GlobalResources.resx"),
                "<root><data name=\"EMAIL_PASSWORD_REMINDER_SUBJECT.Text\"><value>Reminder</value></data>" +
                "<data name=\"EMAIL_PASSWORD_REMINDER_BODY.Text\"><value>Body</value></data><data name=\"Other.Text\"><value>x</value></data></root>");
        }

        private static void Write(string path, string content)
        {
            // Creates any missing parent folders first, since WriteAllText does not create them.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// A definition from the library's spec folder (shared, so left as it is), or one with its
        /// settings that a module's spec would hold.
        /// </summary>
        private static ItemDataSourceDefinition Definition(string id, string type = null, params (string Key, string Value)[] settings)
        {
            // A null type means the shared spec is used unchanged. The dictionary lookup throws
            // KeyNotFoundException for an unknown id.
            if (type == null)
                return RootContainer.ServiceResolver().Resolve<ISpecsService<ItemDataSourceDefinition, CommonConfigLocator>>().GetDefinitions()[id];
            // For example, type DnnList gives "SelteRo.Common.ItemDataSources.DnnList,
            // SelteRo.Common".
            var definition = new ItemDataSourceDefinition { Id = id, TypeStr = "SelteRo.Common.ItemDataSources." + type + ", SelteRo.Common" };
            foreach (var setting in settings)
                definition.Settings[setting.Key] = setting.Value;
            return definition;
        }

        private static List<ListItem> Items(ItemDataSourceDefinition definition, SettingsDictionary parameters = null, string search = null,
            string parentPath = null, string selected = null, string query = "", string user = "admin")
        {
            // The query string and user given here are the request state the data source sees.
            // Tests that need URL values such as FolderId or ListId pass them through query.
            SiteRequest.Start(query, user);
            var context = new ActionContext { AppInfo = AppInfo.Common, PortalSettings = new PortalSettings(0) };
            // Both settings dictionaries are empty unless parameters are given. ToList runs the
            // data source now, inside the request started above, instead of deferring it.
            return definition.GetData(AppInfo.Common, context, parameters ?? new SettingsDictionary(), new SettingsDictionary(), search, parentPath, null, selected).ToList();
        }

        private static List<ListItem> Items(string id, SettingsDictionary parameters = null, string search = null) => Items(Definition(id), parameters, search);

        private static string[] Texts(IEnumerable<ListItem> items) => items.Select(i => i.Text).ToArray();

        [Fact]
        public void Portals_RolesHostsAndAliases()
        {
            var portal = Assert.Single(Items("Portals"));
            Assert.Equal(("My Website", "0"), (portal.Text, portal.Value.ToString()));
            Assert.Equal(new[] { "Administrators", "Registered Users" }, Texts(Items("PortalRoles")));
            Assert.Equal(new[] { "localhost" }, Texts(Items("PortalHosts")));
            Assert.Equal(new[] { "localhost" }, Texts(Items("PortalAliasesAll")));
        }

        [Fact]
        public void PortalPages_TreeChildrenSearchAndSelection()
        {
            // Child pages are flattened into the list with a four-dot prefix, so About Us under
            // Home shows as "....About Us".
            Assert.Equal(new[] { "Home", "....About Us", "Admin", "....Site Settings" }, Texts(Items("PortalPages")));
            Assert.Equal(new[] { "About Us" }, Texts(Items("PortalPages", new SettingsDictionary { ["byParent"] = "1" })));
            // A search keeps the match under its parent: the single result is Home, with About Us
            // as its only child.
            var found = Assert.Single(Items("PortalPages", search: "about"));
            Assert.Equal(("Home", "....About Us"), (found.Text, Assert.Single(found.Children).Text));
            var selected = Items(Definition("PortalPages"), selected: "2");
            // ExpandTreeStructure flattens nested children so the selected page can be found at
            // any depth.
            Assert.True(ItemDataSourceWithHierarchy.ExpandTreeStructure(selected).Single(i => i.Value.ToString() == "2").Selected);
            // A page URL given as the parent path yields the children of that page.
            Assert.Equal(new[] { "About Us" }, Texts(Items(Definition("PortalPages"), parentPath: "http://localhost/Home")));
            // A definition built from the PortalPages type with host=true is refused for the site
            // admin.
            Assert.Throws<UnauthorizedAccessException>(() => Items(Definition("HostPages", "PortalPages", ("host", "true"))));
            // A registered user sees only the pages they may view, so the Admin branch drops out.
            Assert.Equal(new[] { "Home", "....About Us" }, Texts(Items(Definition("PortalPages"), user: "user")));
        }

        [Fact]
        public void Modules_AndModuleTypes()
        {
            Assert.Equal(new[] { "Welcome (#10)", "About (#11)" }, Texts(Items("Modules")));
            // tabId 2 keeps only the module on About Us, the page other tests find under id 2.
            Assert.Equal(new[] { "About (#11)" }, Texts(Items("Modules", new SettingsDictionary { ["tabId"] = 2 })));
            Assert.Equal(new[] { "HTML" }, Texts(Items("ModulesTypes")));
        }

        [Fact]
        public void DnnUsers_ListsTheUsersOfTheChosenRolesOnce()
        {
            // One role flag is a bool and the other the string "true", and both select their role.
            // The test name and the expected list show each user listed once even across two
            // roles.
            var roles = new SettingsDictionary { ["Roles"] = new Dictionary<string, object> { ["0"] = true, ["1"] = "true" } };
            Assert.Equal(new[] { "Administrator Account", "Registered User" }, Texts(Items(Definition("Users", "DnnUsers"), roles)));
            // A role id with no users yields an empty list rather than an error.
            Assert.Empty(Items(Definition("Users", "DnnUsers"), new SettingsDictionary { ["Roles"] = new Dictionary<string, object> { ["99"] = true } }));
        }

        [Fact]
        public void Folders_AsTreeAndList()
        {
            // The folder source returns a single root whose nested Children hold the folders, for
            // example Images with Icons beneath it.
            var root = Assert.Single(Items("PortalFolders"));
            Assert.Contains("Icons", Texts(root.Children.Single(c => c.Text == "Images").Children));
            // ExpandTreeStructure works on the items it is given. The next assertion checks that
            // Icons is not among the root's direct children.
            ItemDataSourceWithHierarchy.ExpandTreeStructure(new List<ListItem> { root });
            Assert.DoesNotContain("Icons", Texts(root.Children));
            Assert.Contains(Items("PortalFolderList"), i => i.Path == "/Images/Icons");
            // A parent path yields the folders directly under it, given as full paths.
            Assert.Equal(new[] { "/Images/Icons" }, Texts(Items(Definition("PortalFolderList"), parentPath: "/Images")));
            Assert.Equal(new[] { "/Images/Icons" }, Texts(Items("PortalFolderList", search: "icon")));
        }

        [Fact]
        public void FolderList_InitiallySelectedFolder()
        {
            var tree = ItemDataSourceWithHierarchy.ExpandTreeStructure(Items(Definition("PortalFolderList"), selected: "/Images/Icons"));
            Assert.True(tree.Single(i => i.Path == "/Images/Icons").Selected);
            // A selected path that does not exist still returns the normal list, including
            // /Images.
            Assert.Contains(Items(Definition("PortalFolderList"), selected: "/Nope"), i => i.Path == "/Images");
        }

        [Fact]
        public void Files_InAFolderAndUnderThePortal()
        {
            var images = FolderManager.Instance.GetFolder(0, "Images");
            Assert.Equal(new[] { "Logo.png" }, Texts(Items(Definition("FilesInFolder"), query: "FolderId=" + images.FolderID)));
            // A FolderId that is not a number gives no files instead of throwing.
            Assert.Empty(Items(Definition("FilesInFolder"), query: "FolderId=x"));
            var users = FolderManager.Instance.GetFolder(0, "Users");
            Assert.Equal(new[] { "Notes.txt" }, Texts(Items(Definition("FilesInFolder"), query: "FolderId=" + users.FolderID)));
            // The registered user gets nothing from the Users folder that the admin can list.
            Assert.Empty(Items(Definition("FilesInFolder"), query: "FolderId=" + users.FolderID, user: "user"));

            var all = Texts(Items("PortalFiles"));
            Assert.Contains("Images/Icons/Star.gif", all);
            Assert.Contains("Documents/Terms.pdf", all);
            // With a Folder setting the texts are relative to that folder and include files in
            // subfolders. OrderBy makes the check independent of the returned order.
            Assert.Equal(new[] { "Icons/Star.gif", "Logo.png" }, Texts(Items("PortalFiles", new SettingsDictionary { ["Folder"] = "Images" })).OrderBy(t => t));
            // RestrictFolder takes an app-relative path. The text is then the bare file name and
            // the value the full ~/ path.
            var restricted = Assert.Single(Items("PortalFiles", new SettingsDictionary { ["RestrictFolder"] = "~/Portals/0/Documents" }));
            Assert.Equal(("Terms.pdf", "~/Portals/0/Documents/Terms.pdf"), (restricted.Text, restricted.Value.ToString()));
            Assert.Equal(new[] { "Documents/Terms.pdf" }, Texts(Items("PortalFiles", search: "terms")));
            // The search matches the shown relative path, not the portal prefix, so "Portals"
            // finds nothing.
            Assert.Empty(Items("PortalFiles", search: "Portals"));
            Assert.Equal(new[] { "Terms.pdf" }, Texts(Items(Definition("PortalFiles"), query: "RestrictFolder=~/Portals/0/Documents")));
            // A RestrictFolder that points outside the portal's home yields no files.
            Assert.Empty(Items(Definition("PortalFiles"), query: "RestrictFolder=~/App_GlobalResources"));
        }

        [Fact]
        public void Containers_OfTheHostAndThePortal()
        {
            // Host containers are named by folder alone and site containers by folder and file,
            // each prefixed with its scope.
            Assert.Equal(new[] { "Host: Plain", "Site: Blue - Title" }, Texts(Items("Containers")));
        }

        [Fact]
        public void DnnList_EntriesUnderTheParentKey()
        {
            // Region entries are looked up under the Country value taken from the ListId query
            // value. Without that value the list below is empty.
            var regions = Definition("Regions", "DnnList", ("ListName", "Region"), ("BaseKey", "Country"));
            Assert.Equal(new[] { "Washington" }, Texts(Items(regions, query: "ListId=US")));
            Assert.Empty(Items(regions));
            // AllowNoParent lets a list with no parent key return its entries, here narrowed by
            // the search text.
            var countries = Definition("Countries", "DnnList", ("ListName", "Country"), ("AllowNoParent", "true"));
            Assert.Equal(new[] { "Canada" }, Texts(Items(countries, search: "can")));
        }

        [Fact]
        public void TimeZonesMimeTypesAndYears()
        {
            // With ValueType MinutesOffset each value is the zone's offset in minutes as a double,
            // so some zone has exactly 60.
            Assert.Contains(Items("TimeZoneList", new SettingsDictionary { ["ValueType"] = "MinutesOffset" }), i => Equals(i.Value, 60d));
            Assert.Contains(Items("MimeTypes"), i => i.Value.ToString() == ".png");
            var years = Items("YearRange", new SettingsDictionary { ["YearsBefore"] = 1, ["YearsAfter"] = 1, ["Sorting"] = "DESC" });
            // DESC with one year on each side gives next year, this year and last year, in that
            // order.
            Assert.Equal(new[] { DateTime.Now.Year + 1, DateTime.Now.Year, DateTime.Now.Year - 1 }.Select(y => y.ToString()), Texts(years));
        }

        [Fact]
        public void FromEnum_AndFromXml()
        {
            var levels = Items(Definition("Levels", "FromEnum", ("Enum", typeof(Api.eAccessLevel).AssemblyQualifiedName)));
            Assert.Contains("AdministratorsOnly", Texts(levels));
            // Without the Enum setting the source fails with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => Items(Definition("Levels", "FromEnum")));

            var colors = Items(Definition("Colors", "FromXml", ("Path", Path.Combine(new PortalSettings(0).HomeDirectoryMapPath, "Colors.xml"))));
            Assert.Equal(new[] { "Red", "Green" }, Texts(colors));
            // Each XML item's Path is its Value after a slash, so value G gives /G.
            Assert.Equal("/G", colors[1].Path);
        }

        [Fact]
        public void ServerRequest_ItemsFromAJsonArrayOfALocalUrl()
        {
            // Port 0 lets the operating system choose a free loopback port, which the HttpListener
            // then binds.
            var port = FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Start();
                // Serves exactly two requests, one for each Items call below. It echoes the q
                // parameter as the first name, so the result shows that for GET the RequestBody
                // arrives as the query string.
                var served = Task.Run(() =>
                {
                    for (var i = 0; i < 2; i++)
                    {
                        var call = listener.GetContext();
                        var found = call.Request.Url.AbsolutePath == "/items";
                        call.Response.StatusCode = found ? 200 : 404;
                        // 3000000000 is larger than int.MaxValue, which is why the second value
                        // comes back as a long while 1 stays an int.
                        var body = Encoding.UTF8.GetBytes(found ? "{\"data\":[{\"name\":\"" + call.Request.QueryString["q"] + "\",\"id\":1},{\"name\":\"B\",\"id\":3000000000}]}" : "no such list");
                        call.Response.OutputStream.Write(body, 0, body.Length);
                        call.Response.Close();
                    }
                });
                var definition = Definition("Remote", "ServerRequest");
                SettingsDictionary Request(string path) => new SettingsDictionary
                {
                    ["Url"] = $"http://localhost:{port}/{path}", ["HttpMethod"] = "GET", ["JsonPath"] = "data", ["TextProperty"] = "name", ["ValueProperty"] = "id",
                    ["RequestBody"] = "q=A b"
                };
                var items = Items(definition, Request("items"));
                Assert.Equal(new[] { "A b", "B" }, Texts(items));
                Assert.Equal(1, items[0].Value);
                Assert.Equal(3000000000L, items[1].Value);
                // The 404 surfaces as a plain Exception whose message starts with the response
                // body.
                var error = Assert.Throws<Exception>(() => Items(definition, Request("missing")));
                Assert.StartsWith("no such list", error.Message);
                // Waits up to five seconds for the server task before the listener is disposed.
                served.Wait(5000);
            }
        }

        private static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void SqlQueryDbTablesAndSchedule_ReachTheirDatabase()
        {
            // No SQL Server here: a query reaches DNN's database, the configured connection string
            // is the one used, and the schedule's query is the one built for DNN's table.
            Assert.Equal("Empty Sql Query parameter received for the Sql Datasource field.", Assert.Throws<Exception>(() => Items("SqlQuery")).Message);
            // The {databaseOwner}{objectQualifier} placeholders are accepted. The failure is a
            // DbException from trying to reach the database.
            Assert.ThrowsAny<System.Data.Common.DbException>(() => Items("SqlQuery", new SettingsDictionary { ["SqlQuery"] = "SELECT Name FROM {databaseOwner}{objectQualifier}Items" }));
            // An unknown keyword in the connection string fails with ArgumentException, with or
            // without a search term.
            Assert.Throws<ArgumentException>(() => Items("DbTables", new SettingsDictionary { ["ConnectionString"] = "NoSuchKeyword=1" }));
            Assert.Throws<ArgumentException>(() => Items("DbTables", new SettingsDictionary { ["ConnectionString"] = "NoSuchKeyword=1" }, "ord"));
            Assert.ThrowsAny<System.Data.Common.DbException>(() => Items("DnnSchedule"));
            // The first 32 characters are exactly the select prefix of the schedule table
            // qualified with dbo, so Substring(0, 32) compares the whole prefix.
            Assert.Equal("SELECT dbo.[Schedule].ScheduleId", DnnScheduleInfo.TableAccess.BuildSelectSql(null, null, new IRestriction[0], new List<object>()).Substring(0, 32));
        }

        [Fact]
        public void ProfilePropertiesEmailAndPageTemplatesModuleItems()
        {
            Assert.Equal(new[] { "City", "FirstName" }, Texts(Items("UserProfileProperties")));
            var email = Assert.Single(Items("DnnEmailTemplates"));
            // The item's text is derived from its key, so EMAIL_PASSWORD_REMINDER_SUBJECT.Text
            // shows as Password Reminder, while the value keeps the full resource key.
            Assert.Equal(("Password Reminder", "EMAIL_PASSWORD_REMINDER_SUBJECT.Text"), (email.Text, email.Value.ToString()));
            var templates = Items("PageContentTemplates");
            // Templates are listed by name without the .page.template suffix: Blank comes from the
            // host folder and Landing from the portal's.
            Assert.Equal(new[] { "Blank", "Landing" }, Texts(templates));
            Assert.EndsWith("/Templates/Landing.png", templates[1].Icon);
            var modules = Definition("Items", "ModuleItems");
            // An unknown module name gives no items.
            Assert.Empty(Items(modules, new SettingsDictionary { ["DesktopModuleFriendlyName"] = "None" }));
            var html = DotNetNuke.Entities.Modules.DesktopModuleController.GetDesktopModuleByFriendlyName("HTML");
            // The module info is changed in place, so the installed controller class is kept here
            // and put back in finally. Otherwise later tests would see the altered module.
            var installed = html.BusinessControllerClass;
            try
            {
                html.BusinessControllerClass = typeof(PortableModule).AssemblyQualifiedName;
                var settings = new SettingsDictionary { ["DesktopModuleFriendlyName"] = "HTML", ["Settings"] = new Dictionary<string, object> { ["Category"] = "News" } };
                // The nested Settings reach the business controller's GetItems, which returns the
                // Category as its only item.
                Assert.Equal(new[] { "News" }, Texts(Items(modules, settings)));
            }
            finally
            {
                html.BusinessControllerClass = installed;
            }
        }

        /// <summary>
        /// A module's business controller, as a module installed on the site brings it.
        /// </summary>
        public class PortableModule : Serialization.IPortableModuleItems
        {
            /// <summary>
            /// Returns one item whose text is the Category setting, or an empty string when it is
            /// absent, and whose value is 1.
            /// </summary>
            public List<ListItem> GetItems(SettingsDictionary settings = null) => new List<ListItem> { new ListItem(settings.GetValue("Category", ""), "1") };
            /// <summary>
            /// Only GetItems is exercised. Export and Import throw NotSupportedException.
            /// </summary>
            public string Export(List<ListItem> itemsToExport, SettingsDictionary settings = null) => throw new NotSupportedException();
            public void Import(string serializedItems, bool replaceExisting, SettingsDictionary settings = null) => throw new NotSupportedException();
        }

        [Fact]
        public void CredentialStore_FindsItsTypeDefinitions()
        {
            Assert.NotNull(CredentialController.GetCredentialTypeDef("Basic"));
            // An unknown type name gives null rather than throwing.
            Assert.Null(CredentialController.GetCredentialTypeDef("Nope"));
        }

        [Fact]
        public void CredentialStore_SecureDataEncryptedAndMaskedAndItsSql()
        {
            // Without a TypeName the groups source returns nothing. With one, as below, it reaches
            // the database and fails.
            Assert.Empty(Items("CredentialGroups"));
            Assert.ThrowsAny<System.Data.Common.DbException>(() => Items("CredentialTypes"));
            Assert.ThrowsAny<System.Data.Common.DbException>(() => Items("CredentialEntries", new SettingsDictionary { ["GroupId"] = "1" }));
            Assert.ThrowsAny<System.Data.Common.DbException>(() => Items("CredentialGroups", new SettingsDictionary { ["TypeName"] = "Basic" }));

            var data = new EntryData { EntryId = Guid.NewGuid(), Key = "Password", Value = "secret", IsSecure = true };
            // Save fails at the database, but by then the secure value has already been replaced,
            // so it no longer equals "secret".
            Assert.ThrowsAny<System.Data.Common.DbException>(() => data.Save());
            Assert.NotEqual("secret", data.Value);
            var parameters = new List<object>();
            // BuildSaveSql only composes the SQL text and fills the parameter list, so it can be
            // checked without a database.
            Assert.StartsWith("INSERT INTO dbo.[SelteRo_CredentialStoreData] ([EntryId], [DataKey], [DataValue]", EntryData.TableAccess.BuildSaveSql(data, parameters));
            data.OnPostLoad();
            // After OnPostLoad, GetValue(true) gives back the plain value and GetValue(false)
            // masks it as six asterisks.
            Assert.Equal(("secret", "******"), (data.GetValue(true), data.GetValue(false)));

            parameters.Clear();
            // The delete statement keys on Id, with 4 passed as parameter @0.
            Assert.Equal("DELETE FROM dbo.[SelteRo_CredentialStoreGroup] WHERE [Id] = @0", Group.TableAccess.BuildDeleteSql(new Group { Id = 4 }, parameters));
            // Saving a new Group that has no values set throws NullReferenceException.
            Assert.Throws<NullReferenceException>(() => new Group().Save());
        }
    }
}
