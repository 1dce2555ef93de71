/*
 * Resolves the locale from the portal's active language code, creating a new LocaleController on
 * every call.
 */
using DotNetNuke.Entities.Portals;
using DotNetNuke.Services.Localization;

namespace SelteRo.Common.Dnn
{
    public class LocaleControllerEx
    {
        private LocaleController controller = new LocaleController();

        public Locale GetCurrentLocaleSafe(int portalId)
        {
            var code = PortalController.GetActivePortalLanguage(portalId);
            return new LocaleController().GetLocale(code);
        }
    }
}
