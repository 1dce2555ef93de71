using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using ElveZa.Licensing;
using Example;
using SelteRo.Common.Actions;
using SelteRo.Common.Actions.Response;
using SelteRo.Common.Config;
using SelteRo.Common.Config.ParameterTokenizers;
using SelteRo.Common.Orm.ActiveTable;
using SelteRo.Common.TypeEx;
using Xunit;

namespace SelteRo.Common.Tests
{
    public class ActionTests
    {
        /// <summary>
        /// A module's stored action: its definitions come from the module.
        /// </summary>
        [Table("TestActions")]
        public class TestAction : ActionInfoBase<TestAction>
        {
            /// <summary>
            /// Keyed by ActionType. Each definition names its implementing class through TypeStr,
            /// an assembly-qualified name. Greet declares a Text parameter Name and a List
            /// parameter Names, which match GreetImpl's properties of the same names.
            /// </summary>
            public static readonly Dictionary<string, ActionDefinition> Definitions = new Dictionary<string, ActionDefinition>
            {
                {
                    "Greet", new ActionDefinition
                    {
                        Id = "Greet", CacheKey = "test.actions.Greet", TypeStr = typeof(GreetImpl).AssemblyQualifiedName,
                        Parameters = { new ParameterDefinition { Id = "Name", Type = "Text" }, new ParameterDefinition { Id = "Names", Type = "List" } }
                    }
                },
                { "Locked", new ActionDefinition { Id = "Locked", CacheKey = "test.actions.Locked", TypeStr = typeof(LockedImpl).AssemblyQualifiedName } },
                { "Fail", new ActionDefinition { Id = "Fail", CacheKey = "test.actions.Fail", TypeStr = typeof(FailImpl).AssemblyQualifiedName } },
            };

            /// <summary>
            /// Null when ActionType is null or not in the table. The first fact expects running
            /// such an action, for example "Unknown", to throw.
            /// </summary>
            public override ActionDefinition Definition => ActionType != null && Definitions.TryGetValue(ActionType, out var d) ? d : null;
        }

        public class GreetImpl : IActionImpl
        {
            /// <summary>
            /// Name is required and has tokens applied. With context["Who"] = "Ann", stored data
            /// "[Who]" gives "Ann". If Who is "", the value is empty after tokens and the run
            /// throws RequiredParameterException.
            /// </summary>
            [ActionParameter(IsRequired = true, ApplyTokens = true)]
            public string Name { get; set; }

            [ActionParameter]
            public IList<string> Names { get; set; }

            public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
            {
            }

            public IActionResult Execute(ActionContext context)
            {
                // Writes into the shared context, so the first fact can check a side effect
                // besides the returned RawOutput.
                context["Greeting"] = "Hello " + Name;
                return new RawOutput { Content = "Hello " + Name + " " + string.Join(",", Names) };
            }
        }

        public class LockedImpl : IActionImpl, FeatureLock
        {
            /// <summary>
            /// Static, so the count runs on across facts and across runs of the same fact.
            /// </summary>
            public static int Created;

            public LockedImpl() => Created++;

            public string GetFeature(object action) => "Premium";

            public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
            {
            }

            public IActionResult Execute(ActionContext context) => new RawOutput { Content = "locked content" };
        }

        public class FailImpl : IActionImpl
        {
            public void Init(StringsDictionary actionTypeSettings, SettingsDictionary actionSettings)
            {
            }

            /// <summary>
            /// ExceptionMessage is read from the context. The last fact expects it to hold the
            /// message of CurrentException, so "boom" gives "handled: boom".
            /// </summary>
            public IActionResult Execute(ActionContext context) => new ErrorMessage { Error = "handled: " + context["ExceptionMessage"] };
        }

        [Fact]
        public void ActionList_RunsTheFirstActionWhoseConditionHolds()
        {
            SiteRequest.Start();
            var context = new ActionContext();
            // Makes the first action's condition "[Skip]" false. The list passes over action 1 and
            // runs the stored action at index 1.
            context["Skip"] = "false";
            context["Who"] = "Ann";
            var stored = new TestAction { Id = 2, ActionType = "Greet" };
            // Parameters come from this JSON at run time. "[Who]" becomes "Ann", and ["a","b"] is
            // joined to "a,b", giving "Hello Ann a,b".
            stored.ActionData = "{\"Name\": \"[Who]\", \"Names\": [\"a\", \"b\"]}";
            var actions = new ActionList<TestAction>
            {
                new TestAction { Id = 1, ActionType = "Greet", Condition = "[Skip]", Parameters = { { "Name", "x" } } },
                stored
            };

            var result = Assert.IsType<RawOutput>(actions.Execute(context));
            Assert.Equal("Hello Ann a,b", result.Content);
            Assert.Equal("Hello Ann", context["Greeting"]);
            Assert.Equal(1, actions.IndexOfFirstActionToRun(context));

            // No Name is given, so the required check fails before any greeting.
            var missing = new TestAction { Id = 3, ActionType = "Greet" };
            Assert.Throws<RequiredParameterException>(() => missing.Execute(context));
            context["Who"] = "";
            Assert.Throws<RequiredParameterException>(() => stored.Execute(context));
            Assert.Throws<Exception>(() => new TestAction { ActionType = "Unknown" }.Execute(context));
        }

        [Fact]
        public void InstantiateAction_RefusesFeatureLockedActionsAndCachesTheRefusal()
        {
            SiteRequest.Start();
            var locked = new TestAction { Id = 5, ActionType = "Locked" };
            // Read first because earlier facts may already have created instances.
            var before = LockedImpl.Created;
            var refused = Assert.Throws<FeatureNotLicensedException>(() => locked.Execute(new ActionContext()));
            Assert.Equal("Premium", refused.Feature);
            // The first refusal builds exactly one instance, because its feature must be asked
            // for.
            Assert.Equal(before + 1, LockedImpl.Created);

            Assert.Throws<FeatureNotLicensedException>(() => locked.Execute(new ActionContext()));
            // The second refusal builds none, so the outcome for this action type is reused.
            Assert.Equal(before + 1, LockedImpl.Created);
        }

        [Fact]
        public void Results_WriteToTheResponseAndAsJson()
        {
            var context = new ActionContext();
            // Used as a token in a header value below.
            context["Type"] = "text/plain";

            var host = new HostRequest("GET", "/page", "");
            var http = host.CreateContext();
            // "404 Not Found" splits into the status code 404 and the description "Not Found". The
            // header value "[Type]" is tokenized to "text/plain" and becomes the ContentType.
            new RawOutput { Content = "body", HttpCode = "404 Not Found", Headers = { { "Content-Type", "[Type]" } } }.Execute(http, context);
            Assert.Equal(404, http.Response.StatusCode);
            Assert.Equal("Not Found", http.Response.StatusDescription);
            Assert.Equal("text/plain", http.Response.ContentType);
            // An HttpCode with no leading number cannot be split and throws.
            Assert.Throws<Exception>(() => new RawOutput { HttpCode = "oops" }.Execute(host.CreateContext(), context));
            // Shows RawOutput's defaults: a Content-Type header of text/html, no HttpCode, and
            // TokenizeHeaders true.
            Assert.Equal("{\"Content\":\"x\",\"Headers\":{\"Content-Type\":\"text/html\"},\"HttpCode\":null,\"TokenizeHeaders\":true}", new RawOutput { Content = "x" }.ToJson(context));

            var redirect = new RedirectToUrl { Url = "/go/[Type]", PushState = true, Options = { { "a", 1 } } };
            // ToJson writes Options first and keeps the Url untokenized. The tokenized
            // "/go/text/plain" appears only in the result object.
            Assert.Equal("{ \"a\": 1,\"Url\": \"/go/[Type]\",\"PushState\": true }", redirect.ToJson(context));
            Assert.Equal("/go/text/plain", ((RedirectToUrl) redirect.GetResultObject(context)).Url);

            var errorContext = new HostRequest("GET", "/page", "").CreateContext();
            new ErrorMessage { Error = "Bad input" }.Execute(errorContext, context);
            // ErrorMessage answers 400 and uses the Error text as the status description.
            Assert.Equal(400, errorContext.Response.StatusCode);
            Assert.Equal("Bad input", errorContext.Response.StatusDescription);
            Assert.Equal("{\"ReturnCurrentError\":false,\"Error\":\"Bad input\"}", new ErrorMessage { Error = "Bad input" }.ToJson(context));

            var scriptHost = new HostRequest("GET", "/page", "");
            var scriptContext = scriptHost.CreateContext();
            new ExecuteJavascript { JsCode = "go();" }.Execute(scriptContext, context);
            scriptContext.Response.Flush();
            Assert.Equal("<script>go();</script>", scriptHost.Body);
            Assert.Equal("{\"JsCode\":\"go();\",\"ContinueExecution\":false}", new ExecuteJavascript { JsCode = "go();" }.ToJson(context));

            var fileHost = new HostRequest("GET", "/file", "");
            var fileContext = fileHost.CreateContext();
            HttpContext.Current = fileContext;
            // The last argument, 12, is the byte length of "file content" in UTF-8: four letters,
            // a space and seven letters.
            new DownloadFileResult(new MemoryStream(Encoding.UTF8.GetBytes("file content")), "dir/a.bin", "bin", 12).Execute(fileContext, context);
            Assert.Equal("file content", fileHost.Body);
            Assert.Equal("application/octet-stream", fileContext.Response.ContentType);
            // A download has no JSON form.
            Assert.Throws<NotSupportedException>(() => new DownloadFileResult(new MemoryStream(), "a", null).ToJson(context));
        }

        [Fact]
        public void ActionContext_ForksMergesLoadsAndTokenizes()
        {
            SiteRequest.Start();
            var parent = new ActionContext();
            parent["Shared"] = "p";
            // The child reads the parent's values, but its own writes stay in the child: "Own" is
            // null in the parent.
            var child = parent.Fork();
            child["Own"] = "c";
            Assert.Equal("p", child["Shared"]);
            Assert.Null(parent["Own"]);

            // ContextField values are unwrapped, so 5 reads back as "5". "_hidden" is dropped
            // while the wrapped "_reportkey" is kept.
            parent.Merge(new Dictionary<string, object> { { "Merged", new ContextField { ValueObj = 5 } }, { "_hidden", "x" }, { "_reportkey", new ContextField { ValueObj = "r" } } });
            Assert.Equal("5", parent["Merged"]);
            Assert.Null(parent["_hidden"]);
            Assert.Equal("r", parent["_reportkey"]);

            // LoadData does not overwrite a key the context already holds, so Shared stays "p".
            parent.LoadData(new NameValueCollection { { "Shared", "ignored" }, { "Query", "O'Hara \"q\"" } }, "");
            Assert.Equal("p", parent["Shared"]);
            // SQL encoding doubles the single quote and leaves double quotes as they are.
            Assert.Equal("WHERE n = 'O''Hara \"q\"'", parent.ApplyAllTokensEncodeSql("WHERE n = '[Query]'"));
            // In the JSON token context, double quotes are escaped with a backslash and single
            // quotes are left alone.
            Assert.Equal("{\"n\": \"O'Hara \\\"q\\\"\"}", parent.ApplyAllTokens("{\"n\": \"[Query]\"}", new TokenParameters(parent) { Context = TokenUtil.eTokenContext.Json }));
        }

        [Fact]
        public void ActionEventArguments_CarryDataToAnotherContext()
        {
            SiteRequest.Start(userName: "admin");
            var source = new ActionContext { AppInfo = new AppInfo { Code = "AFORM" }, Module = DotNetNuke.Entities.Modules.ModuleController.Instance.GetModule(10, 1, false) };
            source["Email"] = "a@b.c";
            // Read back as ActionId on the event arguments.
            source["_CurrentActionID"] = 7;

            var args = new ActionEventArguments(source);
            Assert.Equal(7, args.ActionId);
            Assert.Equal(2, args.UserId);
            Assert.Equal(10, args.ModuleId);

            // A JSON round trip, as when the arguments are carried to another context. The rebuilt
            // context must restore the app, the data, the module and the user.
            var received = JsonUtil.DeserializeObject<ActionEventArguments>(JsonUtil.SerializeObject(args));
            var target = new ActionContext(received);
            Assert.Equal("AFORM", target.AppInfo.Code);
            Assert.Equal("a@b.c", target["Email"]);
            // Assert.Equal compares as object here, so the value must come back as an int 7, not
            // as the long Json.NET gives for numbers in object fields.
            Assert.Equal(7, target["_CurrentActionID"]);
            Assert.Equal(10, target.Module.ModuleID);
            Assert.Equal("admin", target.User.Username);

            received.Data["Row"] = Newtonsoft.Json.Linq.JObject.Parse("{\"k\":\"v\"}");
            // A JObject in Data comes out of GetConvertedDataStore as a Dictionary<string,
            // object>.
            Assert.Equal("v", ((Dictionary<string, object>) received.GetConvertedDataStore()["Row"])["k"]);
        }

        [Fact]
        public void ParameterTokenizers_TokenizeEachParameterType()
        {
            SiteRequest.Start();
            var context = new ActionContext();
            context["Who"] = "Ann";
            // Builds a one-parameter definition of the given type. A null type passes a null
            // definition.
            object Tokenize(string type, object value, SettingsDictionary settings = null) =>
                ParameterTokenizerFactory.GetTokenizer(type == null ? null : new ParameterDefinition { Id = "P", Type = type, Settings = settings ?? new SettingsDictionary() }).Tokenize(context, value);

            Assert.Equal("Hi Ann", Tokenize("Text", "Hi [Who]"));
            Assert.Equal("Hi [Who]", Tokenize("Text", "Hi [Who]", new SettingsDictionary { { "ApplyTokens", false } }));
            // With no definition, and for CheckboxList, the value comes back untouched.
            Assert.Equal("[Who]", Tokenize(null, "[Who]"));
            Assert.Equal("[Who]", Tokenize("CheckboxList", "[Who]"));

            // The two entries named "k" collapse into one pair whose value is the later one,
            // tokenized to "Ann".
            var pairs = (Dictionary<string, object>) Tokenize("NameValueCollection", new ArrayList
            {
                new Dictionary<string, object> { { "name", "k" }, { "value", "1" } },
                new Dictionary<string, object> { { "name", "k" }, { "value", "[Who]" } },
                new Dictionary<string, object> { { "name", " " }, { "value", "x" } }
            });
            Assert.Equal("Ann", pairs.Single(p => p.Key == "k").Value);

            // With IsExpression set, Expression is tokenized. A plain string becomes the Value
            // setting, and null gives null.
            var select = (SettingsDictionary) Tokenize("Select", new Dictionary<string, object> { { "IsExpression", true }, { "Expression", "[Who]" } });
            Assert.Equal("Ann", select["Expression"]);
            Assert.Equal("v", ((SettingsDictionary) Tokenize("Select", "v"))["Value"]);
            Assert.Null(Tokenize("Select", null));

            // Each grid cell is tokenized by the type of its column in the Columns setting.
            var grid = (ListOfItems) Tokenize("Grid", new ArrayList { new Dictionary<string, object> { { "Col", "[Who]" } } },
                new SettingsDictionary { { "Columns", new ArrayList { new Dictionary<string, object> { { "Id", "Col" }, { "Type", "Text" } } } } });
            Assert.Equal("Ann", grid.Single()["Col"]);

            // Credentials tokenize to null.
            Assert.Null(Tokenize("ActionCredentials", "{\"Type\": \"Basic\"}"));
        }

        [Fact]
        public void GetResultOrThrowException_RunsErrorActionsThenThrows()
        {
            // A user who is neither superuser nor administrator, which matters for the
            // hidden-message check below.
            SiteRequest.Start(userName: "user");
            var context = new ActionContext();
            var error = new InvalidOperationException("boom");
            context.CurrentException = error;

            // With error actions given, they run and their result is returned, here "handled:
            // boom".
            var handled = Assert.IsType<ErrorMessage>(context.GetResultOrThrowException(new List<IActionInfoBase> { new TestAction { ActionType = "Fail" } }, error));
            Assert.Equal("handled: boom", handled.Error);

            // Without error actions, this user gets a generic message in place of the original
            // exception.
            var hidden = Assert.Throws<Exception>(() => context.GetResultOrThrowException(new List<IActionInfoBase>(), error));
            Assert.StartsWith("There was an error", hidden.Message);
            // The third argument true rethrows the original exception itself.
            Assert.Same(error, Assert.Throws<InvalidOperationException>(() => context.GetResultOrThrowException(null, error, true)));

            SiteRequest.Start(userName: "admin");
            // For an administrator the original exception is thrown even without that flag.
            Assert.Same(error, Assert.Throws<InvalidOperationException>(() => new ActionContext().GetResultOrThrowException(null, error)));
            context.CurrentException = null;
            // ExceptionMessage follows CurrentException, so it is null once that is cleared.
            Assert.Null(context["ExceptionMessage"]);
        }
    }
}
