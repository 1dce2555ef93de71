// Stand-in for DNN's DotNetNuke.Services.Exceptions: logged exceptions go to an in-memory event
// log.
using System;
using System.Collections.Generic;
using DotNetNuke.Entities.Modules;

namespace DotNetNuke.Services.Exceptions
{
    public class ModuleLoadException : Exception
    {
        public ModuleLoadException()
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }

        public ModuleLoadException(string message, Exception inner) : base(message, inner)
        {
        }

        public ModuleLoadException(string message, Exception inner, ModuleInfo ctx) : base(message, inner)
        {
            ModuleId = ctx?.ModuleID ?? -1;
        }

        public int ModuleId { get; } = -1;
    }

    public sealed class Exceptions
    {
        private static readonly List<Exception> log = new List<Exception>();

        /// <summary>
        /// The exceptions logged so far, newest last: the site's event log.
        /// </summary>
        public static IList<Exception> EventLog
        {
            get
            {
                lock (log)
                    return log.ToArray();
            }
        }

        public static void LogException(Exception exc)
        {
            lock (log)
                log.Add(exc);
        }

        public static void LogException(ModuleLoadException exc) => LogException((Exception) exc);
    }
}
