using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ValbeLor;

/// <summary>Process-wide journal under <see cref="Dir"/>, backed by <see cref="RollingFileLog"/>.</summary>
public static class FileLog
{
	public static readonly string Dir = Path.Combine(AgentConfig.Dir, "logs");
	/// <summary>
	/// Built on first use only. Off Windows the value is null and every write is a no-op.
	/// </summary>
	private static readonly Lazy<RollingFileLog?> _shared = new(() =>
		OperatingSystem.IsWindows()
			? new RollingFileLog(Dir)
			: null);

	// Null when not running on Windows.
	public static RollingFileLog? Shared => _shared.Value;

	public static void Write(string level, string tag, string message)
	{
		try
		{
			Shared?.Write(level, tag, message);
		}
		catch
		{
			// Fail-open: logging never throws to the caller.
		}
	}

	/// <summary>Command-line switches (the part before '='), space-separated, or "none".</summary>
	public static string SwitchNames(IEnumerable<string> args) =>
		args.Where(a => a.StartsWith("--", StringComparison.Ordinal))
			.Select(a => a.Split('=', 2)[0])
			.ToList() is { Count: > 0 } switches
			? string.Join(' ', switches)
			: "none";

	/// <summary>Release the shared journal's open file before process exit.</summary>
	public static void Close()
	{
		try
		{
			// IsValueCreated avoids building a journal just to dispose it.
			if (_shared.IsValueCreated)
				_shared.Value?.Dispose();
		}
		catch
		{
			// best-effort only
		}
	}
}

/// <summary>
/// Buffers characters into lines; each newline emits one journal entry with the fixed tag and
/// level. Carriage returns are dropped, so CRLF and LF give the same entry.
/// </summary>
public sealed class FileLogTextWriter : TextWriter
{
	private readonly string _tag;
	private readonly string _level;
	private readonly StringBuilder _line;

	public FileLogTextWriter(string tag, string level = "info")
	{
		_tag = tag;
		_level = level;
		_line = new StringBuilder();
	}

	public override Encoding Encoding => Encoding.UTF8;

	public override void Write(char value)
	{
		if (value == '\n')
		{
			Emit();
			return;
		}

		if (value != '\r')
			_line.Append(value);
	}

	public override void Flush()
	{
		// A partial line is written as its own entry. An empty buffer writes nothing, whereas a
		// bare newline emits an empty entry.
		if (_line.Length > 0)
			Emit();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
			Flush();
		base.Dispose(disposing);
	}

	private void Emit()
	{
		FileLog.Write(_level, _tag, _line.ToString());
		_line.Clear();
	}
}
