/*
 * A log target that records a message or an exception together with typed data.
 */
using ElveZa.Logging;
using System;
 

namespace SelteRo.Common.Logging.Target
{
	public interface ILogTarget<T> where T : class
	{
		void Log(eLogLevel level, T data, string message);

		void Log(eLogLevel level, T data, Exception ex);
	}
}
