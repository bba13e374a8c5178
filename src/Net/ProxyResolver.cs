using System.Net;
using System.Net.Http;

namespace ValbeLor.Net;

/// <summary>
/// Looks up the system proxy (WPAD/PAC) once per scheme, host and port, on its own thread, and remembers the answer for <see cref="ResultTtl"/>.
/// <para>
/// <c>IWebProxy.GetProxy</c> has no time limit of its own. A caller waits at most the lookup timeout; after that the lookup counts as slow and every caller gets "no proxy" until it answers.
/// </para>
/// </summary>
public sealed class ProxyResolver
{
    private static readonly Lazy<ProxyResolver> SystemResolver = new(() =>
    {
        IWebProxy system = HttpClient.DefaultProxy; // the long-lived object — it caches the system proxy config
        return new ProxyResolver(uri => ProxyFallbackHandler.SystemProxyFor(system, uri));
    });

    private Func<Uri, Uri?> _proxyFor;
    private readonly TimeSpan _timeout;
    private readonly Dictionary<string, Entry> _entries; // keyed by scheme://host:port

    public ProxyResolver(Func<Uri, Uri?> proxyFor, TimeSpan? lookupTimeout = null)
    {
        _proxyFor = proxyFor;
        _timeout = lookupTimeout ?? ProxyFallbackHandler.ProxyLookupTimeout;
        _entries = new Dictionary<string, Entry>();
    }

    /// <summary>The process-wide resolver — the system (WPAD/PAC) proxy.</summary>
    public static ProxyResolver System => SystemResolver.Value;

    internal int Lookups => Volatile.Read(ref _lookups);

    // How long an answer is good for once it arrives — after this a new lookup starts.
    public static readonly TimeSpan ResultTtl = TimeSpan.FromMinutes(5);

    private sealed class Entry
    {
        public Task<Uri?> Task = null!;
        public long DoneTicks; // when the task answered, 0 while it's running — checked against `ResultTtl`
        public int Slow;
    }

    private int _lookups; // how many lookups ever started

    /// <summary>The proxy for <paramref name="target"/> — <c>null</c> means none — and whether it's still being looked up.</summary>
    public async Task<(Uri? Value, bool Slow)> ResolveAsync(Uri target, CancellationToken ct)
    {
        string key = target.GetLeftPart(UriPartial.Authority).ToLowerInvariant();
        Entry entry;
        lock (_entries)
            if (!_entries.TryGetValue(key, out entry!) || (entry.Task.IsCompleted && DateTimeOffset.UtcNow.UtcTicks - Interlocked.Read(ref entry.DoneTicks) > ResultTtl.Ticks))
                _entries[key] = entry = Start(target);

        // Result cannot throw here, because the lookup catches every exception and returns null.
        if (entry.Task.IsCompleted) return (entry.Task.Result, false);
        // Once a lookup is marked slow, callers stop waiting and go direct until the task
        // completes.
        if (Volatile.Read(ref entry.Slow) == 1) return (null, true);

        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The delay shares the caller's token, so cancellation ends the wait. Cancelling it after
        // the lookup wins releases the timer.
        var done = await Task.WhenAny(entry.Task, Task.Delay(_timeout, wait.Token));
        ct.ThrowIfCancellationRequested();
        if (ReferenceEquals(done, entry.Task)) { wait.Cancel(); return (entry.Task.Result, false); }
        // The exchange lets only the first caller that times out on this entry log the warning.
        if (Interlocked.Exchange(ref entry.Slow, 1) == 0)
            RemoteLog.Warn("net", "system proxy lookup (WPAD/PAC) is slow — direct only until it answers", new { host = target.Host, limitMs = (long)_timeout.TotalMilliseconds });
        return (null, true);
    }

    // On its own thread, so a blocking lookup holds neither the caller nor the lock.
    private Entry Start(Uri target)
    {
        Interlocked.Increment(ref _lookups);
        var entry = new Entry();
        // LongRunning gives the lookup a dedicated thread, so a blocking GetProxy never occupies a
        // pool thread.
        entry.Task = Task.Factory.StartNew(() => { try { return _proxyFor(target); } catch { return null; } finally { Interlocked.Exchange(ref entry.DoneTicks, DateTimeOffset.UtcNow.UtcTicks); } },
            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        return entry;
    }
}
