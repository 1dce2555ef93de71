/*
 * A concrete ApiContext that adds nothing to its base.
 */
using DotNetNuke.Entities.Modules;

namespace SelteRo.Common.Api
{
    public class SimpleApi : ApiContext
    {
        public SimpleApi() : base()
        {
            
        }
    }
}
