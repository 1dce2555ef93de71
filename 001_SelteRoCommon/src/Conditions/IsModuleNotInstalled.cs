/*
 * Passes only when no desktop module with the configured ModuleFriendlyName is found, and it
 * ignores any version setting.
 */
using DotNetNuke.Entities.Modules;

namespace SelteRo.Common.Conditions
{
    public class IsModuleNotInstalled : IConfigFolderConditionEvaluator
    {
        public ConditionDefinition Definition { get; set; }
        public AppInfo AppInfo { get; set; }

        public bool Evaluate()
        {
            DesktopModuleInfo module = DesktopModuleController.GetDesktopModuleByFriendlyName(Definition.Settings.GetValue<string>("ModuleFriendlyName", null));
            return module == null;
        }
    }
}
