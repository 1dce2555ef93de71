/*
 * A module load exception that carries a user-facing message alongside the admin message held in
 * Message. The friendly text defaults to the admin text. The WithHtmlEncode factories are the only
 * way to switch on HTML encoding, which the Get methods then apply to both messages.
 */
using System;
using System.Web;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Services.Exceptions;

namespace SelteRo.Common
{
    public class InternalException : ModuleLoadException
    {
        public string FriendlyMessage { get; set; }
        public bool HtmlEncode { get; private set; }
        /// <summary>
        /// Defaults to true; nothing in this class reads it.
        /// </summary>
        public bool ShowStacktraceForAdmins { get; set; } = true;

        public InternalException(string adminMessage, string friendlyMessage = null, Exception innerException = null) : base(adminMessage, innerException)
        {
            FriendlyMessage = friendlyMessage ?? adminMessage;
        }

        public InternalException(string adminMessage, ModuleInfo moduleInfo, string friendlyMessage = null, Exception innerException = null) : base(adminMessage, innerException, moduleInfo)
        {
            FriendlyMessage = friendlyMessage ?? adminMessage;
        }

        public string GetHtmlFriendlyMessage()
        {
            // Without the flag the text is returned unchanged, including any markup it contains.
            return HtmlEncode ? System.Web.HttpUtility.HtmlEncode(FriendlyMessage) : FriendlyMessage;
        }

        public string GetHtmlMessage()
        {
            return HtmlEncode ? System.Web.HttpUtility.HtmlEncode(Message) : Message;
        }
        public static InternalException WithHtmlEncode(string adminMessage, string friendlyMessage = null, Exception innerException = null)
        {
            return new InternalException(adminMessage, friendlyMessage, innerException) { HtmlEncode = true };
        }

        public static InternalException WithHtmlEncode(string adminMessage, ModuleInfo moduleInfo, string friendlyMessage = null, Exception innerException = null)
        {
            return new InternalException(adminMessage, moduleInfo, friendlyMessage, innerException) { HtmlEncode = true };
        }
    }
}
