using System;
using System.Collections.Generic;
using ElveZa.Logging;
using SelteRo.Common.Logging.Target;

namespace SelteRo.Common.Logging
{
    /// <summary>
    /// Type argument of loggers that carry no data with their messages.
    /// </summary>
    public class Unused
    {
    }

    /// <summary>
    /// Hands each message that reaches the level FnLevel gives for its data to every target.
    /// </summary>
    public class TypedLogger<T> where T : class
    {
        /// <summary>
        /// The lowest level logged, given the data and the level of a message.
        /// </summary>
        public Func<T, eLogLevel, eLogLevel> FnLevel { get; set; } = (data, level) => eLogLevel.Debug;

        public List<ILogTarget<T>> Targets { get; } = new List<ILogTarget<T>>();

        private bool IsEnabled(eLogLevel level, T data) => level >= FnLevel(data, level);

        public void Log(eLogLevel level, T data, string message)
        {
            if (!IsEnabled(level, data))
                return;
            foreach (var target in Targets)
                target.Log(level, data, message);
        }

        public void Log(eLogLevel level, T data, Exception ex)
        {
            if (!IsEnabled(level, data))
                return;
            foreach (var target in Targets)
                target.Log(level, data, ex);
        }

        public void Error(Exception ex) => Log(eLogLevel.Error, null, ex);
    }
}
