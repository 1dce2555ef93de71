/*
 * Configures a System.Net.Mail SmtpClient from DotNetNuke settings: host, port, connection limits,
 * SSL and credentials. Portal-level settings are used only when the portal selects portal SMTP
 * mode ("P") and names a server. In every other case the host settings are used, and the
 * connection limits always come from the host. The SMTP password is read as an encrypted setting
 * and decrypted with a key obtained through reflection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using SelteRo.Common.Actions;
using DotNetNuke;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Controllers;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using Microsoft.ApplicationBlocks.Data;

namespace SelteRo.Common
{
    /// <summary>
    /// Handles DNN SMTP server relational access for DNN Core 7.0.0+ and SMTPEnableSSL setting (introduced in DNN 6.0.0 and fully implemented in DNN 6.0.2)
    /// </summary>
    [Obsolete ("Use the IMailService in Common2")]
    public class SmtpUtil
    {
        [Obsolete ("Function signature has been simplified")]
        public static void Authenticate(SmtpClient smtpClient, Dictionary<string, string> portalSettings,
            ActionContext context)
        {
            // A missing portal passes Null.NullInteger, which makes usePortalSettings false, so
            // the host settings are used.
            Authenticate(smtpClient, context.Portal?.PortalId ?? Null.NullInteger);
        }

        [Obsolete ("Use the IMailService in Common2.")]
        public static void Authenticate (SmtpClient smtpClient, int? portalId)
        {
            Dictionary<string, string> portalSettings = portalId.HasValue ? PortalController.Instance.GetPortalSettings (portalId.Value) : null;

            // use portal specific settings if they exist
            bool usePortalSettings = portalId != Null.NullInteger &&
                                     (portalSettings != null) &&
                                     (portalSettings.GetOrDefault<string> ("SMTPmode", "").Equals ("P", StringComparison.OrdinalIgnoreCase)) &&
                                     (portalSettings.GetOrDefault<string> ("SMTPServer", "").Trim ().Length > 0);
            // settings and usePortalSettings must agree, because GetSmtpPassword reads the
            // password from the same source.
            Dictionary<string, string> settings = usePortalSettings
                ? portalSettings
                : HostController.Instance.GetSettingsDictionary ();

            string smtpServer = settings.GetOrDefault<string> ("SMTPServer", "");
            if (string.IsNullOrEmpty (smtpServer))
                throw new Exception (DotNetNuke.Services.Localization.Localization.GetString ("SMTPConfigurationProblem"));

            // process SMTP Server Setting
            string[] mailServer = smtpServer.Split (':');
            if (mailServer.Length > 0)
            {
                smtpClient.Host = mailServer[0];
                // "smtp:587" gives Host "smtp" and Port 587, and a value without a colon uses port
                // 25. A non-numeric port makes Convert.ToInt32 throw FormatException.
                smtpClient.Port = (mailServer.Length > 1) ? Convert.ToInt32 (mailServer[1]) : 25;
            }

            // process SMTP Connection Limit
            smtpClient.ServicePoint.MaxIdleTime = HostController.Instance.GetInteger ("SMTPMaxIdleTime", 2);
            smtpClient.ServicePoint.ConnectionLimit = HostController.Instance.GetInteger ("SMTPConnectionLimit", 1);

            // process SMTP Enable Secure Socket Layer Setting
            smtpClient.EnableSsl = settings.GetOrDefault<string> ("SMTPEnableSSL", "") == "Y";

            string SMTPAuthentication = settings.GetOrDefault<string> ("SMTPAuthentication", "");
            if ((SMTPAuthentication == "") || (SMTPAuthentication == "0"))
            {
                // anonymous, nothing to do
            }
            else if (SMTPAuthentication == "2")
            {
                // NTLM
                smtpClient.UseDefaultCredentials = true;
            }
            else
            {
                // BASIC
                string SMTPUsername = settings.GetOrDefault<string> ("SMTPUsername", "");
                string SMTPPassword = GetSmtpPassword (usePortalSettings, portalId.HasValue ? portalId.Value : Null.NullInteger, settings.GetOrDefault<string> ("SMTPPassword", ""));
                // Credentials are set only when both the username and the password are non-empty;
                // otherwise the client keeps its existing credential settings.
                if (!string.IsNullOrEmpty (SMTPUsername) && !string.IsNullOrEmpty (SMTPPassword))
                {
                    smtpClient.UseDefaultCredentials = false;
                    smtpClient.Credentials = new NetworkCredential (SMTPUsername, SMTPPassword);
                }
            }
        }


        /// <summary>
        /// Reads the encrypted SMTPPassword from the portal or from the host, whichever source
        /// Authenticate chose, and decrypts it with the DNN decryption key.
        /// </summary>
        private static string GetSmtpPassword (bool usePortalSettings, int portalId, string encryptedPassword)
        {
            if (usePortalSettings) {
                return PortalController.GetEncryptedString ("SMTPPassword", portalId, GetDecryptionKey ());
            }

            else {
                return HostController.Instance.GetEncryptedString ("SMTPPassword", GetDecryptionKey ());
            }
        }

        private static string GetDecryptionKey ()
        {
            // Calls a parameterless static method by reflection on a type in the DotNetNuke
            // assembly. This works only if that type and method exist in the loaded version.
            return typeof (HostController).Assembly.GetType ("DotNetNuke.Common.Utilities.Config").GetMethod ("GetDecryptionkey", new Type [0]).Invoke (null, new object [0]) as string;
        }
    }
}
