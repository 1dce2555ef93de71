/*
 * Licensing contracts: URL constants for activation, trial unlocking and license type lookup; an
 * internal provider that loads and saves license lists; a handler that computes a status from an
 * app, a license, the previous status and a host; and a provider that reads and updates licenses,
 * signs them and checks their signatures with product keys, and caches statuses by key.
 */
using ElveZa.Abstractions;
using System.Collections.Generic;

namespace SelteRo.Common.Licensing.v3
{
	public static class Constants
	{
		public const string ActivationUrl = "https://www.licensing-vendor.example/DesktopModules/RegCore/Api3/Activate.aspx";

		public const string UnlockTrialUrl = "https://www.licensing-vendor.example/DesktopModules/RegCore/Api3/UnlockTrial.aspx";

		public const string GetLicenseTypeUrl = "https://www.licensing-vendor.example/DesktopModules/RegCore/Api3/GetLicenseType.aspx";
	}

	internal interface ILicenseFileProvider
	{
		IList<LicenseInfo> GetLicenses();

		void SaveLicenses(IList<LicenseInfo> value);
	}

	public interface ILicenseHandler
	{
		LicenseStatus GetStatus(IAppInfo app, LicenseInfo license, LicenseStatus prevStatus, string host);
	}

	public interface ILicenseProvider
	{
		IList<LicenseInfo> GetLicenses();

		void UpdateLicenses(IEnumerable<LicenseInfo> lics);

		bool CheckLicenseSignature(LicenseInfo lic, string productPublicKey);

		void SignLicense(LicenseInfo lic, string productPrivateKey);

		LicenseStatus GetCachedStatus(string cacheKey);

		void SetCachedStatus(string cacheKey, LicenseStatus status);
	}
}
