// Stand-in for DNN's DotNetNuke.Framework, ComponentModel, Web.Client and UI: service locators,
// the DNN page and its client resources, skins and containers.
using System;
using System.Collections.Generic;
using System.Web.UI;

namespace DotNetNuke.Framework
{
    public abstract class ServiceLocator<TContract, TSelf> where TSelf : ServiceLocator<TContract, TSelf>, new()
    {
        private static TContract instance;

        public static TContract Instance
        {
            get
            {
                if (instance == null)
                    instance = (TContract) (object) new TSelf();
                return instance;
            }
        }
    }

    /// <summary>
    /// The page DNN renders every tab with.
    /// </summary>
    public class CDefault : Page
    {
    }
}

namespace DotNetNuke.Framework.JavaScriptLibraries
{
    using System.Web;

    public static class CommonJs
    {
        public const string jQuery = "jQuery";
        public const string jQueryUI = "jQuery-UI";
    }

    public static class JavaScript
    {
        /// <summary>
        /// Libraries asked for during the request, kept in its items under "JavaScriptLibraries".
        /// </summary>
        public static void RequestRegistration(string jsname)
        {
            var items = HttpContext.Current?.Items;
            if (items == null)
                return;
            var libraries = items["JavaScriptLibraries"] as List<string> ?? new List<string>();
            if (!libraries.Contains(jsname))
                libraries.Add(jsname);
            items["JavaScriptLibraries"] = libraries;
        }
    }
}

namespace DotNetNuke.ComponentModel
{
    public abstract class ComponentBase<TContract, TType> where TType : class, TContract, new()
    {
        private static TContract instance;

        public static TContract Instance
        {
            get
            {
                if (instance == null)
                    instance = new TType();
                return instance;
            }
        }
    }
}

namespace DotNetNuke.Web.Client.ClientResourceManagement
{
    /// <summary>
    /// Scripts and style sheets registered on a page, kept in the page's items
    /// ("ClientResources") as "provider|priority|path" in the order they come.
    /// </summary>
    public static class ClientResourceManager
    {
        private static void Add(Page page, string entry)
        {
            var resources = page.Items["ClientResources"] as List<string> ?? new List<string>();
            if (!resources.Contains(entry))
                resources.Add(entry);
            page.Items["ClientResources"] = resources;
        }

        public static void RegisterScript(Page page, string filePath, int priority, string provider)
            => Add(page, provider + "|" + priority + "|" + filePath);

        public static void RegisterStyleSheet(Page page, string filePath, int priority)
            => Add(page, "DnnPageHeaderProvider|" + priority + "|" + filePath);
    }
}

namespace DotNetNuke.UI.Skins
{
    public class SkinController
    {
        public static string RootContainer => "Containers";
        public static string RootSkin => "Skins";
    }
}

namespace DotNetNuke.UI.Containers
{
    public class Container : UserControl
    {
    }
}
