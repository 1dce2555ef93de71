// Stand-in for DNN's DotNetNuke.Abstractions: the portal contracts the library reads.
namespace DotNetNuke.Abstractions.Portals
{
    /// <summary>
    /// DNN's IPortalSettings declares many more members than these four.
    /// </summary>
    public interface IPortalSettings
    {
        int PortalId { get; }
        string AdministratorRoleName { get; }
        string DefaultPortalAlias { get; }
        string CultureCode { get; }
    }

    public interface IPortalAliasInfo
    {
        int PortalAliasId { get; set; }
        int PortalId { get; set; }
        string HttpAlias { get; set; }
        string CultureCode { get; set; }
    }

    public interface IPortalInfo
    {
        int PortalId { get; }
        string PortalName { get; }
    }
}
