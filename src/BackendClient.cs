using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValbeLor.Inventory;
using ValbeLor.Net;
using ValbeLor.Pairing;

namespace ValbeLor;

/// <summary>
/// The device's calls to its family backend, each with the device credential
/// (<c>X-RALVIDOR-Device: id.secret</c>) against the first configured entry point. The first
/// answered call is recorded as <see cref="ServerContact"/>.
/// </summary>
public sealed class BackendClient : IDisposable
{
    public const string DeviceHeader = "X-RALVIDOR-Device";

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

    /// <summary>One call with the device credential. Without a credential nothing is sent.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relative, object? body, CancellationToken ct)
    {
        var config = cfg();
        if (!config.HasDeviceCredential) throw new DeviceNotRegisteredException();
        var baseUrl = PairingRoutes.For(config).FirstOrDefault()
            ?? throw new HttpRequestException("no backend configured");
        using var req = new HttpRequestMessage(method, new Uri(new Uri(baseUrl + "/"), relative));
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType());
        req.Headers.TryAddWithoutValidation(DeviceHeader, config.DeviceAgentId + "." + config.DeviceSecret);
        var resp = await http.SendAsync(req, ct);
        contact.Record(DateTimeOffset.UtcNow);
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

    private sealed record InventoryReply(
        [property: JsonPropertyName("missing_icons")] IReadOnlyList<string>? MissingIcons = null,
        [property: JsonPropertyName("children")] int? Children = null,
        [property: JsonPropertyName("skipped")] int Skipped = 0,
        [property: JsonPropertyName("need_full")] bool NeedFull = false);
}
