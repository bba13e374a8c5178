/*
 * Sends the pairing create, poll and signal-probe requests over HTTP and turns each response or
 * transport failure into a PairingReply instead of throwing. Each public call builds its URL
 * through Endpoint, which rejects a base URL that AgentConfig does not accept, then hands the
 * request to SendAsync. SendAsync maps the status code through Classify, reads a JSON body only on
 * 2xx, and attaches a RouteTrace with the host, outcome, elapsed time and any attempts recorded in
 * the request options. A cancelled caller token is the one failure that propagates.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using ValbeLor.Net;

namespace ValbeLor.Pairing;

/// <summary>
/// HTTP transport for the pairing create and poll calls.
/// </summary>
public sealed class HttpPairingTransport : IPairingTransport, IDisposable
{
    public const string SecretHeader = "X-RALVIDOR-Pairing";
    private const int MaxProbeBytes = 64 * 1024;

    private readonly HttpClient _http;

    public HttpPairingTransport(HttpMessageHandler? handler = null)
    {
        // Default to the proxy fallback handler; a supplied handler is not
        // disposed with the client.
        _http = handler is null
            ? new HttpClient(ProxyFallbackHandler.CreateDefault(null), disposeHandler: true)
            : new HttpClient(handler, disposeHandler: false);
        // Timeouts surface as TaskCanceledException, which SendAsync tells apart from caller
        // cancellation by checking the token.
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    private static Uri Endpoint(string baseUrl, string relative)
    {
        // The exception is thrown before any request exists, so it escapes the public calls rather
        // than becoming a reply.
        if (!AgentConfig.IsPinnableBackend(baseUrl))
        {
            throw new InvalidOperationException("pairing base is not an allowed RALVIDOR backend");
        }
        return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), relative);
    }

    public async Task<PairingReply<PairingCreated>> CreateAsync(
        string baseUrl, object body, string? existingSecret, string? deviceCredential, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Post, Endpoint(baseUrl, "family/mdm/pc-pairing"))
        {
            Content = JsonContent.Create(body),
        };
        // Each header is added only when a non-empty value is given.
        if (!string.IsNullOrEmpty(existingSecret))
        {
            req.Headers.TryAddWithoutValidation(SecretHeader, existingSecret);
        }
        if (!string.IsNullOrEmpty(deviceCredential))
        {
            req.Headers.TryAddWithoutValidation("X-RALVIDOR-Device", deviceCredential);
        }
        return await SendAsync<PairingCreated>(req, ct).ConfigureAwait(false);
    }

    public async Task<PairingReply<PairingStatus>> PollAsync(
        string baseUrl, string pairingId, string secret, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            Endpoint(baseUrl, "family/mdm/pc-pairing/" + Uri.EscapeDataString(pairingId)));
        req.Headers.TryAddWithoutValidation(SecretHeader, secret);
        return await SendAsync<PairingStatus>(req, ct).ConfigureAwait(false);
    }

    /// <summary>The pairing signal: proof that the route answers now. 404 means the route has no pairing.</summary>
    public async Task<PairingReply<object>> ProbeAsync(string baseUrl, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Endpoint(baseUrl, "family/mdm/pc-pairing-signal"));
        return await SendAsync<object>(req, ct).ConfigureAwait(false);
    }

    private async Task<PairingReply<T>> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
        where T : class
    {
        var sw = Stopwatch.StartNew();
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // NotSent lets callers know whether the failure happened before the request left.
            return new PairingReply<T>(
                PairingCallResult.Unavailable, null, Trace(req, ProxyFallbackHandler.KindOf(ex), sw))
            { NotSent = ProxyFallbackHandler.IsBeforeSend(ex) };
        }
        // The timeout arrives as TaskCanceledException, not
        // HttpRequestException. Only a timeout we caused is "unreachable"; a
        // cancelled ct propagates so the caller can unwind.
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // _http.Timeout (15s) fired while the request was in flight.
            return new PairingReply<T>(PairingCallResult.Unavailable, null, Trace(req, "timeout", sw));
        }

        using (resp)
        {
            // Any non-Ok status returns immediately, so the body is never read for errors.
            var result = Classify(resp.StatusCode);
            var outcome = ProxyFallbackHandler.KindOf(resp.StatusCode);
            if (result != PairingCallResult.Ok)
            {
                return new PairingReply<T>(result, null, Trace(req, outcome, sw));
            }
            try
            {
                var answer = await resp.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false);
                // A body that deserializes to null, such as the JSON literal null, counts as
                // Unavailable with outcome "empty-answer".
                return answer is null
                    ? new PairingReply<T>(PairingCallResult.Unavailable, null, Trace(req, "empty-answer", sw))
                    : new PairingReply<T>(PairingCallResult.Ok, answer, Trace(req, outcome, sw));
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
            {
                // 2xx with an unparseable body - treat as an unusable answer.
                return new PairingReply<T>(PairingCallResult.Unavailable, null, Trace(req, "not-json", sw));
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // Timeout while reading the body: still unreachable,
                // not an unwind request.
                return new PairingReply<T>(PairingCallResult.Unavailable, null, Trace(req, "timeout", sw));
            }
        }
    }

    private static RouteTrace Trace(HttpRequestMessage req, string outcome, Stopwatch sw)
    {
        string[] attempts = Array.Empty<string>();
        // The attempts list lives in the request options; it is copied under a lock on the list
        // itself so the trace gets a stable snapshot.
        if (req.Options.TryGetValue(ProxyFallbackHandler.AttemptsKey, out var tried))
        {
            lock (tried)
            {
                attempts = tried.Select(a => a.ToString()).ToArray();
            }
        }
        // A request without a URI is reported with host "?".
        return new RouteTrace(req.RequestUri?.Host ?? "?", outcome, sw.ElapsedMilliseconds, attempts);
    }

    /// <summary>
    /// For example, 410 yields Gone, 429 RateLimited, 422 Refused, and 503 or any unlisted code
    /// such as 302 falls through to Unavailable.
    /// </summary>
    internal static PairingCallResult Classify(System.Net.HttpStatusCode status) => (int)status switch
    {
        >= 200 and < 300 => PairingCallResult.Ok,
        404 or 410 => PairingCallResult.Gone,
        429 => PairingCallResult.RateLimited,
        400 or 401 or 403 or 409 or 422 => PairingCallResult.Refused,
        _ => PairingCallResult.Unavailable, // everything else, including 5xx
    };

    /// <summary>
    /// When the handler was supplied by the caller, it outlives this dispose because the client was
    /// built with disposeHandler false.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
