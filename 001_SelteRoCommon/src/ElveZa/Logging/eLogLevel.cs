/*
 * Ordered log levels, Debug lowest to Fatal highest, and a logger contract that takes plain,
 * formatted or lazily built messages.
 */
namespace ElveZa.Logging
{
    /// <summary>
    /// Log levels; the upper-case names are the same levels.
    /// </summary>
    public enum eLogLevel
    {
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3,
        Fatal = 4,
        /// <summary>
        /// Each alias carries the same number as its pair, so DEBUG and Debug compare and switch as
        /// one value.
        /// </summary>
        DEBUG = Debug,
        INFO = Info,
        WARN = Warn,
        ERROR = Error,
        FATAL = Fatal
    }
}

namespace ElveZa.Logging.Services
{
    using System;

    public interface ISimpleLogger
    {
        void Log(eLogLevel level, string message);
        void Log(eLogLevel level, string format, params object[] args);
        void Log(eLogLevel level, Func<string> lazyMessage);
    }
}
