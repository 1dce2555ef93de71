using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveZa.Application.Licensing.Services
{
    /// <summary>
    /// The licence of the installation, as the vendor's licensing service reports it.
    /// </summary>
    public interface ILicensingService
    {
        /// <summary>
        /// Changes whenever the licence does, so results cached for one licence are dropped.
        /// </summary>
        string GetCacheKey();

        IEnumerable<string> GetLicenseFeatures();
    }
}

namespace ElveZa.Licensing.Model
{
    public class FeatureItem
    {
        public FeatureItem(bool isLicensed, string feature)
        {
            IsLicensed = isLicensed;
            Feature = feature;
        }

        public bool IsLicensed { get; }
        public string Feature { get; }
    }
}

namespace ElveZa.Licensing
{
    /// <summary>
    /// An action implementation that needs a licensed feature.
    /// </summary>
    public interface FeatureLock
    {
        string GetFeature(object action);
    }

    public class FeatureNotLicensedException : Exception
    {
        public FeatureNotLicensedException(string feature)
            : base("The feature '" + feature + "' is not licensed.")
        {
            Feature = feature;
        }

        public string Feature { get; }
    }

    public static class ILicensingServiceExtensions
    {
        public static bool IsFeatureLicensed(IEnumerable<string> features, string feature)
            => features != null && feature != null && features.Contains(feature, StringComparer.OrdinalIgnoreCase);

        public static void ThrowNotLicensed(string feature) => throw new FeatureNotLicensedException(feature);
    }
}
