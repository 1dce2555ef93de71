 
 

/*
 * App-relative paths to the common resource folder and to the common localization resx file inside
 * that folder.
 */
namespace SelteRo.Common.Constants
{
	public static class LocalizationConstants
	{
		public const string CommonLocalResourcesFolderPath = "~/DesktopModules/SelteRo/Common/App_LocalResources";
		public const string CommonLocalizationFile = "~/DesktopModules/SelteRo/Common/App_LocalResources/ElveZa.Common.resx";
	}
}
