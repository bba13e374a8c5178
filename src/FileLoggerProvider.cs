/*
 * Routes Microsoft.Extensions.Logging output into the process-wide FileLog journal. Each logger
 * formats its message, appends any exception, and passes level name, category and text to
 * FileLog.Write, which drops failures and writes nothing off Windows.
 */
using Microsoft.Extensions.Logging;

namespace ValbeLor;

/// <summary>Microsoft.Extensions.Logging adapter: every ILogger write lands in <see cref="FileLog.Shared"/>. See RollingFileLog.</summary>
[ProviderAlias("File")]
public sealed class FileLoggerProvider : ILoggerProvider
{
	public ILogger CreateLogger(string categoryName) => new FileLogger(categoryName);

	/// <summary>
	/// Closes the journal that FileLog shares process-wide, not a file of this provider's own.
	/// </summary>
	public void Dispose() => FileLog.Close();

	private sealed class FileLogger(string category) : ILogger
	{
		public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

		/// <summary>
		/// Every level except None passes, so no filtering happens here.
		/// </summary>
		public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

		public void Log<TState>(
			LogLevel logLevel,
			EventId eventId,
			TState state,
			Exception? exception,
			Func<TState, Exception?, string> formatter
		)
		{
			if (!IsEnabled(logLevel))
				return;
			string message;
			try
			{
				message = formatter(state, exception);
			}
			catch
			{
				return; // a bad formatter loses one line
			}
			// The exception's ToString, stack trace included, follows on its own line.
			if (exception is not null)
				message += Environment.NewLine + exception;
			FileLog.Write(LevelName(logLevel), category, message);
		}
	}

	/// <summary>
	/// Any value outside the six named levels maps to "none".
	/// </summary>
	internal static string LevelName(LogLevel level) =>
		level switch
		{
			LogLevel.Trace => "trace",
			LogLevel.Debug => "debug",
			LogLevel.Information => "info",
			LogLevel.Warning => "warn",
			LogLevel.Error => "error",
			LogLevel.Critical => "critical",
			_ => "none",
		};
}
