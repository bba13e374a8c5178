using System.Text.Json.Serialization;

namespace ValbeLor.Commands;

/// <summary>
/// A pending self-update from the server job (<c>{ "version", "mandatory", "exePath"? }</c>) plus what
/// the agent learns on the way: the staged installer's SHA-256 and when it was detected.
/// <see cref="Staged"/>/<see cref="DeferredSince"/>/<see cref="DeferredUntil"/>/<see cref="LogoffAt"/>
/// track the office-hours protection window.
/// </summary>
public sealed record PendingUpdate(string Version, bool Mandatory, string ExePath, string Sha256, DateTimeOffset DetectedAt)
{
    /// <summary>True once the installer is downloaded and its SHA-256 verified, ready to run.</summary>
    public bool Staged { get; init; }

    /// <summary>When office hours first deferred this update (null until then).</summary>
    public DateTimeOffset? DeferredSince { get; init; }

    /// <summary>The protection window end — install between this and <see cref="LogoffAt"/>.</summary>
    public DateTimeOffset? DeferredUntil { get; init; }

    /// <summary>The emergency cutoff — at this moment remote sessions are force-logged-off.</summary>
    public DateTimeOffset? LogoffAt { get; init; }

    /// <summary>Who triggered the forced logoffs.</summary>
    public string? LogoffBy { get; init; }

    /// <summary>The session ids present at the show-stopper moment — only these get logged off at the cutoff.</summary>
    public int[]? LogoffSessions { get; init; }

    /// <summary>How many sessions the emergency logoff has already ended.</summary>
    public int ForcedLogoffs { get; init; }

    /// <summary>Start of the force-off window.</summary>
    public DateTimeOffset? ForcedWindowStart { get; init; }

    /// <summary>Throttle for re-sending the child's "updating at the cutoff" status.</summary>
    public DateTimeOffset? LastChildUpdateNowAt { get; init; }
}

/// <summary>
/// Keeps <see cref="PendingUpdate"/> on disk so a self-update survives a crash or an agent
/// restart: the replacement agent resumes it instead of silently dropping it. Sole reader/writer
/// of the file is the agent. Pass another path in tests.
/// </summary>
public sealed partial class FilePendingUpdateStore : IPendingUpdateStore
{
    public static readonly string DefaultPath = Path.Combine(ValbeLor.Wdac.ProtectedStore.StateRoot, "update-pending.json");

    private string _path;

    public FilePendingUpdateStore(string path) => _path = path;

    public PendingUpdate? Load()
    {
        // Read, trust-check and parse failures are logged and reported as no pending update rather
        // than thrown.
        try
        {
            if (!File.Exists(_path)) return null;
            // Admit the file only if the agent's store trusts it, so a planted file cannot steer
            // what the agent installs.
            if (!ValbeLor.Wdac.ProtectedStore.IsTrusted(_path))
            {
                RemoteLog.Error("update", "pending update state not written by the agent — ignored", new { path = _path });
                return null;
            }
            var u = System.Text.Json.JsonSerializer.Deserialize<PendingUpdate>(File.ReadAllText(_path));
            // A file that parses but fails validation counts as no pending update.
            return IsValid(u) ? u : null;
        }
        catch (Exception ex) { RemoteLog.Error("update", "pending update state unreadable — ignored", new { error = ex.Message }); return null; }
    }

    public void Save(PendingUpdate? update)
    {
        // Saving null clears the state, so the next Load returns null.
        if (update is null) { if (File.Exists(_path)) File.Delete(_path); return; }
        // GetFullPath makes a bare file name still yield a directory to create.
        ValbeLor.Wdac.ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
        // The temporary file sits beside the target so the move stays within one directory.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(update));
        // Writing to a temporary file and then moving it over the target means a crash mid-write
        // leaves the previous state file in place instead of a truncated one.
        File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>The fields the applier acts on must be well-formed before we trust the file.</summary>
    internal static bool IsValid(PendingUpdate? u) =>
        u is not null &&
        Version.TryParse(u.Version, out _) &&
        u.Sha256 is { } sha && Sha256Pattern().IsMatch(sha.Trim()) &&
        (u.ExePath is null || (u.ExePath.StartsWith('/') && !u.ExePath.StartsWith("//", StringComparison.Ordinal) && u.ExePath.Length <= 512 && !u.ExePath.Any(char.IsControl)));

    /// <summary>
    /// Exactly 64 hex digits in either case; IsValid trims first, so surrounding whitespace passes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial System.Text.RegularExpressions.Regex Sha256Pattern();
}

/// <summary>What the checkin-time update job tells the agent to do.</summary>
public sealed record UpdateRequestResult(bool Ok, string? Error, DateTimeOffset? LogoffAt, DateTimeOffset? DeferredUntil)
{
    // Another device holds the file's install lock — the child waits its turn.
    public bool WaitsForOthers { get; init; }

    /// <summary>
    /// A failed request carries no logoff or deferral times.
    /// </summary>
    public static UpdateRequestResult Fail(string error) => new(false, error, null, null);
}
