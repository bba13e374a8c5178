using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace ValbeLor;

/// <summary>
/// Size- and count-bounded daily log files under one directory. The live file is
/// agent-YYYYMMDD.log, named by UTC day; a full file is renamed to agent-YYYYMMDD.N.log.
/// Fail-open: write errors are counted in <see cref="Failures"/>, never thrown.
/// </summary>
public sealed class RollingFileLog : IDisposable
{
	public const long DefaultMaxBytes = 5 * 1024 * 1024;
	public const int DefaultMaxFiles = 10;

	// Clock seam; defaults to DateTime.UtcNow.
	private readonly Func<DateTime> _utcNow;
	private readonly LogDirectoryPolicy? _policy;
	private PinnedLogDirectory? _pin;
	private readonly object _gate = new();
	private StreamWriter? _writer;
	private string? _day;
	private int _failures;

	public RollingFileLog(
		string directory,
		long maxBytes = DefaultMaxBytes,
		int maxFiles = DefaultMaxFiles,
		Func<DateTime>? utcNow = null,
		LogDirectoryPolicy? policy = null
	)
	{
		LogDirectory = directory;
		// Sizes below 1 are raised to 1, so MaxFiles 0 still keeps the live file, and MaxBytes 0
		// rotates before every line written into a non-empty file.
		MaxBytes = maxBytes < 1 ? 1 : maxBytes;
		MaxFiles = maxFiles < 1 ? 1 : maxFiles;
		_utcNow = utcNow ?? (() => DateTime.UtcNow);
		_policy = policy;
	}

	public string LogDirectory { get; }
	public long MaxBytes { get; }
	public int MaxFiles { get; }

	/// <summary>Full path of the file currently being written. Null until the first line lands.</summary>
	public string? CurrentPath { get; private set; }

	/// <summary>Number of failed journal operations since start. Zero is the only healthy reading.</summary>
	public int Failures => Volatile.Read(ref _failures);

	/// <summary>Journal one line. Never throws: a broken directory increments <see cref="Failures"/>.</summary>
	public void Write(string level, string tag, string message)
	{
		try
		{
			var now = _utcNow();
			var line =
				$"{now.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)} [{level}] {tag}: {message}";
			// One writer at a time. _failures is bumped with Interlocked because Write's catch
			// increments it outside the lock.
			lock (_gate)
				WriteLocked(now, line);
		}
		catch
		{
			// Fail-open: count the failure and drop the writer so the next line reopens.
			Interlocked.Increment(ref _failures);
			lock (_gate)
				CloseWriter();
		}
	}

	public void Dispose()
	{
		lock (_gate)
		{
			CloseWriter();
			if (_pin is not null)
			{
				_pin.Dispose();
				_pin = null;
			}
		}
	}

	// Caller holds _gate.
	private void WriteLocked(DateTime now, string line)
	{
		// The key is the UTC day, so the file changes at UTC midnight, not local midnight.
		var day = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		if (_writer is null || _day != day)
			Open(day);
		// These are the bytes this line adds. UTF-8 is written without a BOM, so the file length
		// is exactly the sum of the lines written.
		var added = Utf8.GetByteCount(line) + Utf8.GetByteCount(Environment.NewLine);
		var length = _writer!.BaseStream.Length;
		// The length > 0 guard stops an oversized line from rotating forever. With MaxBytes 100, a
		// 200-byte line goes into an empty file, which then exceeds the limit by that line.
		if (length > 0 && length + added > MaxBytes)
			Rotate(day);
		_writer!.WriteLine(line);
	}

	// Caller holds _gate.
	private void Open(string day)
	{
		CloseWriter();
		// Acquired on the first open and kept across reopens; only Dispose releases it.
		_pin ??= PinnedLogDirectory.Acquire(LogDirectory, _policy);
		// Refuse to append through a link.
		var path = Path.Combine(LogDirectory, "agent-" + day + ".log");
		if (IsLink(path))
			throw new IOException($"{path} is a link; the journal writes regular files only");
		// Append mode starts at the end, so BaseStream.Length includes what an earlier process
		// wrote today.
		var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
		_writer = new StreamWriter(stream, Utf8) { AutoFlush = true };
		_day = day;
		CurrentPath = path;
		// Pruning after every open, rotation included, keeps the file count bounded as each new
		// file appears.
		Prune();
	}

	// Caller holds _gate. Closes the full file before it is renamed away.
	private void Rotate(string day)
	{
		// Taken before CloseWriter, because the rename needs the write handle released first.
		var full = CurrentPath!;
		CloseWriter();
		try
		{
			// With DAY.1 and DAY.3 present the next index is 4; gaps are not reused.
			var index = NextIndex(day);
			File.Move(full, Path.Combine(LogDirectory, $"agent-{day}.{index}.log"));
		}
		catch
		{
			// Reopening then appends to the unrotated file rather than losing lines.
			Interlocked.Increment(ref _failures);
		}
		// Runs whether or not the rename succeeded.
		Open(day);
	}

	// Caller holds _gate. Highest existing index for the day, plus one.
	private long NextIndex(string day)
	{
		long max = 0;
		foreach (var name in Directory.EnumerateFiles(LogDirectory, "agent-" + day + ".*.log"))
		{
			var match = NamePattern.Match(Path.GetFileName(name));
			// Group 2 is absent for the bare live file, so that file never sets the index.
			if (match.Success && match.Groups[2].Success
				&& long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
				&& n > max)
			{
				max = n;
			}
		}
		return max + 1;
	}

	// Caller holds _gate. MaxFiles counts every journal file across all days, newest first.
	private void Prune()
	{
		try
		{
			var files = new DirectoryInfo(LogDirectory).EnumerateFiles("agent-*.log")
				.Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0)
				.Select(f => (Info: f, Key: SortKey(f.Name)))
				.OrderByDescending(f => f.Key.Day, StringComparer.Ordinal)
				.ThenByDescending(f => f.Key.Index)
				.ToList();
			// The live file is exempt by name rather than by sort position.
			var current = Path.GetFileName(CurrentPath!);
			// Keeps the newest MaxFiles. With 10 allowed and 12 files on disk, the two oldest go.
			// Reparse points are neither counted nor deleted.
			foreach (var (info, _) in files.Skip(MaxFiles))
			{
				if (string.Equals(info.Name, current, StringComparison.OrdinalIgnoreCase))
					continue;
				try
				{
					info.Delete();
				}
				catch
				{
					Interlocked.Increment(ref _failures);
				}
			}
		}
		catch
		{
			Interlocked.Increment(ref _failures);
		}
	}

	// Day first, then index: a bare agent-DAY.log ranks above agent-DAY.N.log, so
	// the plain file is never the one pruned while a rotated sibling survives.
	internal static (string Day, long Index) SortKey(string fileName)
	{
		// Names that match agent-*.log but not the pattern get the key ("", -1), sort last, and
		// are pruned first.
		var match = NamePattern.Match(fileName);
		if (!match.Success)
			return ("", -1);
		if (!match.Groups[2].Success)
			return (match.Groups[1].Value, long.MaxValue);
		// An index too large for long gets 0, ranking below every parsable index of the same day.
		return long.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
			? (match.Groups[1].Value, n)
			: (match.Groups[1].Value, 0);
	}

	private static bool IsLink(string path)
	{
		var attributes = new FileInfo(path).Attributes;
		// (FileAttributes)(-1) is read as not a link, so a file not yet created is opened
		// normally.
		return attributes != (FileAttributes)(-1) && (attributes & FileAttributes.ReparsePoint) != 0;
	}

	private void CloseWriter()
	{
		try
		{
			_writer?.Dispose();
		}
		catch
		{
			// Close failing must not unwind the write path; the next open starts clean.
		}
		// Clearing _day as well forces the next write through Open.
		_writer = null;
		_day = null;
	}

	private static readonly Regex NamePattern = new(
		"^agent-(\\d{8})(?:\\.(\\d+))?\\.log$",
		RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	// No BOM.
	private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
}
