using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValbeLor;

/// <summary>
/// The agent's settings: a JSON file in <see cref="Dir"/>, written by the agent and by an
/// administrator. Callers take it through <c>Func&lt;AgentConfig&gt;</c> bound to
/// <see cref="Current"/>, so a saved change is seen at the next call.
/// </summary>
public sealed class AgentConfig
{
    /// <summary>ProgramData\RALVIDOR; the protected state lives beside it in RALVIDOR-Protected.</summary>
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALVIDOR");

    /// <summary>Relocatable for tests.</summary>
    internal static string FilePath = Path.Combine(Dir, "config.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private static readonly object Sync = new();
    private static (DateTime Written, long Length, AgentConfig Config)? cached;

    /// <summary>"enforce" enforces; any other value only records.</summary>
    public string Mode { get; set; } = "enforce";

    public string DeviceId { get; set; } = "";

    /// <summary>The backend's entry points, the preferred one first.</summary>
    public List<string> BackendUrls { get; set; } = [];

    public string? DeviceAgentId { get; set; }
    public string? DeviceSecret { get; set; }

    /// <summary>The credential the current one replaced, still offered while the backend moves over.</summary>
    public string? PreviousDeviceAgentId { get; set; }
    public string? PreviousDeviceSecret { get; set; }

    [JsonIgnore]
    public bool HasDeviceCredential =>
        !string.IsNullOrWhiteSpace(DeviceAgentId) && !string.IsNullOrWhiteSpace(DeviceSecret);

    /// <summary>At least one configured entry point the agent may talk to.</summary>
    [JsonIgnore]
    public bool HasBackend => BackendUrls.Any(IsPinnableBackend);

    /// <summary>
    /// The settings as the file holds them now. Re-read only when the file changed; a missing or
    /// unreadable file gives the defaults.
    /// </summary>
    public static AgentConfig Current
    {
        get
        {
            lock (Sync)
            {
                var info = new FileInfo(FilePath);
                var stamp = info.Exists ? (info.LastWriteTimeUtc, info.Length) : (DateTime.MinValue, -1L);
                if (cached is { } c && c.Written == stamp.Item1 && c.Length == stamp.Item2) return c.Config;
                var loaded = Load(FilePath);
                cached = (stamp.Item1, stamp.Item2, loaded);
                return loaded;
            }
        }
    }

    public static AgentConfig Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), Json) ?? new AgentConfig()
                : new AgentConfig();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            RemoteLog.Error("config", "settings unreadable — defaults used", new { path, error = e.Message });
            return new AgentConfig();
        }
    }

    /// <summary>Writes the settings through a temporary file, so a reader sees the old or the new file whole.</summary>
    public void Save()
    {
        lock (Sync)
        {
            // The folder takes the protected store's access rules: the file holds the device secret.
            Wdac.ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, FilePath, overwrite: true);
            // The next read sees the file's new stamp and loads it again.
            cached = null;
        }
    }

    /// <summary>
    /// A backend the agent may pin a device to: an absolute https URL without user info, or plain
    /// http on this machine's loopback address.
    /// </summary>
    public static bool IsPinnableBackend(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0) return false;
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        return uri.Scheme == Uri.UriSchemeHttp
            && (uri.IsLoopback || IPAddress.TryParse(uri.Host, out var ip) && IPAddress.IsLoopback(ip));
    }
}

/// <summary>What the agent says about itself.</summary>
public static class AgentInfo
{
    /// <summary>The assembly's version, major.minor.build.</summary>
    public static string Version { get; } =
        typeof(AgentInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
