using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ValbeLor;

/// <summary>One entry the backend hears with the next pulse.</summary>
public sealed record RemoteLogEntry(DateTimeOffset At, string Level, string Tag, string Message, JsonElement? Data);

/// <summary>
/// What the service reports: each entry goes to the host's logging (the journal through
/// FileLoggerProvider, the console here) and waits for the backend's next pulse. Data comes as an
/// object, a dictionary, or two or more (key, value) pairs.
/// </summary>
public static class RemoteLog
{
    /// <summary>Entries kept for the backend while it cannot be reached; the oldest go first.</summary>
    public const int MaxPending = 500;

    private static readonly ConcurrentQueue<RemoteLogEntry> pending = new();

    /// <summary>Set by the host at start.</summary>
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    public static void Info(string tag, string message, object? data = null) => Write(LogLevel.Information, tag, message, data);
    public static void Info(string tag, string message, Dictionary<string, object?>? data) => Write(LogLevel.Information, tag, message, data);
    public static void Info(string tag, string message, (string Key, object? Value) first, (string Key, object? Value) second,
        params (string Key, object? Value)[] more) => Write(LogLevel.Information, tag, message, Fields(first, second, more));

    public static void Warn(string tag, string message, object? data = null) => Write(LogLevel.Warning, tag, message, data);
    public static void Warn(string tag, string message, Dictionary<string, object?>? data) => Write(LogLevel.Warning, tag, message, data);
    public static void Warn(string tag, string message, (string Key, object? Value) first, (string Key, object? Value) second,
        params (string Key, object? Value)[] more) => Write(LogLevel.Warning, tag, message, Fields(first, second, more));

    public static void Error(string tag, string message, object? data = null) => Write(LogLevel.Error, tag, message, data);
    public static void Error(string tag, string message, Dictionary<string, object?>? data) => Write(LogLevel.Error, tag, message, data);
    public static void Error(string tag, string message, (string Key, object? Value) first, (string Key, object? Value) second,
        params (string Key, object? Value)[] more) => Write(LogLevel.Error, tag, message, Fields(first, second, more));

    /// <summary>Takes the entries waiting for the backend, oldest first.</summary>
    public static IReadOnlyList<RemoteLogEntry> TakePending()
    {
        var taken = new List<RemoteLogEntry>();
        while (pending.TryDequeue(out var entry)) taken.Add(entry);
        return taken;
    }

    /// <summary>Entries the backend did not take go back to wait for the next pulse.</summary>
    public static void PutBack(IReadOnlyList<RemoteLogEntry> entries)
    {
        foreach (var entry in entries) pending.Enqueue(entry);
        while (pending.Count > MaxPending && pending.TryDequeue(out _)) { }
    }

    private static Dictionary<string, object?> Fields((string Key, object? Value) first, (string Key, object? Value) second,
        (string Key, object? Value)[] more)
    {
        var fields = new Dictionary<string, object?> { [first.Key] = first.Value, [second.Key] = second.Value };
        foreach (var (key, value) in more) fields[key] = value;
        return fields;
    }

    private static void Write(LogLevel level, string tag, string message, object? data)
    {
        // A lone (key, value) pair arrives boxed; it is written as the one field it names.
        if (data is ITuple { Length: 2 } pair && pair[0] is string key)
            data = new Dictionary<string, object?> { [key] = pair[1] };
        JsonElement? element = null;
        try
        {
            if (data is not null) element = JsonSerializer.SerializeToElement(data);
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or JsonException)
        {
            element = JsonSerializer.SerializeToElement(new { unserializable = data!.GetType().Name });
        }
        var name = level switch { LogLevel.Error => "error", LogLevel.Warning => "warn", _ => "info" };
        pending.Enqueue(new RemoteLogEntry(DateTimeOffset.UtcNow, name, tag, message, element));
        while (pending.Count > MaxPending && pending.TryDequeue(out _)) { }
        try
        {
            if (element is { } e) Logger.Log(level, "{Tag}: {Message} {Data}", tag, message, e.GetRawText());
            else Logger.Log(level, "{Tag}: {Message}", tag, message);
        }
        catch
        {
            // Logging never throws to the caller.
        }
    }
}
