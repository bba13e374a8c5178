using System.Text.Json;
using ValbeLor.Wdac;

namespace ValbeLor.Pairing;

/// <summary>One pairing in progress: where it was opened, its id, secret and code, until when the code
/// holds, and the backend's approval once a parent accepted it.</summary>
public sealed class PairingRecord
{
    public string BaseUrl { get; set; } = "";
    public string? DeviceId { get; set; }
    public string PairingId { get; set; } = "";
    public string PairingSecret { get; set; } = "";
    public string Code { get; set; } = "";
    public DateTimeOffset? ExpiresAt { get; set; }
    public PairingStatus? Approved { get; set; }
}

/// <summary>The pairing in progress, kept in the protected state so a restart keeps its code and secret.</summary>
public sealed class PairingStore
{
    public static readonly string DefaultPath = Path.Combine(ProtectedStore.StateRoot, "pairing.json");

    private readonly string path;

    public PairingStore(string? path = null) => this.path = path ?? DefaultPath;

    /// <summary>Null when there is none, or when the file is not the agent's own or does not read.</summary>
    public PairingRecord? Load()
    {
        try
        {
            if (!ProtectedStore.IsTrusted(path)) return null;
            var record = JsonSerializer.Deserialize<PairingRecord>(File.ReadAllText(path));
            return record is { PairingId.Length: > 0, PairingSecret.Length: > 0 } ? record : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            RemoteLog.Warn("pairing", "stored pairing unreadable — ignored", new { error = e.Message });
            return null;
        }
    }

    public void Save(PairingRecord record)
    {
        ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(record));
        File.Move(tmp, path, overwrite: true);
    }

    public void Delete()
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            RemoteLog.Warn("pairing", "stored pairing not removed", new { error = e.Message });
        }
    }
}

/// <summary>The backend entry points a pairing may use.</summary>
public static class PairingRoutes
{
    /// <summary>The configured entry points the agent may talk to, in their order, each once.</summary>
    public static IReadOnlyList<string> For(AgentConfig cfg) =>
        cfg.BackendUrls.Where(AgentConfig.IsPinnableBackend)
            .Select(u => u.TrimEnd('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>The given entry point first, then the other configured entry points of the same backend.</summary>
    public static IReadOnlyList<string> Siblings(string baseUrl)
    {
        var configured = For(AgentConfig.Current);
        var own = baseUrl.TrimEnd('/');
        // An entry point the settings no longer name has no known siblings.
        if (!configured.Contains(own, StringComparer.OrdinalIgnoreCase)) return [baseUrl];
        return [baseUrl, .. configured.Where(u => !string.Equals(u, own, StringComparison.OrdinalIgnoreCase))];
    }
}
