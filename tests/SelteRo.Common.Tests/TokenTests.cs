/*
 * Covers copying query strings into API input fields and replacing tokens from ActionContext data
 * and from portal, user and module values. It also covers encoding replaced values for SQL, JSON
 * or ISO output, reading tokenized text as a bool, and rendering XSL through an extension object.
 * Each test builds its inputs inline and compares exact strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using CustomRequestHandler;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using Example;
using SelteRo.Common.Actions;
using SelteRo.DnnApiEndpoint.Core.Model;
using Xunit;

namespace SelteRo.Common.Tests
{
    public class TokenTests
    {
        /// <summary>
        /// Builds a context for portal 0 and module 10 on tab 1 with three inputs. FirstName maps
        /// by name, Years reads the query key named by Reference (Age), and HostNote is enabled
        /// only when [User:IsSuperUser] tokenizes true.
        /// </summary>
        private static DnnApiContext ApiContext(UserInfo user)
        {
            var context = new DnnApiContext
            {
                Portal = new PortalSettings(0),
                Module = ModuleController.Instance.GetModule(10, 1, false),
                User = user
            };
            context.Method.Input.Add(new ApiInputField { NameTokenized = "FirstName" });
            context.Method.Input.Add(new ApiInputField { NameTokenized = "Years", Reference = "Age" });
            context.Method.Input.Add(new ApiInputField { NameTokenized = "HostNote", ConditionForEnable = "[User:IsSuperUser]" });
            return context;
        }

        [Fact]
        public void Handler_CopiesTheQueryIntoInputFields()
        {
            var handler = new MyCustomHandler();
            // The query carries a mis-cased firstName, both Age and Years, keys no input declares,
            // and a bare key without a value.
            var request = new HostRequest("GET", "/API/Endpoint", "firstName=Ann&Age=7&Years=8&method=x&HostNote=n&unknown=1&bare").CreateContext().Request;
            Assert.True(handler.CanParseRequest(request));

            var admin = ApiContext(UserController.GetUserByName(0, "admin"));
            handler.ParseRequest(request, admin);
            // For admin only two keys are stored, keeping the query's casing. Lookup by
            // "FirstName" still works, Years holds Age's 7 rather than its own 8, and HostNote is
            // left out because admin is not a superuser.
            Assert.Equal(new[] { "firstName", "Years" }, admin.DataStore.Keys);
            Assert.Equal("Ann", admin.DataStore["FirstName"].Value);
            Assert.Equal("7", admin.DataStore["Years"].Value);

            var host = ApiContext(UserController.GetUserByName(0, "host"));
            handler.ParseRequest(request, host);
            Assert.Equal("n", host.DataStore["HostNote"].Value);

            // A POST with a body is refused before any parsing.
            Assert.False(handler.CanParseRequest(new HostRequest("POST", "/API/Endpoint", "firstName=Ann", "a=1").CreateContext().Request));
        }

        [Fact]
        public void TokenUtil_ReplacesDataTokensWithDefaultsAndNesting()
        {
            var context = new ActionContext();
            context["Name"] = "Ann";
            context["Greeting_Ann"] = "Hello Ann";
            context["Empty"] = "";

            Assert.Equal("Hi Ann!", context.ApplyAllTokens("Hi [Name]!"));
            // The inner token resolves first: [Name] gives Ann, and [Greeting_Ann] then gives
            // "Hello Ann".
            Assert.Equal("Hello Ann!", context.ApplyAllTokens("[Greeting_[Name]]!"));
            // The default after '=' may be quoted, and it also replaces a value that is present
            // but empty.
            Assert.Equal("x=guest y=none", context.ApplyAllTokens("x=[Missing='guest'] y=[Empty=none]"));
            Assert.Equal("{x}", context.ApplyAllTokens("[Empty={x}]"));
            // Unknown DNN tokens and brackets opening with a space are left as written, so later
            // resolvers can still handle them.
            Assert.Equal("[Portal:Unknown] [ leave]", context.ApplyAllTokens("[Portal:Unknown] [ leave]"));
            Assert.Equal("a{b}Ann", context.ApplyAllTokens("a{b}[Name]"));
        }

        [Fact]
        public void TokenUtil_ReplacesDnnTokens()
        {
            var admin = UserController.GetUserByName(0, "admin");
            var module = ModuleController.Instance.GetModule(10, 1, false);
            Assert.Equal("Administrator Account on My Website in Welcome", TokenUtil.Tokenize("[User:DisplayName] on [Portal:PortalName] in [Module:ModuleTitle]", module, admin, 0, false, true));
            // With the last flag false, the same token is left untouched.
            Assert.Equal("[User:DisplayName]", TokenUtil.Tokenize("[User:DisplayName]", module, admin, 0, false, false));
            Assert.Equal("nobody", TokenUtil.Tokenize("[User:Nickname=nobody]", module, admin, 0, false, true));
        }

        [Fact]
        public void TokenUtil_EncodesValuesPerContext()
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "Name", "O'Neil \"Jr\"" } };
            // SQL doubles single quotes and leaves double quotes alone, while JSON escapes double
            // quotes with a backslash. "[name]" still matches because the dictionary ignores case.
            Assert.Equal("'O''Neil \"Jr\"'", TokenUtil.TokenizeWithCollection("'[Name]'", values, TokenUtil.eTokenContext.Sql, false));
            Assert.Equal("\"O'Neil \\\"Jr\\\"\"", TokenUtil.TokenizeWithCollection("\"[name]\"", values, TokenUtil.eTokenContext.Json, false));
            Assert.Equal("O'Neil \"Jr\"", TokenUtil.TokenizeWithCollection("[Name]", values, TokenUtil.eTokenContext.Plain, false));

            var context = new ActionContext();
            context["Q"] = "it's";
            context["Q:ISO"] = "iso";
            Assert.Equal("WHERE x = 'it''s'", context.ApplyAllTokensEncodeSql("WHERE x = '[Q]'"));
            // The Iso context picks the "Q:ISO" entry over plain "Q".
            Assert.Equal("iso", context.ApplyAllTokens("[Q]", new TokenParameters(context) { Context = TokenUtil.eTokenContext.Iso }));
        }

        [Fact]
        public void TokenUtil_EncodesOnlyResolvedTokens_LeavingTheRestToLaterResolvers()
        {
            SiteRequest.Start(userName: "admin");
            var context = new ActionContext();
            context["Name"] = "O'Hara";
            // Numeric DNN tokens are inserted unquoted, while the missing Nick takes its default
            // and both quoted values are SQL-encoded, so O'Hara becomes O''Hara.
            Assert.Equal("U=2 P=0 K='anon' N='O''Hara'", context.ApplyAllTokensEncodeSql("U=[User:UserID] P=[Portal:PortalId] K='[Nick=anon]' N='[Name]'"));
            // As the SqlQuery source tokenizes: no portal or user given, so the request's are used.
            Assert.Equal("0 2", context.ApplyAllTokens("[Portal:PortalId] [User:UserID]", new TokenParameters { Context = TokenUtil.eTokenContext.Sql }));
            Assert.Equal("{\"p\":\"My Website\"}", context.ApplyAllTokens("{\"p\":\"[Portal:PortalName]\"}", new TokenParameters(context) { Context = TokenUtil.eTokenContext.Json }));
        }

        [Fact]
        public void TokenUtil_ReadsTokenizedTextAsBool()
        {
            var context = new ActionContext();
            context["Flag"] = "1";
            context["Off"] = "False";
            // "1" reads true and "False" false. A missing token reads false, while an empty text
            // reads true.
            Assert.True(context.ApplyAllTokensAsBool("[Flag]"));
            Assert.False(context.ApplyAllTokensAsBool("[Off]"));
            Assert.False(context.ApplyAllTokensAsBool("[Missing]"));
            Assert.True(context.ApplyAllTokensAsBool(""));
            Assert.True(TokenUtil.TokenizeAsBool("[User:IsSuperUser]", 0, null, UserController.GetUserByName(0, "host"), false, true));
            Assert.False(TokenUtil.TokenizeAsBool("[User:IsSuperUser]", 0, null, UserController.GetUserByName(0, "user"), false, true));
        }

        [Fact]
        public void XslSimpleTransform_RendersXhtmlThroughATemplate()
        {
            var folder = Path.Combine(Path.GetTempPath(), "xsl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var template = Path.Combine(folder, "list.xsl");
            // With xml output, the expected result keeps br self-closed as "<br />" and p as an
            // open and close pair.
            File.WriteAllText(template, @"<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:u='urn:utils' exclude-result-prefixes='u'>
  <xsl:output method='xml' omit-xml-declaration='yes'/>
  <xsl:template match='/items'><div><xsl:for-each select='item'><span><xsl:value-of select='u:Localize(@key)'/></span></xsl:for-each><br/><p></p></div></xsl:template>
</xsl:stylesheet>");

            var args = new System.Xml.Xsl.XsltArgumentList();
            args.AddExtensionObject("urn:utils", new XslUtils(new Dictionary<string, object> { { "hi", "Hello" } }));
            // "bye" has no dictionary entry, so Localize returns its key.
            Assert.Equal("<div><span>Hello</span><span>bye</span><br /><p></p></div>",
                XslSimpleTransform.Transform("<items><item key='hi'/><item key='bye'/></items>", template, args));
        }
    }
}
