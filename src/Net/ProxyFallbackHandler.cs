using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace ValbeLor.Net;

public sealed record NetAttempt(string Via, string? Proxy, string Kind, long Ms)
{
    /// <summary>
    /// Example: "proxy(wpad) lookup-slow 3004ms", or "direct ok 120ms" when there is no proxy.
    /// </summary>
    public override string ToString() => Proxy is null ? $"{Via} {Kind} {Ms}ms" : $"{Via}({Proxy}) {Kind} {Ms}ms";
}

public sealed class ConnectStageException(string kind, Exception inner) : Exception(inner.Message, inner)
{
    public string Kind { get; } = kind;
}

/// <summary>Whether direct or via-proxy worked last, so that a network where direct works stops trying the proxy first.</summary>
public sealed class NetModeMemory
{
    public static NetModeMemory Process { get; } = new();

    private volatile int _mode; // 0 = unknown, 1 = proxy, 2 = direct

    public bool PreferDirect => _mode == 2;

    internal bool Worked(bool direct)
    {
        int wanted = direct ? 2 : 1;
        int previous = Interlocked.Exchange(ref _mode, wanted);
        // Proxy first is the default order, so the first success through it is not logged, but the
        // first success direct is. Example: 0→1 gives false, 1→2 true, 2→2 false.
        return previous != wanted && (previous != 0 || direct); // log the switch, not every request
    }
}

/// <summary>
/// Sends each request through the system proxy or directly. The proxy is tried first unless direct worked last time; the other route is tried only when the request provably never left the machine.
/// <para>
/// The proxy is found by <see cref="ProxyResolver"/> with <see cref="SystemProxyFor"/>; <see cref="ViaProxy"/> keeps one transport per proxy found, so the fallback is decided here, not in HttpClient.
/// </para>
/// </summary>
public sealed class ProxyFallbackHandler : HttpMessageHandler
{
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan SetupTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan ProxyLookupTimeout = TimeSpan.FromSeconds(3);
    public static readonly HttpRequestOptionsKey<List<NetAttempt>> AttemptsKey = new("ralvidor.net.attempts");

    private readonly Func<Uri, HttpMessageHandler> _viaProxyFor;
    private readonly HttpMessageInvoker _direct;
    private readonly ProxyResolver _resolver;
    private readonly NetModeMemory _memory;
    /// <summary>
    /// GetOrAdd may run its factory twice under contention. The Lazy ensures only one transport per
    /// proxy is built.
    /// </summary>
    private readonly ConcurrentDictionary<Uri, Lazy<HttpMessageInvoker>> _viaProxy = new();

    public ProxyFallbackHandler(HttpMessageHandler viaProxy, HttpMessageHandler direct, Func<Uri, Uri?> proxyFor, NetModeMemory? memory = null)
        : this(_ => viaProxy, direct, new ProxyResolver(proxyFor), memory)
    { }

    internal ProxyFallbackHandler(Func<Uri, HttpMessageHandler> viaProxyFor, HttpMessageHandler direct, ProxyResolver resolver, NetModeMemory? memory = null)
    {
        _viaProxyFor = viaProxyFor;
        _direct = new HttpMessageInvoker(direct, disposeHandler: true);
        _resolver = resolver;
        _memory = memory ?? NetModeMemory.Process;
    }

    public static ProxyFallbackHandler CreateDefault(NetModeMemory? memory = null) =>
        new(FixedProxyTransport, NewSocketsHandler(proxy: null), ProxyResolver.System, memory);

    /// <summary>Through one named proxy, without credentials.</summary>
    internal static HttpMessageHandler FixedProxyTransport(Uri proxy) =>
        NewSocketsHandler(new WebProxy(proxy) { UseDefaultCredentials = false, Credentials = null });

    private HttpMessageInvoker ViaProxy(Uri proxy) =>
        _viaProxy.GetOrAdd(proxy, p => new Lazy<HttpMessageInvoker>(() => new HttpMessageInvoker(_viaProxyFor(p), disposeHandler: true))).Value;

    internal static SocketsHttpHandler NewSocketsHandler(IWebProxy? proxy) => new()
    {
        UseProxy = proxy is not null, Proxy = proxy,
        ConnectTimeout = SetupTimeout, ConnectCallback = ConnectAsync,
        AllowAutoRedirect = false,   // a redirect is an answer; following it turns one request into several and hides what actually went
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    internal static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // This 5 s limit covers only the TCP connect. The handler's 10 s ConnectTimeout bounds the
        // wider connection setup.
        limit.CancelAfter(ConnectTimeout);
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(ctx.DnsEndPoint, limit.Token);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { socket.Dispose(); throw new ConnectStageException("timeout", new TimeoutException($"TCP connect took over {ConnectTimeout.TotalSeconds:0} s")); }
        catch (SocketException se)
        { socket.Dispose(); throw new ConnectStageException(se.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData ? "dns" : "connect", se); }
        catch { socket.Dispose(); throw; }
    }

    /// <summary>The proxy the system settings name for <paramref name="target"/>; <c>null</c> when the target is bypassed, no proxy is named or the lookup fails.</summary>
    internal static Uri? SystemProxyFor(IWebProxy proxy, Uri target)
    {
        try
        {
            if (proxy.IsBypassed(target)) return null;
            Uri? found = proxy.GetProxy(target);
            // The system proxy returns the target itself when it names no proxy.
            return found is null || found == target ? null : found;   // names no proxy — direct
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Example: port 8080 gives "host:8080", while the scheme's default port is dropped.
    /// </summary>
    internal static string Describe(Uri proxy) => proxy.IsDefaultPort ? proxy.Host : $"{proxy.Host}:{proxy.Port}";

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A caller can place its own list in the options before sending and read the attempts
        // afterwards. Every add and copy takes the lock.
        if (!request.Options.TryGetValue(AttemptsKey, out var attempts)) request.Options.Set(AttemptsKey, attempts = []);
        // Pinned to exactly HTTP/1.1, so neither route upgrades or downgrades and both routes send
        // alike.
        request.Version = HttpVersion.Version11;
        request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;

        var lookup = Stopwatch.StartNew();
        var (proxy, slow) = request.RequestUri is { } u ? await _resolver.ResolveAsync(u, ct) : (null, false);
        if (slow) lock (attempts) attempts.Add(new("proxy", "wpad", "lookup-slow", lookup.ElapsedMilliseconds));
        string? proxyName = proxy is null ? null : Describe(proxy);
        // With no proxy (none named, bypassed, or lookup slow) only direct is tried. Otherwise the
        // route that worked last goes first, and proxy goes first while nothing is known.
        bool[] order = proxy is null ? [true] : _memory.PreferDirect ? [true, false] : [false, true];
        for (int i = 0; i < order.Length; i++)
        {
            bool direct = order[i];
            bool last = i == order.Length - 1;
            string via = direct ? "direct" : "proxy";
            string? name = direct ? null : proxyName;
            var sw = Stopwatch.StartNew();
            HttpResponseMessage response;
            // The same request object reaches the second route only after a failure judged to
            // happen before anything was sent.
            try { response = await (direct ? _direct : ViaProxy(proxy!)).SendAsync(request, ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested && IsBeforeSend(ex))
            {
                lock (attempts) attempts.Add(new(via, name, KindOf(ex), sw.ElapsedMilliseconds));
                if (last) throw;
                continue;              // the request never left, so the other route may try it
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                lock (attempts) attempts.Add(new(via, name, KindOf(ex), sw.ElapsedMilliseconds));
                throw;   // unknown how far it got, so don't resend — it could be applied twice
            }
            // 407 from the proxy on plain http: try the other route.
            if (!direct && !last && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired && request.RequestUri?.Scheme == Uri.UriSchemeHttp)
            { lock (attempts) attempts.Add(new(via, name, "proxy-auth", sw.ElapsedMilliseconds)); response.Dispose(); continue; }

            lock (attempts) attempts.Add(new(via, name, KindOf(response.StatusCode), sw.ElapsedMilliseconds));
            // The route is remembered only when there was a choice, so requests without a proxy
            // never change the mode.
            if (order.Length > 1 && _memory.Worked(direct))
            {
                List<NetAttempt> at; lock (attempts) at = attempts.ToList();   // the log gets a frozen copy
                RemoteLog.Warn("net",
                    direct ? "system proxy fails — going direct" : "direct fails — going through the system proxy",
                    new { host = request.RequestUri?.Host, proxy = proxyName, attempts = at.Select(a => a.ToString()).ToArray() });
            }
            return response;
        }
        // Every last iteration returns or throws, because the 407 retry requires a later route.
        throw new InvalidOperationException("unreachable");
    }

    // True where the request is taken as never sent: the connect stage failed, TLS or the proxy tunnel failed, or it was cancelled by a timeout.
    internal static bool IsBeforeSend(Exception ex)
    {
        // The connect callback's exception can sit anywhere in the inner chain, since
        // SocketsHttpHandler wraps it in HttpRequestException.
        if (ex is ConnectStageException || Inner<ConnectStageException>(ex) is not null) return true;
        if (ex is HttpRequestException hre) return hre.HttpRequestError is HttpRequestError.SecureConnectionError or HttpRequestError.ProxyTunnelError;
        if (ex is OperationCanceledException oce) return oce.InnerException is TimeoutException;
        return false;
    }

    // HttpRequestError doesn't always say what failed, so read the socket error underneath.
    internal static string KindOf(Exception ex)
    {
        if ((ex as ConnectStageException ?? Inner<ConnectStageException>(ex)) is { } cse) return cse.Kind;
        if (ex is OperationCanceledException or TimeoutException || ex.InnerException is TimeoutException) return "timeout";
        if (ex is HttpRequestException hre) switch (hre.HttpRequestError)
            {
                case HttpRequestError.NameResolutionError: return "dns";
                case HttpRequestError.SecureConnectionError: return "tls";
                // A tunnel refused with 407 is only visible in the message text.
                case HttpRequestError.ProxyTunnelError: return hre.Message.Contains("407") ? "proxy-auth" : "proxy";
                case HttpRequestError.ConnectionError:
                    return Inner<SocketException>(hre) is { SocketErrorCode: SocketError.TimedOut } ? "timeout" : "connect";
                default:
                    if (Inner<AuthenticationException>(hre) is not null) return "tls";
                    if (Inner<SocketException>(hre) is { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData }) return "dns";
                    if (Inner<SocketException>(hre) is not null) return "connect";
                    return hre.HttpRequestError == HttpRequestError.Unknown ? "error" : $"error-{hre.HttpRequestError}";
            }
        return $"error-{ex.GetType().Name}";
    }

    private static T? Inner<T>(Exception ex) where T : Exception
    { for (var e = ex.InnerException; e is not null; e = e.InnerException) if (e is T t) return t; return null; }

    // 2xx is "ok", anything else "http-<code>".
    internal static string KindOf(HttpStatusCode status) => (int)status is < 200 or >= 300 ? $"http-{(int)status}" : "ok";

    protected override void Dispose(bool disposing)
    {
        // Only created values are disposed, because reading Value on the others would build a
        // transport just to drop it.
        if (disposing) { foreach (var v in _viaProxy.Values) if (v.IsValueCreated) v.Value.Dispose(); _direct.Dispose(); }
        base.Dispose(disposing);
    }
}
