// Stand-in for DNN's DotNetNuke.Instrumentation: the site log, kept in memory.
using System;
using System.Collections.Generic;

namespace DotNetNuke.Instrumentation
{
    public interface ILog
    {
        void Debug(object message);
        void Info(object message);
        void Warn(object message);
        void Error(object message);
        void Error(object message, Exception exception);
        void Fatal(object message);
        void Fatal(object message, Exception exception);
    }

    public class LoggerSource
    {
        private static readonly List<string> entries = new List<string>();

        public static LoggerSource Instance { get; } = new LoggerSource();

        /// <summary>
        /// The lines logged so far, as "LEVEL logger message".
        /// </summary>
        public static IList<string> Entries
        {
            get
            {
                lock (entries)
                    return entries.ToArray();
            }
        }

        public ILog GetLogger(Type type) => new Logger(type.FullName);

        private class Logger : ILog
        {
            private readonly string name;

            public Logger(string name)
            {
                this.name = name;
            }

            /// <summary>
            /// Every level is kept, Debug included, with none of the threshold filtering that a
            /// configured log4net logger applies.
            /// </summary>
            private void Write(string level, object message, Exception exception = null)
            {
                var line = level + " " + name + " " + message + (exception == null ? "" : " " + exception);
                lock (entries)
                    entries.Add(line);
            }

            public void Debug(object message) => Write("DEBUG", message);
            public void Info(object message) => Write("INFO", message);
            public void Warn(object message) => Write("WARN", message);
            public void Error(object message) => Write("ERROR", message);
            public void Error(object message, Exception exception) => Write("ERROR", message, exception);
            public void Fatal(object message) => Write("FATAL", message);
            public void Fatal(object message, Exception exception) => Write("FATAL", message, exception);
        }
    }
}
