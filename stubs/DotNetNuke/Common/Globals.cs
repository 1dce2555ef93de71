// Stand-in for DNN's DotNetNuke.Common.Globals: the site's paths and URLs.
namespace DotNetNuke.Common
{
    public static class Globals
    {
    }
}
