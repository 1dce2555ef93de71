/*
 * Launch and Break have empty bodies, so calling them has no effect.
 */
using System.Diagnostics;
using System.Web;

namespace SelteRo.Common
{
    public static class Debugger
    {
        public static void Launch()
        {
        }

        public static void Break()
        {
        }
    }
}
