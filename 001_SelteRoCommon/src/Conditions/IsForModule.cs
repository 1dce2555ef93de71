/*
 * Passes when AppCodes is empty or when the current app's Code equals one of the listed codes
 * after trimming.
 */
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Entities.Portals;

namespace SelteRo.Common.Conditions
{
    public class IsForModule : IConfigFolderConditionEvaluator
    {
        public ConditionDefinition Definition { get; set; }
        public AppInfo AppInfo { get; set; }

        public bool Evaluate()
        {
            var appCodes = Definition.Settings.GetValue<IList<object>>("AppCodes", new List<object>()).Select(appCode => appCode.ToString()).ToList();
            if (!appCodes.Any())
                return true;

            // Example: with AppCodes [" A ", "B"], an app coded "A" passes, and one coded "C"
            // fails.
            return appCodes.Select(x => x.Trim()).Any(x => x == AppInfo.Code);
        }
    }
}
