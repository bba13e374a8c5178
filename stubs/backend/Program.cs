// Stand-in for the family backend, which is not on this machine: a plain in-memory server for the
// agent's calls. It opens and approves pairings, hands out queued parent commands with the pulse and
// keeps their acks, keeps inventory chunks and icons, answers a child's assigned session and claim,
// carries an app policy, keeps the remote log entries, and serves a release with its installer. Its
// own plain routes (/stand-in/...) let a person queue a command, approve a pairing, set the app
// policy, publish a release and read what arrived.
// Start it bound to this machine: dotnet run --project stubs/backend -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var state = new Store();

string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

// ---- pairing: create (or renew), poll, signal
app.MapPost("/family/mdm/pc-pairing", (HttpRequest req, JsonObject body) =>
{
    lock (state)
    {
        var secret = req.Headers["X-RALVIDOR-Pairing"].ToString();
        var pairing = state.Pairings.FirstOrDefault(p => secret.Length > 0 && p.Secret == secret)
            ?? new Pairing { Id = Guid.NewGuid().ToString("N"), Secret = Secret(), Request = body };
        if (!state.Pairings.Contains(pairing)) state.Pairings.Add(pairing);
        pairing.Code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        pairing.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10);
        return Results.Ok(new { pairing_id = pairing.Id, pairing_secret = pairing.Secret, pairing.Code, expires_at = pairing.ExpiresAt, state = pairing.State });
    }
});
app.MapGet("/family/mdm/pc-pairing/{id}", (string id, HttpRequest req) =>
{
    lock (state)
    {
        if (state.Pairings.FirstOrDefault(p => p.Id == id) is not { } p) return Results.NotFound();
        if (req.Headers["X-RALVIDOR-Pairing"] != p.Secret) return Results.StatusCode(403);
        return Results.Ok(new
        {
            state = p.State, p.Code, expires_at = p.ExpiresAt, refresh_token = (string?)null,
            device_agent_id = p.Device?.AgentId, device_secret = p.Device?.Secret, family_id = p.Device is null ? null : "family-1",
            assignment = p.Device?.ChildSid is { } sid ? new { sid, child_user_id = "child-1" } : null,
        });
    }
});
app.MapGet("/family/mdm/pc-pairing-signal", () => Results.Ok(new { ok = true }));

// ---- the device's calls, each with X-RALVIDOR-Device: id.secret
Device? DeviceOf(HttpRequest req) => state.Devices.FirstOrDefault(d => req.Headers["X-RALVIDOR-Device"] == d.AgentId + "." + d.Secret);

app.MapPost("/family/mdm/pc/heartbeat", (HttpRequest req, JsonObject body) =>
{
    lock (state)
    {
        if (DeviceOf(req) is not { } device) return Results.Unauthorized();
        device.LastHeartbeat = body;
        foreach (var entry in body["logs"]?.AsArray() ?? []) state.Logs.Add(entry!.DeepClone());
        var commands = state.Commands.Where(c => !state.Acks.Any(a => a["command_id"]?.ToString() == c["id"]?.ToString())).ToArray();
        return Results.Ok(new { commands, app_policy = state.AppPolicy });
    }
});
app.MapPost("/family/mdm/pc/commands/acks", (HttpRequest req, JsonObject body) =>
{
    lock (state)
    {
        if (DeviceOf(req) is null) return Results.Unauthorized();
        foreach (var ack in body["acks"]?.AsArray() ?? []) state.Acks.Add(ack!.DeepClone().AsObject());
        return Results.NoContent();
    }
});
app.MapPost("/family/mdm/pc/inventory", (HttpRequest req, JsonObject chunk) =>
{
    lock (state)
    {
        if (DeviceOf(req) is not { } device) return Results.Unauthorized();
        state.Inventory.Add(chunk);
        var missing = (chunk["apps"]?.AsArray() ?? []).Select(a => a?["icon_sha256"]?.ToString())
            .Where(s => s is { Length: > 0 } && !state.Icons.ContainsKey(s)).Distinct().ToArray();
        // A delta applies only over a full list this device sent; without one the stand-in asks for it.
        device.HasFullList |= chunk["kind"]?.ToString() == "full";
        var children = device.ChildSid is null ? 0 : 1;
        // The device's child takes every list the stand-in holds in full; none is skipped.
        return Results.Ok(new { missing_icons = missing, children, skipped = 0, need_full = !device.HasFullList });
    }
});
app.MapPut("/family/mdm/pc/inventory/icons/{sha}", (HttpRequest req, string sha, JsonObject body) =>
{
    lock (state)
    {
        if (DeviceOf(req) is null) return Results.Unauthorized();
        state.Icons[sha] = body["png_base64"]?.ToString() ?? "";
        return Results.NoContent();
    }
});
app.MapGet("/family/mdm/pc/child-session", (HttpRequest req, string sid) =>
{
    lock (state)
    {
        if (DeviceOf(req) is not { } device) return Results.Unauthorized();
        if (device.ChildSid != sid) return Results.NotFound();
        device.ChildToken ??= Secret();
        return Results.Ok(new { token = device.ChildToken, child_user_id = "child-1", device_id = device.DeviceId });
    }
});
app.MapPost("/family/mdm/pc/child-claim", (HttpRequest req, JsonObject body) =>
{
    lock (state)
    {
        if (DeviceOf(req) is not { } device) return Results.Unauthorized();
        return device.ChildToken is { } token && body["sid"]?.ToString() == device.ChildSid && body["token"]?.ToString() == token
            ? Results.Ok(new { ok = true, result = "claimed" })
            : Results.BadRequest(new { code = "bad_token" });
    }
});

app.MapGet("/family/mdm/pc/release", (HttpRequest req) =>
{
    lock (state)
    {
        if (DeviceOf(req) is null) return Results.Unauthorized();
        return state.Release is { } r ? Results.Ok(new { r.Version, r.Mandatory, r.Path, r.Sha256 }) : Results.NoContent();
    }
});
app.MapGet("/family/mdm/pc/releases/{version}/setup.exe", (HttpRequest req, string version) =>
{
    lock (state)
    {
        if (DeviceOf(req) is null) return Results.Unauthorized();
        return state.Release is { } r && r.Version == version ? Results.Bytes(r.Installer, "application/octet-stream") : Results.NotFound();
    }
});

// ---- the stand-in's own plain routes
app.MapPost("/stand-in/release", (JsonObject body) =>
{
    // The installer is whatever bytes the request names; nothing here is signed.
    var version = body["version"]?.ToString() ?? "99.0.0";
    var installer = System.Text.Encoding.UTF8.GetBytes(body["installer"]?.ToString() ?? "stand-in installer " + version);
    lock (state)
        state.Release = new Release(version, body["mandatory"]?.GetValue<bool>() ?? false,
            $"/family/mdm/pc/releases/{version}/setup.exe", Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant(), installer);
    return Results.Ok(new { state.Release.Version, state.Release.Path, state.Release.Sha256 });
});
app.MapPost("/stand-in/commands", (JsonObject command) =>
{
    lock (state)
    {
        // Ids never repeat across restarts: the agent keeps its acks by id.
        command["id"] ??= "cmd-" + Guid.NewGuid().ToString("N");
        command["issued_at"] ??= DateTimeOffset.UtcNow.ToString("O");
        state.Commands.Add(command);
        return Results.Ok(command);
    }
});
app.MapPost("/stand-in/pairings/{code}/approve", (string code, JsonObject? body) =>
{
    lock (state)
    {
        if (state.Pairings.FirstOrDefault(p => p.Code == code && p.State == "waiting") is not { } p) return Results.NotFound();
        // The assigned account: the one named, else the first the PC hinted as a child.
        var sid = body?["sid"]?.ToString()
            ?? p.Request["accounts"]?.AsArray().FirstOrDefault(a => a?["role_hint"]?.ToString() == "child")?["sid"]?.ToString();
        p.Device = new Device { AgentId = "agent-" + (state.Devices.Count + 1), Secret = Secret(), DeviceId = p.Request["device_id"]?.ToString(), ChildSid = sid };
        state.Devices.Add(p.Device);
        return Results.Ok(new { pairing_id = p.Id, device_agent_id = p.Device.AgentId, child_sid = sid });
    }
});
app.MapPost("/stand-in/app-policy", (JsonObject policy) =>
{
    lock (state) state.AppPolicy = policy;
    return Results.Ok(policy);
});
app.MapGet("/stand-in/state", () =>
{
    lock (state)
        return Results.Ok(new
        {
            pairings = state.Pairings.Select(p => new { p.Id, p.Code, p.State, device_id = p.Request["device_id"]?.ToString() }),
            devices = state.Devices.Select(d => new { d.AgentId, d.DeviceId, d.ChildSid, last_heartbeat = d.LastHeartbeat }),
            state.Commands, state.Acks, inventory = state.Inventory, icons = state.Icons.Keys, logs = state.Logs.TakeLast(50),
            app_policy = state.AppPolicy, release = state.Release is { } r ? new { r.Version, r.Path, r.Sha256 } : null,
        });
});

app.Run();

sealed class Pairing
{
    public string Id = "", Secret = "", Code = "";
    public DateTimeOffset ExpiresAt;
    public JsonObject Request = new();
    public Device? Device;
    public string State => Device is not null ? "approved" : DateTimeOffset.UtcNow >= ExpiresAt ? "expired" : "waiting";
}

sealed class Device
{
    public string AgentId = "", Secret = "";
    public string? DeviceId, ChildSid, ChildToken;
    public JsonObject? LastHeartbeat;
    public bool HasFullList;
}

sealed class Store
{
    public readonly List<Pairing> Pairings = [];
    public readonly List<Device> Devices = [];
    public readonly List<JsonObject> Commands = [];
    public readonly List<JsonObject> Acks = [];
    public readonly List<JsonObject> Inventory = [];
    public readonly Dictionary<string, string> Icons = [];
    public readonly List<JsonNode> Logs = [];
    public JsonObject AppPolicy = new() { ["apps"] = new JsonObject() };
    public Release? Release;
}

sealed record Release(string Version, bool Mandatory, string Path, string Sha256, byte[] Installer);
