/*
 * Delegate for logging a message at a level, with optional extra parameters.
 */
using ElveZa.Logging;

namespace SelteRo.Common.Logging
{
	public delegate void LoggerAction(eLogLevel logLevel, string message, params object[] parameters);
}
