/*
 * Adds no members to Container, so it behaves like its base.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using DotNetNuke.Entities.Modules;
using DotNetNuke.UI.Containers;

namespace SelteRo.Common.Dnn
{
    public class ModuleContainer : Container
    {
    }
}
