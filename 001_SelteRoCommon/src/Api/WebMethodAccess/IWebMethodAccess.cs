/*
 * Decides, from the DNN portal, user, tab and module, whether access is granted.
 */
namespace SelteRo.Common.Api.WebMethodAccess
{
	public interface IWebMethodAccess
	{
		bool HasAccess(DotNetNuke.Entities.Portals.PortalSettings portal, DotNetNuke.Entities.Users.UserInfo user, DotNetNuke.Entities.Tabs.TabInfo tabInfo, DotNetNuke.Entities.Modules.ModuleInfo moduleInfo);
	}
}
