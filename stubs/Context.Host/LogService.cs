// Stands in for the host framework's log service, which is not part of this repository: appends
// lines to the log file that the configuration names (to standard error when it names none).
using System;
using System.IO;
using Context.Interfaces.Logging;
using Context.Interfaces.Services;

namespace Context.Host
{
	public class LogService : ILogService
	{
		private readonly string fileName;
		private readonly object syncLock = new object();

		public LogService(string fileName)
		{
			this.fileName = fileName;
			if (fileName != null)
				Directory.CreateDirectory(Path.GetDirectoryName(fileName));
		}

		public void Log(LogLevel level, string message, params object[] args)
		{
			Write(level, null, message, args);
		}

		public void Log(LogLevel level, IContext context, string message, params object[] args)
		{
			Write(level, context == null ? null : context.Name, message, args);
		}

		public ILog GetLog(IContext context, string name)
		{
			return new ContextLog(this, name ?? (context == null ? null : context.Name));
		}

		private void Write(LogLevel level, string source, string message, object[] args)
		{
			if (args != null && args.Length > 0)
				message = String.Format(message, args);
			var line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, level,
				source == null ? "" : "[" + source + "] ", message);
			lock (syncLock)
			{
				if (fileName == null)
					Console.Error.WriteLine(line);
				else
					File.AppendAllText(fileName, line + Environment.NewLine);
			}
		}

		private class ContextLog : ILog
		{
			private readonly LogService service;
			private readonly string source;

			public ContextLog(LogService service, string source)
			{
				this.service = service;
				this.source = source;
			}

			public void Log(LogLevel level, string message, params object[] args)
			{
				service.Write(level, source, message, args);
			}

			public void LogDebug(string message, params object[] args)
			{
				Log(LogLevel.Debug, message, args);
			}

			public void LogInfo(string message, params object[] args)
			{
				Log(LogLevel.Info, message, args);
			}

			public void LogWarning(string message, params object[] args)
			{
				Log(LogLevel.Warning, message, args);
			}

			public void LogError(string message, params object[] args)
			{
				Log(LogLevel.Error, message, args);
			}
		}
	}
}
