// Stands in for the host framework's logging types (Context.Interfaces.Logging).
using Context.Interfaces.Services;

namespace Context.Interfaces.Logging
{
	public enum LogLevel
	{
		Debug,
		Info,
		Warning,
		Error
	}

	public interface ILog
	{
		void Log(LogLevel level, string message, params object[] args);
		void LogDebug(string message, params object[] args);
		void LogInfo(string message, params object[] args);
		void LogWarning(string message, params object[] args);
		void LogError(string message, params object[] args);
	}

	public interface ILogService
	{
		void Log(LogLevel level, string message, params object[] args);
		void Log(LogLevel level, IContext context, string message, params object[] args);
		ILog GetLog(IContext context, string name);
	}
}
