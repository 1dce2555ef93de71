using DotNetNuke.Entities.Modules;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;

namespace SelteRo.Common.Dnn
{
    /// <summary>
    /// Reads and writes the built-in HTML module through reflection, so this code compiles without
    /// a reference to that module.
    /// </summary>
    public class HtmlModuleApi
    {
        /// <summary>
        /// Calling the "GetTopHtmlText" will return the latest Html Module content, but it does not have and "Updater" field
        /// So, we get the latest Workflow, and with that we do a "GetTopHtmlText" which returns the content and the Updater field
        /// </summary>
        /// <param name="mod"></param>
        /// <returns></returns>
        private static object GetHtmlContentObj(ModuleInfo mod, int userId = -1)
        {
            var htmlControlType = Type.GetType("DotNetNuke.Modules.Html.HtmlTextController, DotNetNuke.Modules.Html");
            var htmlTextController = htmlControlType == null ? null : Activator.CreateInstance(htmlControlType);

            if (htmlTextController == null) // DNN < 8 has no Html Module
                return null;

            var workflow = htmlControlType.GetMethod("GetWorkflow").Invoke(htmlTextController, new object[] { mod.ModuleID, mod.TabID, mod.PortalID });
            // The workflow is returned as a pair whose value is the workflow id.
            var workflowId = ((KeyValuePair<string, int>)workflow).Value;

            var methodInfo = htmlControlType.GetMethod("GetTopHtmlText");
            var htmlText = methodInfo.Invoke(htmlTextController, new object[] { mod.ModuleID, true, workflowId });

            if (htmlText == null) // Old Html module hasn't "Workflow"
            {
                // An empty content record is imported so the following lookup has a row to return.
                htmlControlType.GetMethod("ImportModule").Invoke(htmlTextController, new object[] { mod.ModuleID, "<htmltext><content></content></htmltext>", "5.1.0", userId });
                // Try Workflow again.
                htmlText = methodInfo.Invoke(htmlTextController, new object[] { mod.ModuleID, true, workflowId });
            }

            return htmlText;
        }

        public static string GetHtmlContent(ModuleInfo mod)
        {
            var htmlText = GetHtmlContentObj(mod);

            // Null when there is no HTML module or the lookup found no content.
            return htmlText == null ? null : (string)htmlText.GetType().GetProperty("Content").GetValue(htmlText, null);
        }

        public static void UpdateHtmlContent(ModuleInfo mod, string content)
        {
            var htmlControlType = Type.GetType("DotNetNuke.Modules.Html.HtmlTextController, DotNetNuke.Modules.Html");
            var htmlTextController = htmlControlType == null ? null : Activator.CreateInstance(htmlControlType);

            if (htmlTextController == null) // DNN < 8 has no Html Module
                return;

            // The version limit is read per portal and passed on so the update keeps history
            // within it.
            var maximumVersionHistory = (int)htmlControlType.GetMethod("GetMaximumVersionHistory").Invoke(htmlTextController, new object[] { mod.PortalID });

            var htmlText = GetHtmlContentObj(mod);

            htmlText.GetType().GetProperty("Content").SetValue(htmlText, content, null);

            // Saves the updated content object through the same controller instance.
            htmlControlType.GetMethod("UpdateHtmlText").Invoke(htmlTextController, new object[] { htmlText, maximumVersionHistory });
        }
    }
}
