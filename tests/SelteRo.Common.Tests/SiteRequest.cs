using System.Web;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelteRo.Common.Tests
{
    /// <summary>
    /// A request to the stand-in's site, as its pipeline starts it: the current context, the
    /// portal DNN resolved for it and the signed-in user that its authentication puts in the
    /// items.
    /// </summary>
    internal static class SiteRequest
    {
        public static HttpContext Start(string query = "", string userName = null, string path = "/Default.aspx", string verb = "GET", string body = null, bool resolvePortal = true)
        {
            var context = new HostRequest(verb, path, query, body).CreateContext();
            if (resolvePortal)
                context.Items["PortalSettings"] = new PortalSettings(0);
            if (userName != null)
                context.Items["UserInfo"] = UserController.GetUserByName(0, userName);
            HttpContext.Current = context;
            return context;
        }
    }
}
