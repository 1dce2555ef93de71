// Stand-in for DNN's scheduler and installed packages over the in-memory site.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DotNetNuke.Framework;

namespace DotNetNuke.Services.Scheduling
{
    public class ScheduleItem
    {
        public int ScheduleID { get; set; }
        public string TypeFullName { get; set; }
        public string FriendlyName { get; set; }
        public bool Enabled { get; set; }
        public int TimeLapse { get; set; } = 1;
        public string TimeLapseMeasurement { get; set; } = "d";
    }

    public abstract class SchedulingProvider
    {
        private static readonly SchedulingProvider instance = new SiteSchedulingProvider();

        public static SchedulingProvider Instance() => instance;

        public abstract ArrayList GetSchedule();

        private class SiteSchedulingProvider : SchedulingProvider
        {
            public override ArrayList GetSchedule() => new ArrayList(Site.Schedule);
        }
    }
}

namespace DotNetNuke.Services.Installer.Packages
{
    public class PackageInfo
    {
        public int PackageID { get; set; }
        public int PortalID { get; set; } = -1;
        public string Name { get; set; }
        public string FriendlyName { get; set; }
        public string PackageType { get; set; }
        public Version Version { get; set; }
    }

    public interface IPackageController
    {
        IList<PackageInfo> GetExtensionPackages(int portalId, Func<PackageInfo, bool> predicate);
        PackageInfo GetExtensionPackage(int portalId, Func<PackageInfo, bool> predicate);
    }

    public class PackageController : ServiceLocator<IPackageController, PackageController>, IPackageController
    {
        public IList<PackageInfo> GetExtensionPackages(int portalId, Func<PackageInfo, bool> predicate)
            => Site.Packages.Where(p => p.PortalID == portalId || p.PortalID == -1).Where(predicate).ToList();

        public PackageInfo GetExtensionPackage(int portalId, Func<PackageInfo, bool> predicate)
            => GetExtensionPackages(portalId, predicate).FirstOrDefault();
    }
}
