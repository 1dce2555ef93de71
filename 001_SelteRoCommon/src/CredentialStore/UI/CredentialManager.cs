/*
 * Lists credential type definitions from the portal's CredentialTypes config folder.
 */
using System.IO;
using System.Collections.Generic;
using SelteRo.Common.ConfigFolder;

namespace SelteRo.Common.CredentialStore.UI
{
	public static class CredentialManager
	{
		public static Dictionary<string, CredentialTypeDefinition> CredentialTypeDefs
		{
			get
			{
				// A new ConfigFolder is built on every read, passing AppInfo.DnnMasterCacheKey as
				// its cache key.
				ConfigFolder<CredentialTypeDefinition> configs = new ConfigFolder<CredentialTypeDefinition>(Path.Combine(DotNetNuke.Common.Globals.ApplicationMapPath, "DesktopModules/SelteRo/Common", "Config", "CredentialTypes"), AppInfo.DnnMasterCacheKey);
				// Results are keyed by each definition's Id and Name fields.
				return configs.GetItems(eCommonConfigLoadOrder.DontLoad, null, "Id,Name");
			}
		}
	}
}
