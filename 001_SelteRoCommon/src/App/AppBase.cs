/*
 * Resolves product codes to installed DNN extension packages and to app types loaded by
 * assembly-qualified name, then exposes each type's public static Instance property as IApp or
 * IEventRouter. Two case-insensitive tables drive this: one maps codes to type names and the other
 * maps codes to package friendly names. The tables do not hold the same codes, so one code may
 * resolve to a package but not to a type, or the reverse. GetByProductCode answers a failed lookup
 * with null, while GetAppEventRouter throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelteRo.Common.EventRouting;
using DotNetNuke.Services.Installer.Packages;
using PackageController = DotNetNuke.Services.Installer.Packages.PackageController;

namespace SelteRo.Common.App
{
    public abstract class AppBase : IApp
    {
        /// <summary>
        /// Only the codes in this table can resolve to an app type, and lookup ignores case, so
        /// "schd" and "SCHD" match. Each value is an assembly-qualified "Type, Assembly" name for
        /// Type.GetType.
        /// </summary>
        private static readonly Dictionary<string, string> appsTypeStrByProductCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"SCHD", "SelteRo.SharpScheduler.Core.App, SelteRo.SharpScheduler.Core"},
            {"AFORM", "garvidex.ActionForm.Core.App, garvidex.ActionForm.Core"},
            {"AGRID", "SelteRo.ActionGrid.Core.App, SelteRo.ActionGrid.Core"},
            {"DNNAPIS", "SelteRo.DnnApiEndpoint.Core.App, SelteRo.DnnApiEndpoint.Core"},
            {"EASYC", "SelteRo.EasyContainer.Core.App, SelteRo.EasyContainer.Core"},
            {"INFOB", "SelteRo.InfoBox.Core.App, SelteRo.InfoBox.Core"},
            {"MYTOK", "garvidex.MyTokens.Core.App, garvidex.MyTokens.Core"},
            {"NAVXP", "SelteRo.NavXp.Core.App, SelteRo.NavXp.Core"},
            {"SBST", "SelteRo.SearchBoost.Core.App, SelteRo.SearchBoost.Core"},
            {"SHARPCDN", "SelteRo.SharpCdn.App, SelteRo.SharpCdn"},
            {"TABSP", "garvidex.TabsPro.Core.App, garvidex.TabsPro.Core"},
            {"URLRW", "SelteRo.SeoUrlAdapter.Core.App, SelteRo.SeoUrlAdapter.Core"},
            {"RDTLK", "garvidex.RedirectToolkit.Core.App, garvidex.RedirectToolkit"},

            {"PAGEBLDR", "ElveZa.PageBuilder.Core.App, ElveZa.PageBuilder"},
        };

        /// <summary>
        /// Codes that appear only here, such as "PDF", can be found as packages while GetAppType
        /// returns null for them.
        /// </summary>
        private static readonly Dictionary<string, string> packageFriendlyNamesByAppCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // These are OLD package names
            {"AFORM", "garvidex.ActionForm"},
            {"AGRID", "garvidex.ActionGrid"},
            {"DNNAPIS", "garvidex.DnnApiEndpoint"},
            {"SCHD", "garvidex.SharpScheduler"},
            {"EASYC", "garvidex.EasyContainer"},
            {"INFOB", "garvidex.InfoBox"},
            {"MYTOK", "garvidex.MyTokens"},
            {"NAVXP", "garvidex.NavXp"},
            {"SBST", "garvidex.SearchBoost.Input"},
            {"SHARPCDN", "garvidex.SharpCdn"},
            {"TABSP", "garvidex.TabsPro"},
            {"URLRW", "URL Management"},
            
            // New package names
            {"FILEMNGM", "SelteRo.FileManagement"},
            {"UIPATH", "SelteRo.UiPath"},
            {"PAASKIN", "ElveZa"},
            {"EXGEN", "SelteRo.Excel"},
            {"PDF", "SelteRo.PdfGenerator"},
            {"SALESFORCE", "SelteRo.Salesforce"},
            {"USRMGMT", "SelteRo.UserManagement"},
            {"DYNCRM", "SelteRo.DynamicsCrm"},
            {"SBSTPDF", "SelteRo.SearchBoost.PdfIndexerWithPdfBox"},
            {"PAACONF", "App Builder"},
            {"PAPSLACK", "ElveZa.Integrations.Slack"},
            {"DASHBOARD", "ElveZa Dashboard"},
            {"PAGEBLDR", "ElveZa PageBuilder"},
            {"AUTHORIZE", "SelteRo.Authorize.Net"},
            {"BLUEFIN", "SelteRo.Bluefin"},
            {"CLICKATELL", "SelteRo.Clickatell"},
            {"EMSYNC", "SelteRo.EmailSync"},
            {"EMAILVER", "SelteRo.EmailVerification"},
            {"MAILCHIMP", "SelteRo.Mailchimp"},
            {"MA", "SelteRo.Marketing"},
            {"PAYPAL", "SelteRo.PayPal"},
            {"STRIPE", "SelteRo.Stripe"},
            {"TWILIOSMS", "SelteRo.TwilioSms"},
            {"RDTLK", "Redirection Rule Management"},
            {"BARCODE", "SelteRo.BarcodeGenerator"},
            {"BEEFREE", "ActionForm.BeeFreeIntegration"},
            {"CAMPAIGNM", "ActionForm.CampaignMonitor"},
            {"CONSTANTC", "ActionForm.ConstantContact"},
            {"PORTAL", "SelteRo.PortalManagement"},
            {"OIDC", "DNN OpenIdConnect Authentication Provider"},
            {"SEGM", "ElveZa.Segment"},
            {"OPENAI", "ElveZa.OpenAi"},
            {"PASSKEY", "ElveZa.Passkey"},
        };


        /// <summary>
        /// Searches the packages of all portals (-1). A package matches when its friendly name is
        /// in the table above, ignoring case, or begins with one of the prefixes. The "garvidex."
        /// prefix includes the dot and the other two do not.
        /// </summary>
        public static IList<PackageInfo> GetSelteRoPackages()
        {
            return PackageController.Instance.GetExtensionPackages(-1, p =>
                packageFriendlyNamesByAppCode.Values.Contains(p.FriendlyName, StringComparer.OrdinalIgnoreCase) ||
                p.FriendlyName.StartsWith("garvidex.", StringComparison.OrdinalIgnoreCase) ||
                p.FriendlyName.StartsWith("SelteRo", StringComparison.OrdinalIgnoreCase) ||
                p.FriendlyName.StartsWith("ElveZa", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// An unknown code returns null without querying the package controller. A known code is
        /// matched by exact friendly name, ignoring case, within the given portal.
        /// </summary>
        public static PackageInfo GetPackageByAppCode(int portalId, string productCode)
        {
            if (packageFriendlyNamesByAppCode.TryGetValue(productCode, out var packageFriendlyName))
            {
                return PackageController.Instance.GetExtensionPackage(portalId, p =>
                    string.Equals(p.FriendlyName, packageFriendlyName, StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }

        public abstract AppInfo AppInfo { get; protected set; }

        /// <summary>
        /// Returns null when the code is unknown, the type cannot be loaded, there is no public
        /// static Instance property, or its value does not implement IApp.
        /// </summary>
        public static IApp GetByProductCode(string productCode)
        {
            var appType = GetAppType(productCode);
            var instanceProperty = appType?.GetProperty("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty);

            return instanceProperty?.GetValue(null, null) as IApp;
        }

        /// <summary>
        /// Unlike GetByProductCode, failures throw, with separate messages for an unknown app and
        /// for an instance that does not implement IEventRouter.
        /// </summary>
        public static IEventRouter GetAppEventRouter(string productCode)
        {
            var appType = GetAppType(productCode);

            if (appType == null)
            {
                throw new Exception("The requested App was not found.");
            }

            var instance = appType.GetProperty("Instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.GetProperty).GetValue(null, null) as IEventRouter;

            if (instance == null)
            {
                throw new Exception("The requested App does not support event routing. Please upgrade to newer version.");
            }

            return instance;
        }

        /// <summary>
        /// Type.GetType with an assembly-qualified name returns null, rather than throwing, when
        /// the type or its assembly cannot be loaded.
        /// </summary>
        public static Type GetAppType(string productCode)
        {
            if (appsTypeStrByProductCode.TryGetValue(productCode, out var typeName))
            {
                return Type.GetType(typeName);
            }

            return null;
        }
    }
}
