using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using SelteRo.Common.Api;
using SelteRo.DnnApiEndpoint.Core.Model;
using SelteRo.DnnApiEndpoint.Core.RequestHandlers;

namespace Example
{
    /// <summary>
    /// Does the hosts' part: the API endpoint module's for its request-handler plug-ins, and the
    /// DNN site's for the common web service.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe GET|POST \"?name=value&...\"");
                Console.WriteLine("       Example.exe api \"method=Name&...\" [body] [anonymous]");
                return 2;
            }

            return args[0].Equals("api", StringComparison.OrdinalIgnoreCase)
                ? Api(args.ElementAtOrDefault(1) ?? "", args.Skip(2).FirstOrDefault(a => a != "anonymous"), args.Contains("anonymous"))
                : Handlers(args[0], args.ElementAtOrDefault(1) ?? "");
        }

        /// <summary>
        /// As the endpoint module does: a method with a few input fields on the site's portal,
        /// module and admin, handed with the request to each request handler installed beside it.
        /// </summary>
        private static int Handlers(string httpMethod, string query)
        {
            var request = new HostRequest(httpMethod.ToUpperInvariant(), "/API/Endpoint", query).CreateContext().Request;
            var apiContext = new DnnApiContext
            {
                Portal = new PortalSettings(0),
                Module = ModuleController.Instance.GetModule(10, 1, false),
                User = UserController.GetUserByName(0, "admin")
            };
            apiContext.Method.Input.Add(new ApiInputField { NameTokenized = "FirstName" });
            apiContext.Method.Input.Add(new ApiInputField { NameTokenized = "Years", Reference = "Age" });
            apiContext.Method.Input.Add(new ApiInputField { NameTokenized = "HostNote", ConditionForEnable = "[User:IsSuperUser]" });

            foreach (var handler in InstalledHandlers())
            {
                if (!handler.CanParseRequest(request))
                {
                    Console.WriteLine(handler.GetType().Name + " declined the " + request.HttpMethod + " request.");
                    continue;
                }
                handler.ParseRequest(request, apiContext);
            }

            foreach (var entry in apiContext.DataStore)
                Console.WriteLine(entry.Key + " = " + entry.Value.Value);
            return 0;
        }

        private static IRequestHandler[] InstalledHandlers()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            return Directory.GetFiles(folder, "*.dll")
                .SelectMany(file =>
                {
                    try
                    {
                        return Assembly.LoadFrom(file).GetTypes();
                    }
                    catch (Exception)
                    {
                        return new Type[0];
                    }
                })
                .Where(t => typeof(IRequestHandler).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .Select(t => (IRequestHandler) Activator.CreateInstance(t))
                .ToArray();
        }

        /// <summary>
        /// As the DNN site does for the handler it maps: the request (a POST when it has a body)
        /// carries the signed-in admin unless anonymous, and the response is written out.
        /// </summary>
        private static int Api(string query, string body, bool anonymous)
        {
            var host = new HostRequest(string.IsNullOrEmpty(body) ? "GET" : "POST", "/DesktopModules/SelteRo/Common/Api.ashx", query, body);
            var context = host.CreateContext();
            if (!anonymous)
                context.Items["UserInfo"] = UserController.GetUserByName(0, "admin");
            HttpContext.Current = context;

            new CommonApi().ProcessRequest(context);
            context.Response.Flush();

            Console.WriteLine("Status: " + context.Response.StatusCode);
            Console.WriteLine("Content-Type: " + context.Response.ContentType);
            Console.WriteLine(host.Body);
            return context.Response.StatusCode == 200 ? 0 : 1;
        }
    }
}
