/*
 * Passes when a desktop module with the configured ModuleFriendlyName exists and, when MinVersion
 * is set, the module's version is at least that value.
 */
using System;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Portals;

namespace SelteRo.Common.Conditions
{
    public class IsModuleInstalled : IConfigFolderConditionEvaluator
    {
        public ConditionDefinition Definition { get; set; }
        public AppInfo AppInfo { get; set; }

        public bool Evaluate()
        {
            DesktopModuleInfo module = DesktopModuleController.GetDesktopModuleByFriendlyName(Definition.Settings.GetValue<string>("ModuleFriendlyName", null));
            if (module == null)
                return false;

            string minVersionStr = Definition.Settings.GetValue<string>("MinVersion", null);
            if (minVersionStr == null)
                return true;

            // An unparsable MinVersion or module version fails the check instead of throwing.
            if (!System.Version.TryParse(minVersionStr, out var minVersion))
                return false;

            if (!System.Version.TryParse(module.Version, out var currentVersion))
                return false;

            // Example: with MinVersion "1.2", module version "1.5" passes and "1.1" fails.
            return currentVersion >= minVersion;
        }
    }
}
