/*
 * Reports whether the running application's name equals a fixed edition identifier string.
 */
using DotNetNuke.Application;

namespace SelteRo.Common.Dnn
{
    public class VersionUtils
    {

        public bool IsCommunityEdition
        {
            get { 
                return DotNetNukeContext.Current.Application.Name == "DNNCORP.CE";
            }
        }
    }
}
