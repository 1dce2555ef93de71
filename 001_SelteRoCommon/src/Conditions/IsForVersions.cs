/*
 * Limits a condition to versions of the current app. It takes the VersionLimits entry whose
 * AppCode equals the app's code and checks the installed package, found by app name, against that
 * entry's optional bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Services.Installer.Packages;

namespace SelteRo.Common.Conditions
{
    public class IsForVersions : IConfigFolderConditionEvaluator
    {
        public ConditionDefinition Definition { get; set; }
        public AppInfo AppInfo { get; set; }

        public bool Evaluate()
        {
            var limit = Definition.Settings.GetValue<IList<object>>("VersionLimits", new List<object>()).ToList().FirstOrDefault(x => ((x as SettingsDictionary)?["AppCode"])?.ToString() == AppInfo.Code) as SettingsDictionary;
            // No entry for this app means no limit, so the condition passes.
            if(limit == null)
                return true;

            var dbVersion = ServiceLocator<IPackageController, PackageController>
                .Instance
                .GetExtensionPackage(-1, p => p.Name == AppInfo.Name)
                ?.Version;
            if(dbVersion == null)
                return false;
            
            // Bounds are inclusive: with MinVersion 2.0 and MaxVersion 3.0, versions 2.0 and 3.0
            // pass, while 1.9 and 3.1 fail.
            if (limit.ContainsKey("MinVersion") && new Version(limit["MinVersion"].ToString()) > dbVersion)
                return false;

            if (limit.ContainsKey("MaxVersion") && new Version(limit["MaxVersion"].ToString()) < dbVersion)
                return false;

            return true;
        }
    }
}
