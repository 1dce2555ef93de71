/*
 * Exception for a required action parameter that is missing or invalid. Each constructor builds a
 * detailed message naming the action type and module ID, and passes a fixed generic text as the
 * second base argument.
 */
using SelteRo.Common.Actions.Response;
using DotNetNuke.Entities.Modules;
using ElveZa.Ioc;
using ElveZa.Lib.Helpers.Caching.Services;
using ElveZa.Lib.Helpers.Types;
using ElveZa.Lib.Helpers.Types.Extensions;
using System;
using System.Runtime.ExceptionServices;
using System.Reflection;
using System.Web;
using System.Web.UI;

namespace SelteRo.Common.Actions
{
    public class RequiredParameterException : InternalException
    {
        /// <summary>
        /// For example, requiredMessage "Url is required" with additionalMessage "Check settings"
        /// gives "Url is required Check settings (action: Redirect, module: 42)"; a null module
        /// leaves the ID empty.
        /// </summary>
        public RequiredParameterException(string requiredMessage, ModuleInfo moduleInfo, string actionType, string additionalMessage, Exception innerException = null) : base($"{requiredMessage}{(additionalMessage != null ? " " + additionalMessage : "")} (action: {actionType}, module: {moduleInfo?.ModuleID})", "Something went wrong. Please contact the site administrators for help.", innerException)
        {
        }

        public RequiredParameterException(string requiredMessage, ModuleInfo moduleInfo, string actionType, Exception innerException = null) : this(requiredMessage, moduleInfo, actionType, null, innerException)
        {
        }

        /// <summary>
        /// For example, parameter Url with no additional message gives "Missing required value for
        /// field Url. (action: Redirect, module: 42)".
        /// </summary>
        public RequiredParameterException(ModuleInfo moduleInfo, string actionType, string parameterName, string additionalMessage, Exception innerException = null) : base($"Missing required value for field {parameterName}.{(additionalMessage != null ? " " + additionalMessage : "")} (action: {actionType}, module: {moduleInfo?.ModuleID})", "Something went wrong. Please contact the site administrators for help.", innerException)
        {
        }

        public RequiredParameterException(ModuleInfo moduleInfo, string actionType, string parameterName, Exception innerException = null) : this(moduleInfo, actionType, parameterName, null, innerException)
        {
        }
    }
}
