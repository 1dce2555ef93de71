/*
 * Two log targets for TypedLogger. One passes messages to DNN's logger at the matching level, and
 * the other appends a formatted line to a file that is chosen per message from its data. Both
 * targets turn an exception into text before writing it.
 */
using System;
using System.IO;
using DotNetNuke.Instrumentation;
using ElveZa.Logging;

namespace SelteRo.Common.Logging.Target
{
    /// <summary>
    /// Writes to DNN's log.
    /// </summary>
    public class DnnTarget<T> : ILogTarget<T> where T : class
    {
        /// <summary>
        /// The logger is named after TypedLogger&lt;T&gt;. Because the field is static, one logger
        /// is created per closed T and shared by every instance.
        /// </summary>
        private static readonly ILog log = LoggerSource.Instance.GetLogger(typeof(TypedLogger<T>));

        public void Log(eLogLevel level, T data, string message)
        {
            switch (level)
            {
                case eLogLevel.Debug: log.Debug(message); break;
                case eLogLevel.Info: log.Info(message); break;
                case eLogLevel.Warn: log.Warn(message); break;
                case eLogLevel.Error: log.Error(message); break;
                // Fatal and any value outside the four levels above are written here.
                default: log.Fatal(message); break;
            }
        }

        public void Log(eLogLevel level, T data, Exception ex)
        {
            // Exceptions below Fatal, including Debug ones, are logged as errors.
            if (level >= eLogLevel.Fatal)
                log.Fatal(ex.Message, ex);
            else
                log.Error(ex.Message, ex);
        }
    }

    /// <summary>
    /// Appends one line a message to the file that pathFn gives, as formatFn writes it.
    /// </summary>
    public class SimpleFileTarget<T> : ILogTarget<T> where T : class
    {
        private static readonly object fileLock = new object();
        private readonly Func<T, string> pathFn;
        private readonly Func<eLogLevel, T, string, string> formatFn;

        public SimpleFileTarget(Func<T, string> pathFn, Func<eLogLevel, T, string, string> formatFn)
        {
            this.pathFn = pathFn;
            this.formatFn = formatFn;
        }

        public void Log(eLogLevel level, T data, string message)
        {
            var path = pathFn(data);
            var line = formatFn(level, data, message) + Environment.NewLine;
            // The lock is static per closed T, so concurrent appends from this T's targets do not
            // interleave in one file. Targets for another T use a different lock.
            lock (fileLock)
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.AppendAllText(path, line);
            }
        }

        public void Log(eLogLevel level, T data, Exception ex) => Log(level, data, ex.ToString());
    }
}
