/*
 * Obsolete helper that returns an exception's ToString text. A null exception throws
 * NullReferenceException.
 */
using System;
using System.Web;
using DotNetNuke.Common;

namespace SelteRo.Common.Logging
{
    public static class LoggerUtil
    {
        [Obsolete("Use Exception.ToString() instead.")]
        public static string FlattenException(Exception exception)
        {
            return (exception).ToString();
        }
    }
}
