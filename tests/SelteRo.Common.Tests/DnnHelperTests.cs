/*
 * Exercises the DNN helper layer against the site: portal resolution, web method access levels,
 * permissions from role lists, users, conditions, packages, client resources and manage URLs. Each
 * test first calls SiteRequest.Start with a query string and optional user name. The helpers then
 * read the portal, tab and user from that request, and a later Start replaces it. ManageView gives
 * the tests a way to call DnnView's ManageUrl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using SelteRo.Common.Api;
using SelteRo.Common.App;
using SelteRo.Common.Conditions;
using SelteRo.Common.Dnn;
using Xunit;

namespace SelteRo.Common.Tests
{
    public class DnnHelperTests
    {
        /// <summary>
        /// Wraps ManageUrl with a fixed extra parameter whose key and value both need URL escaping.
        /// </summary>
        public class ManageView : DnnView
        {
            public string Manage(string name) => ManageUrl(name, new System.Collections.Specialized.NameValueCollection { { "a b", "1&2" } });
        }

        [Fact]
        public void PortalControllerEx_ResolvesPortalAliasAndCulture()
        {
            // Each way of naming the portal, whether by alias id, alias name, portal id or
            // nothing, resolves to portal 0 under localhost. resolvePortal false leaves the
            // resolving to GetCurrentPortal.
            foreach (var query in new[] { "_aliasid=1", "alias=localhost", "portalid=0", "" })
            {
                var context = SiteRequest.Start(query, resolvePortal: false);
                var portal = PortalControllerEx.GetCurrentPortal(context);
                Assert.Equal(0, portal.PortalId);
                Assert.Equal("localhost", portal.PortalAlias.HTTPAlias);
            }

            var withTab = PortalControllerEx.GetCurrentPortal(SiteRequest.Start("tabid=2", resolvePortal: false));
            Assert.Equal(2, withTab.ActiveTab.TabID);
            Assert.Equal("en-us", PortalControllerEx.GetPortalCultureCode(withTab));
            Assert.Equal("localhost", PortalControllerEx.GetCurrentPortalAliasStr(SiteRequest.Start(resolvePortal: false)));
            // An alias the site does not know throws instead of resolving to portal 0.
            Assert.Throws<Exception>(() => PortalControllerEx.GetCurrentPortal(SiteRequest.Start("alias=elsewhere.example", resolvePortal: false)));
            // A portal id of -1 gives null.
            Assert.Null(PortalControllerEx.GetPortal(-1));
        }

        [Fact]
        public void WebMethodAttribute_ChecksEachAccessLevel()
        {
            var portal = new PortalSettings(0);
            var home = TabController.Instance.GetTab(1, 0, false);
            var adminPage = TabController.Instance.GetTab(3, 0, false);
            var module = ModuleController.Instance.GetModule(10, 1, false);
            // Expected results for each access level, in the same order as names below: admin,
            // registered user, anonymous.
            var expected = new Dictionary<eAccessLevel, bool[]>
            {
                // admin, registered user, anonymous
                { eAccessLevel.Public, new[] { true, true, true } },
                { eAccessLevel.AdministratorsOnly, new[] { true, false, false } },
                { eAccessLevel.SuperUsersOnly, new[] { false, false, false } },
                { eAccessLevel.BasedOnModuleViewPermissions, new[] { true, true, true } },
                { eAccessLevel.BasedOnModuleEditPermissions, new[] { true, false, false } },
                { eAccessLevel.BasedOnTabViewPermissions, new[] { true, false, false } },
                { eAccessLevel.BasedOnTabEditPermissions, new[] { true, false, false } },
            };

            // A null user name starts an anonymous request.
            var names = new[] { "admin", "user", null };
            foreach (var level in expected)
            {
                for (var i = 0; i < names.Length; i++)
                {
                    SiteRequest.Start(userName: names[i]);
                    var user = UserController.Instance.GetCurrentUserInfo();
                    // Tab-based levels are checked on the admin page, where only the admin has
                    // rights. The other levels use Home and its module.
                    var tab = level.Key == eAccessLevel.BasedOnTabViewPermissions || level.Key == eAccessLevel.BasedOnTabEditPermissions ? adminPage : home;
                    // The message names the level and user, so a failure shows which of the 21
                    // combinations broke.
                    Assert.True(level.Value[i] == new WebMethodAttribute { AccessLevel = level.Key }.CanAccess(portal, user, tab, module), level.Key + " for " + (names[i] ?? "anonymous"));
                }
            }

            SiteRequest.Start(userName: "user");
            // Without a module, module view permission is refused for a user who passes it when a
            // module is given.
            Assert.False(new WebMethodAttribute { AccessLevel = eAccessLevel.BasedOnModuleViewPermissions }.CanAccess(portal, UserController.Instance.GetCurrentUserInfo(), null, null));
            // The host account passes SuperUsersOnly, which the site admin fails above.
            Assert.True(new WebMethodAttribute { AccessLevel = eAccessLevel.SuperUsersOnly }.CanAccess(portal, UserController.GetUserByName(0, "host"), null, null));
        }

        [Fact]
        public void PageAndModuleApi_SetPermissionsFromRoleLists()
        {
            // Role lists may be split by semicolons, commas or newlines and may mix names with
            // ids. All Users gives -1, and the unknown name Nobody adds nothing, leaving -1, 0 and
            // 1.
            Assert.Equal(new[] { -1, 0, 1 }, RoleControllerEx.GetRoleList("All Users; 0\nRegistered Users, Nobody", 0).Select(r => r.RoleID).OrderBy(x => x));
            Assert.Equal("Unauthenticated Users", RoleControllerEx.GetRoleList("-3", 0).Single().RoleName);

            var log = new List<string>();
            var tab = new TabInfo { TabID = 40, PortalID = 0, TabName = "New" };
            // The logger receives a format string and its arguments. This one formats them so the
            // messages can be checked.
            var pages = new PageApi((level, message, args) => log.Add(string.Format(message, args)));
            pages.AddDefaultTabPermissions(tab, new PortalSettings(0));
            Assert.True(pages.TabHasAdminPermissions(tab, new PortalSettings(0)));
            // After this call VIEW holds only roles 1 and -3, while EDIT keeps role 0 added by the
            // defaults.
            pages.SetTabPermissions(tab, new Dictionary<string, string> { { "VIEW", "Registered Users,-3" } });
            Assert.Equal(new[] { -3, 1 }, tab.TabPermissions.Where(p => p.PermissionKey == "VIEW").Select(p => p.RoleID).OrderBy(x => x));
            Assert.Equal(new[] { 0 }, tab.TabPermissions.Where(p => p.PermissionKey == "EDIT").Select(p => p.RoleID));
            Assert.Contains(log, l => l.StartsWith("Adding permission View Tab for role"));

            var module = new ModuleInfo { ModuleID = 50, TabID = 40, PortalID = 0 };
            // Permission keys match regardless of case, and the unknown key adds nothing, so only
            // one EDIT permission for role 0 results.
            new ModuleApi((level, message, args) => { }).SetPermissions(module, new Dictionary<string, string> { { "edit", "Administrators" }, { "Unknown", "1" } });
            Assert.Equal(0, module.ModulePermissions.Single().RoleID);
            Assert.Equal("EDIT", module.ModulePermissions.Single().PermissionKey);

            SiteRequest.Start();
            // Page paths tolerate doubled slashes and omitted spaces: //Home//AboutUs finds About
            // Us, id 2.
            Assert.Equal(2, pages.GetEffectiveTabId("//Home//AboutUs", new Actions.ActionContext { PortalSettings = new PortalSettings(0) }));
            Assert.Equal(3, pages.GetEffectiveTabId("Admin", new Actions.ActionContext { PortalSettings = new PortalSettings(0) }));
            // Finds the module titled About on page 2, which has id 11.
            Assert.Equal(11, ModuleApi.GetEffectiveModule(2, "About").ModuleID);

            var welcome = ModuleController.Instance.GetModule(10, 1, false);
            HtmlModuleApi.UpdateHtmlContent(welcome, "x");
            // After the update the content still reads back as null in this setup.
            Assert.Null(HtmlModuleApi.GetHtmlContent(welcome));
        }

        [Fact]
        public void UserControllerEx_FindsAndCreatesUsers()
        {
            SiteRequest.Start(userName: "admin");
            Assert.Equal(2, UserControllerEx.GetCurrentUserId());
            // GetUser accepts an e-mail address here and a numeric user id on the next line, as
            // well as a name.
            Assert.Equal("admin", UserControllerEx.GetUser(0, "admin@localhost").Username);
            Assert.Equal("user", UserControllerEx.GetUser(0, "3").Username);
            // DetermineUser finds the host account even though the lookup uses portal 0.
            Assert.Equal("host", UserControllerEx.DetermineUser("host", 0).Username);
            Assert.True(UserControllerEx.CheckUserExists("user"));

            var user = new UserInfo { Username = "newcomer", PortalID = 0, DisplayName = "Newcomer", Email = "new@localhost" };
            // CreateUser takes the user by ref and sets its new UserID.
            UserControllerEx.CreateUser(ref user);
            Assert.True(user.UserID > 3);
            Assert.True(UserControllerEx.CheckUserExists("newcomer"));
            var again = new UserInfo { Username = "newcomer", PortalID = 0 };
            // Creating a second user with the same name throws ValidationException.
            Assert.Throws<System.ComponentModel.DataAnnotations.ValidationException>(() => UserControllerEx.CreateUser(ref again));

            var context = SiteRequest.Start();
            // With the UserIp item removed, GetUserIp still yields the loopback address from the
            // request.
            context.Items.Remove("UserIp");
            Assert.Equal("127.0.0.1", UserControllerEx.GetUserIp());
        }

        [Fact]
        public void Conditions_EvaluateThroughTheDefaultFactory()
        {
            // The factory is built for app code DNNAPIS, which the module conditions below compare
            // against.
            var factory = DefaultConditionsFactory.Get(new AppInfo { Code = "DNNAPIS", Name = "garvidex.DnnApiEndpoint" });
            bool Evaluate(string type, SettingsDictionary settings) =>
                factory.GetEvaluator(new ConditionDefinition { TypeStr = "SelteRo.Common.Conditions." + type + ", SelteRo.Common", Settings = settings }).Evaluate();

            // The code " DNNAPIS" with a leading space still matches, so listed codes are trimmed
            // before comparison.
            Assert.True(Evaluate("IsForModule", new SettingsDictionary { { "AppCodes", new List<object> { "AFORM", " DNNAPIS" } } }));
            Assert.False(Evaluate("IsForModule", new SettingsDictionary { { "AppCodes", new List<object> { "AFORM" } } }));
            Assert.True(Evaluate("IsNotForModule", new SettingsDictionary { { "AppCodes", new List<object> { "AFORM" } } }));
            // The range 2.0 to 2.9 matches DNNAPIS, while the same range with MinVersion raised to
            // 3.0 does not.
            var limits = new List<object> { new SettingsDictionary { { "AppCode", "DNNAPIS" }, { "MinVersion", "2.0" }, { "MaxVersion", "2.9" } } };
            Assert.True(Evaluate("IsForVersions", new SettingsDictionary { { "VersionLimits", limits } }));
            ((SettingsDictionary) limits[0])["MinVersion"] = "3.0";
            Assert.False(Evaluate("IsForVersions", new SettingsDictionary { { "VersionLimits", limits } }));
            // The installed HTML module passes a minimum of 9.0 but not 10.0.
            Assert.True(Evaluate("IsModuleInstalled", new SettingsDictionary { { "ModuleFriendlyName", "HTML" }, { "MinVersion", "9.0" } }));
            Assert.False(Evaluate("IsModuleInstalled", new SettingsDictionary { { "ModuleFriendlyName", "HTML" }, { "MinVersion", "10.0" } }));
            Assert.True(Evaluate("IsModuleNotInstalled", new SettingsDictionary { { "ModuleFriendlyName", "Blog" } }));
            // An unknown evaluator type evaluates to true, and so does an unknown portal
            // evaluator.
            Assert.True(Evaluate("NoSuchEvaluator", new SettingsDictionary()));
            Assert.True(factory.GetPortalEvaluator(new ConditionDefinition { TypeStr = "None" }).Evaluate(0));
        }

        [Fact]
        public void Conditions_OfDefinitionsReadThroughAConfigFolder()
        {
            // A fresh temp folder for each run keeps this single definition file apart from other
            // runs.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cond-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "P.json"), "{'Id':'P','Conditions':[{'TypeStr':'SelteRo.Common.Conditions.IsForModule, SelteRo.Common','Settings':{'AppCodes':['AFORM']}}]}");
            // The definition is read from the folder keyed by its Id, and its first condition is
            // evaluated against two app codes.
            var condition = new ConfigFolder.ConfigFolder<Config.ParameterDefinition>(folder, null).GetItems(ConfigFolder.eCommonConfigLoadOrder.DontLoad, null, "Id")["P"].Conditions[0];
            Assert.False(DefaultConditionsFactory.Get(new AppInfo { Code = "BARS" }).GetEvaluator(condition).Evaluate());
            Assert.True(DefaultConditionsFactory.Get(new AppInfo { Code = "AFORM" }).GetEvaluator(condition).Evaluate());
        }

        [Fact]
        public void AppBase_LooksUpProductCodes()
        {
            // App codes match regardless of case. A code with no installed package gives null.
            Assert.Equal("garvidex.DnnApiEndpoint", AppBase.GetPackageByAppCode(-1, "dnnapis").FriendlyName);
            Assert.Null(AppBase.GetPackageByAppCode(-1, "AFORM"));
            Assert.Null(AppBase.GetPackageByAppCode(-1, "NOPE"));
            Assert.Equal(new[] { "garvidex.DnnApiEndpoint" }, AppBase.GetSelteRoPackages().Select(p => p.FriendlyName));
            Assert.Null(AppBase.GetAppType("DNNAPIS"));
            Assert.Null(AppBase.GetByProductCode("NOPE"));
        }

        [Fact]
        public void ClientResManager_RegistersScriptsAndStyles()
        {
            SiteRequest.Start();
            var app = new AppInfo { Build = "7" };
            var dnnPage = new CDefault();
            // The expected entries show provider, priority and path: a plain script goes to the
            // body at 200 with ~ resolved, angular.min.js to the header at 110, and the CSS file
            // to the header at 200.
            ClientResManager.RegisterJs(dnnPage, app, "~/a.js");
            ClientResManager.RegisterJs(dnnPage, app, "/x/angular.min.js");
            ClientResManager.RegisterCss(dnnPage, app, "/s.css");
            ClientResManager.RegisterJquery(dnnPage, app);
            Assert.Equal(new[] { "DnnBodyProvider|200|/a.js", "DnnPageHeaderProvider|110|/x/angular.min.js", "DnnPageHeaderProvider|200|/s.css" }, (List<string>) dnnPage.Items["ClientResources"]);
            // RegisterJquery requests the jQuery library through the request's items.
            Assert.Contains("jQuery", (List<string>) HttpContext.Current.Items["JavaScriptLibraries"]);

            var page = new Page();
            var head = new PlaceHolder { ID = "ClientDependencyHeadJs" };
            page.Controls.Add(head);
            ClientResManager.RegisterHeadJs(page, app, "angular", "/angular.js");
            // Registering the same script, or the same inline code, twice adds it only once, so
            // the head placeholder ends with two controls.
            ClientResManager.RegisterHeadJs(page, app, "angular", "/angular.js");
            ClientResManager.RegisterHeadJsScript(page, app, "var a = 1;");
            ClientResManager.RegisterHeadJsScript(page, app, "var a = 1;");
            Assert.Equal(2, head.Controls.Count);
            // The app's Build number is appended as the v query value.
            Assert.Equal("/angular.js?v=7", ((System.Web.UI.HtmlControls.HtmlGenericControl) head.Controls[0]).Attributes["src"]);
            // On a plain Page, RegisterJs registers a ClientScript include under the given key.
            ClientResManager.RegisterJs(page, app, "b", "/b.js?x=1");
            Assert.True(page.ClientScript.IsClientScriptIncludeRegistered(typeof(Page), "b"));

            // A page without the ClientDependencyHeadJs placeholder gets head scripts as
            // ClientScript includes instead.
            var plain = new Page();
            ClientResManager.RegisterHeadJs(plain, app, "first", "/first.js");
            ClientResManager.RegisterHeadJs(plain, app, "second", "/second.js");
            Assert.True(plain.ClientScript.IsClientScriptIncludeRegistered("second"));
        }

        [Fact]
        public void DnnView_BuildsManageUrls()
        {
            SiteRequest.Start();
            var view = new ManageView { ModuleConfiguration = ModuleController.Instance.GetModule(11, 2, false) };
            // The URL carries the alias id, module id, tab id and language, followed by the extra
            // parameter URL-encoded: the space becomes + and & becomes %26.
            Assert.EndsWith("/Edit.aspx?_aliasid=1&_mid=11&_tabid=2&language=en-US&a+b=1%262", view.Manage("Edit.aspx"));
        }
    }
}
