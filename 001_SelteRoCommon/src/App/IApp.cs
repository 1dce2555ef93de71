/*
 * Exposes the AppInfo of an application through a single read-only property.
 */
using ElveZa.Lib.ConfigFolder;

namespace SelteRo.Common.App
{
    public interface IApp
    {
        AppInfo AppInfo { get; }
    }
}
