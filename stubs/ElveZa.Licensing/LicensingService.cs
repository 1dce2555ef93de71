// Stand-in for the vendor's licensing service, which asks the vendor's licence server. This one
// answers as a licence server that refuses every installation: no feature is licensed.
using System.Collections.Generic;
using ElveZa.Application.Licensing.Services;

namespace ElveZa.Licensing
{
    public class LicensingService : ILicensingService
    {
        public string GetCacheKey() => "ElveZa.Licensing.NotLicensed";

        public IEnumerable<string> GetLicenseFeatures() => new string[0];
    }
}
