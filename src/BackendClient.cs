using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValbeLor.Commands;
using ValbeLor.Inventory;
using ValbeLor.Net;
using ValbeLor.Pairing;

namespace ValbeLor;

/// <summary>
/// The device's calls to its family backend, each with the device credential
/// (<c>X-RALVIDOR-Device: id.secret</c>) against the first configured entry point. The first
/// successful call is recorded as <see cref="ServerContact"/>.
/// </summary>
public sealed class BackendClient : IDisposable
{
    public const string DeviceHeader = "X-RALVIDOR-Device";

    /// <summary>The wire is snake_case, as the pairing calls are.</summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    private readonly Func<AgentConfig> cfg;
    private readonly HttpClient http;
    private readonly ServerContact contact;

    public BackendClient(Func<AgentConfig> cfg, HttpMessageHandler? handler = null, ServerContact? contact = null)
    {
        this.cfg = cfg;
        this.contact = contact ?? ServerContact.Default;
        http = handler is null
            ? new HttpClient(ProxyFallbackHandler.CreateDefault(null), disposeHandler: true)
            : new HttpClient(handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromSeconds(30);
    }

    public async Task<UploadAnswer> PostDeviceInventoryAsync(UploadChunk chunk, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Post, "family/mdm/pc/inventory", chunk, ct);
        if (!resp.IsSuccessStatusCode)
            return new UploadAnswer(resp.StatusCode, [], null, 0, false, await CodeOf(resp, ct));
        var answer = await resp.Content.ReadFromJsonAsync<InventoryReply>(ct) ?? new InventoryReply();
        return new UploadAnswer(resp.StatusCode, answer.MissingIcons ?? [], answer.Children, answer.Skipped, answer.NeedFull, null);
    }

    public async Task<HttpStatusCode> PutDeviceInventoryIconAsync(string sha256, string base64, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Put, "family/mdm/pc/inventory/icons/" + Uri.EscapeDataString(sha256),
            new { png_base64 = base64 }, ct);
        return resp.StatusCode;
    }

    /// <summary>The pulse: the device's state goes up, the parent's commands and app policy come back.</summary>
    public async Task<HeartbeatAnswer> HeartbeatAsync(object heartbeat, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Post, "family/mdm/pc/heartbeat", heartbeat, ct);
        await EnsureAcceptedAsync(resp, ct);
        return await resp.Content.ReadFromJsonAsync<HeartbeatAnswer>(Json, ct) ?? new HeartbeatAnswer(null, null);
    }

    public async Task PostCommandAcksAsync(IReadOnlyList<CommandAck> acks, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Post, "family/mdm/pc/commands/acks", new { acks }, ct);
        await EnsureAcceptedAsync(resp, ct);
    }

    /// <summary>The membership the account is assigned, or null when it has none.</summary>
    public async Task<AssignedChildSession?> AssignedChildAsync(string sid, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, "family/mdm/pc/child-session?sid=" + Uri.EscapeDataString(sid), null, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        await EnsureAcceptedAsync(resp, ct);
        return await resp.Content.ReadFromJsonAsync<AssignedChildSession>(Json, ct);
    }

    /// <summary>The child's own sign-in, claimed for the account: ok with the backend's result, or its error.</summary>
    public async Task<(bool Ok, string Error)> ClaimChildAsync(string sid, string token, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Post, "family/mdm/pc/child-claim", new { sid, token }, ct);
        if (resp.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity)
            return (false, await CodeOf(resp, ct) ?? "refused");
        await EnsureAcceptedAsync(resp, ct);
        var answer = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
        return (true, answer.TryGetProperty("result", out var result) ? result.ToString() : "claimed");
    }

    /// <summary>The newest release the backend offers this device, or null when it offers none.</summary>
    public async Task<AgentRelease?> LatestReleaseAsync(CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, "family/mdm/pc/release", null, ct);
        if (resp.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
        await EnsureAcceptedAsync(resp, ct);
        return await resp.Content.ReadFromJsonAsync<AgentRelease>(Json, ct);
    }

    /// <summary>Downloads a file from its path on the backend.</summary>
    public async Task DownloadAsync(string path, string destination, CancellationToken ct)
    {
        using var resp = await SendAsync(HttpMethod.Get, path.TrimStart('/'), null, ct);
        await EnsureAcceptedAsync(resp, ct);
        await using var file = File.Create(destination);
        await resp.Content.CopyToAsync(file, ct);
    }

    /// <summary>
    /// A refused credential (401) throws <see cref="DeviceCredentialRejectedException"/>, a request
    /// for an enrolment code <see cref="DeviceRegistrationNeedsCodeException"/>; any other failure
    /// is an <see cref="HttpRequestException"/>.
    /// </summary>
    private async Task EnsureAcceptedAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        if (resp.StatusCode == HttpStatusCode.Unauthorized) throw new DeviceCredentialRejectedException(cfg().DeviceAgentId);
        var code = await CodeOf(resp, ct);
        if (code == "device_agent_code_required") throw new DeviceRegistrationNeedsCodeException();
        throw new HttpRequestException($"backend answered {(int)resp.StatusCode} {code}", null, resp.StatusCode);
    }

    /// <summary>One call with the device credential. Without a credential nothing is sent.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relative, object? body, CancellationToken ct)
    {
        var config = cfg();
        if (!config.HasDeviceCredential) throw new DeviceNotRegisteredException();
        var baseUrl = PairingRoutes.For(config).FirstOrDefault()
            ?? throw new HttpRequestException("no backend configured");
        using var req = new HttpRequestMessage(method, new Uri(new Uri(baseUrl + "/"), relative));
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: Json);
        req.Headers.TryAddWithoutValidation(DeviceHeader, config.DeviceAgentId + "." + config.DeviceSecret);
        var resp = await http.SendAsync(req, ct);
        if (resp.IsSuccessStatusCode) contact.Record(DateTimeOffset.UtcNow);
        return resp;
    }

    /// <summary>The error code a refusal carries in its body, when it is JSON with a "code".</summary>
    private static async Task<string?> CodeOf(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("code", out var code)
                ? code.ToString() : ((int)resp.StatusCode).ToString();
        }
        catch (JsonException)
        {
            return ((int)resp.StatusCode).ToString();
        }
    }

    public void Dispose() => http.Dispose();

    /// <summary>A release: its version, whether it is mandatory, the installer's path on the backend and its SHA-256.</summary>
    public sealed record AgentRelease(string Version, bool Mandatory, string Path, string Sha256);

    /// <summary>The pulse's answer: the parent's commands, and the app policy for the device's child.</summary>
    public sealed record HeartbeatAnswer(IReadOnlyList<DeviceCommand>? Commands, ServerAppPolicy? AppPolicy);

    private sealed record InventoryReply(
        [property: JsonPropertyName("missing_icons")] IReadOnlyList<string>? MissingIcons = null,
        [property: JsonPropertyName("children")] int? Children = null,
        [property: JsonPropertyName("skipped")] int Skipped = 0,
        [property: JsonPropertyName("need_full")] bool NeedFull = false);
}
