/*
 * Turns an assembly's CodeBase URI into a local file path, with percent-escapes such as %20
 * decoded.
 */
using System;
using System.Reflection;

namespace SelteRo.Common
{
    public static class AssemblyEx
    {
        public static string GetAssemblyLocation(this Assembly assembly)
        {
            UriBuilder uri = new UriBuilder(assembly.CodeBase);
            return Uri.UnescapeDataString(uri.Path);
        }
    }
}
