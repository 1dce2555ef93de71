/*
 * Runs the example program's api command in-process for each query and checks the status, content
 * type and JSON body it prints. Call captures what Main writes to the console and splits it into a
 * status line, a content-type line and the body. Each test passes a query string and, when needed,
 * extra arguments such as anonymous, and reads error messages through Error. The console is
 * process-wide, so Call swaps it out and restores it around every run.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelteRo.Common.Tests
{
    /// <summary>
    /// The common web service as the example does the DNN site's part for it: the request on the
    /// stand-in's portal, with the admin signed in unless it is anonymous.
    /// </summary>
    public class ApiTests
    {
        /// <summary>
        /// Prepends api to the arguments before calling Main. It expects the output to start with a
        /// "Status: " line and a "Content-Type: " line, for example "Status: 200" then
        /// "Content-Type: application/json", and treats everything after those as the trimmed body.
        /// </summary>
        private static (int Status, string ContentType, string Body) Call(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Example.Program.Main(new[] { "api" }.Concat(args).ToArray());
            }
            finally
            {
                // Restoring the console in finally keeps later tests writing to the real console
                // even when Main throws.
                Console.SetOut(console);
            }
            // The limit of 3 keeps any newlines inside the body in the third part instead of
            // splitting it further. Output with fewer than three lines makes lines[2] throw.
            var lines = output.ToString().Split(new[] { Environment.NewLine }, 3, StringSplitOptions.None);
            return (int.Parse(lines[0].Substring("Status: ".Length)), lines[1].Substring("Content-Type: ".Length), lines[2].Trim());
        }

        /// <summary>
        /// Reads the top-level error string. A body without that property gives null.
        /// </summary>
        private static string Error(string body) => (string) JObject.Parse(body)["error"];

        [Fact]
        public void WebMethod_DispatchedWithItsArgumentsAndWrittenAsJson()
        {
            var (status, contentType, body) = Call("method=getcredentialtypedef&TypeName=Basic");
            Assert.Equal((200, "application/json"), (status, contentType));
            var definition = JObject.Parse(body);
            Assert.Equal("Basic", (string) definition["Id"]);
            Assert.Equal("User name and password", (string) definition["Title"]["default"]);
            // Both the lowercase method name above and the mixed case here dispatch. An unknown
            // type name yields the JSON literal null as the body.
            Assert.Equal("null", Call("method=GetCredentialTypeDef&TypeName=None").Body);
        }

        [Fact]
        public void WebMethod_RefusedByItsAccessLevelForAnAnonymousUser()
        {
            var (status, _, body) = Call("method=AddCredentialType&TypeName=Token&tabid=1", "anonymous");
            Assert.Equal(500, status);
            Assert.Equal("Access denied.", Error(body));
            // The redirect sends the anonymous caller to the login page, with the URL of the page
            // chosen by tabid=1 escaped as returnurl.
            Assert.Equal("/Login?returnurl=http%3a%2f%2flocalhost%2fHome", (string) JObject.Parse(body)["redirect"]);
        }

        [Fact]
        public void UnknownAndThrowingMethods_GiveTheJsonError()
        {
            var unknown = Call("method=Nope");
            Assert.Equal((500, "application/json"), (unknown.Status, unknown.ContentType));
            Assert.StartsWith("Invalid API Method Nope", Error(unknown.Body));
            // For an anonymous caller the same unknown method gives only a generic message,
            // without naming the method.
            Assert.Equal("An error has ocurred. Check logs for more info.", Error(Call("method=Nope", "anonymous").Body));
            Assert.Contains("Missing value for parameter 'entryId'", Error(Call("method=DeleteEntry").Body));
            // A public member that is not a web method, here ToString, is refused as denied access
            // rather than run.
            Assert.StartsWith("Access denied", Error(Call("method=ToString").Body));
        }

        [Fact]
        public void GetItemsFromDatasource_ReturnsTheItemsOfTheNamedSource()
        {
            var items = JArray.Parse(Call("method=GetItemsFromDatasource&dataSource=Portals").Body);
            Assert.Equal("My Website", (string) Assert.Single(items)["Text"]);
            // A data source can also be named by an enum type's assembly-qualified name, which
            // lists the enum's members as items.
            var levels = JArray.Parse(Call("method=GetItemsFromDatasource&dataSource=" + typeof(Api.eAccessLevel).AssemblyQualifiedName).Body);
            Assert.Contains(levels, l => (string) l["Text"] == "AdministratorsOnly");
            Assert.StartsWith("Invalid data source None", Error(Call("method=GetItemsFromDatasource&dataSource=None").Body));
        }

        [Fact]
        public void FileResponse_EchoesTheFileWithItsHeaders()
        {
            var (status, contentType, body) = Call("method=FileResponse",
                "content=a,b&contentType=.csv&fileName=list.csv&fileCheck=True&stringHeaders=" + Uri.EscapeDataString("{\"X-Export\":\"1\"}"));
            Assert.Equal((200, "text/csv", "a,b"), (status, contentType, body));
            // The headers are read from the current HttpContext response after the call returns,
            // so they reflect the request just made.
            Assert.Equal(("nosniff", "sandbox"), (System.Web.HttpContext.Current.Response.Headers["X-Content-Type-Options"], System.Web.HttpContext.Current.Response.Headers["Content-Security-Policy"]));
        }

        [Fact]
        public void CredentialMethods_ReportTheStoreOutOfReach()
        {
            var groups = JObject.Parse(Call("method=GetCredentialGroups&typeName=Basic").Body);
            // A known type can interact but reports the store's failure as a message. An unknown
            // type cannot interact.
            Assert.True((bool) groups["canInteract"]);
            Assert.NotEmpty((string) groups["error"]["message"]);
            Assert.False((bool) JObject.Parse(Call("method=GetCredentialGroups&typeName=None").Body)["canInteract"]);
            // Each of these queries reaches the database, and with no SQL Server present the error
            // text names SqlException.
            foreach (var query in new[] { "method=GetCredentialEntries&groupId=1", "method=AddCredentialType&TypeName=Token", "method=GetEntryData&entryId=" + Guid.NewGuid(),
                "method=SaveGroup&typeName=Basic&groupId=&groupName=Main", "method=DeleteGroup&groupId=1", "method=DeleteEntry&entryId=" + Guid.NewGuid() })
            {
                var (status, _, body) = Call(query);
                Assert.Equal(500, status);
                Assert.Contains("SqlException", Error(body));
            }
        }
    }
}
