/*
 * Describes an installed application: its identity, build and version data, paths and URLs,
 * activation, debug and develop flags, and a master cache key. Some members are read-only, and
 * GetActivationUrl needs the DNN portal settings to build its string.
 */
using DotNetNuke.Entities.Portals;
using ElveZa.Abstractions;
using System;

namespace SelteRo.Common
{
	public interface IAppInfo
	{
		string ApiVersion { get; set; }

		string BasePath { get; set; }

		string BaseUrl { get; set; }

		string Build { get; set; }

		DateTime? BuildDate { get; set; }

		string BuyUrl { get; }

		string Code { get; set; }

		string CommonPath { get; }

		string CommonUrl { get; }

		string CommonVersion { get; }

		string DocUrl { get; }

		string HostGuid { get; }

		bool IsActivated { get; set; }

		bool IsDebug { get; set; }

		bool IsDevelop { get; set; }

		string Key { get; set; }

		string MachineName { get; }

		string MasterCacheKey { get; set; }

		string GetActivationUrl(PortalSettings portal);

		string Name { get; set; }

		string ProductUrl { get; set; }

		bool SupportsWebAPI { get; set; }

		string UpgradeUrl { get; }

		string Version { get; set; }
	}
}
