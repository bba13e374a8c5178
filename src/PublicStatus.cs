using System.Text.Json;

namespace ValbeLor;

/// <summary>
/// Unprivileged overlay status in the agent directory's public\status.json, readable
/// without admin elevation. Only the elevated service writes it; the public directory's access rules
/// are ensured by the service before each write.
/// </summary>
public static class PublicStatus
{
    public static readonly string Dir = Path.Combine(AgentConfig.Dir, "public");
    public static readonly string FilePath = Path.Combine(Dir, "status.json");
    static readonly string AccountsFile = Path.Combine(AgentConfig.Dir, "state", "accounts.json");
    static string? _lastPublished;

    /// <summary>
    /// The same inputs give the same string, which Publish relies on to skip rewrites. A null mode
    /// is written as "off", and mode is lower-cased invariantly.
    /// </summary>
    public static string Build(bool enrolled, string mode, bool hasChild)
        => JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["enrolled"] = enrolled,
            ["mode"] = (mode ?? "off").ToLowerInvariant(),
            ["hasChild"] = hasChild,
        });

    /// <summary>Only role "child" authorizes — never "adult".</summary>
    public static bool HasChild(string? accountsJson)
    {
        // Empty, non-array or malformed JSON counts as no child. Entries that are not objects or
        // lack a string role are skipped, and "Child" matches as well.
        if (string.IsNullOrWhiteSpace(accountsJson)) return false;
        try
        {
            using var doc = JsonDocument.Parse(accountsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return false;
            foreach (var account in doc.RootElement.EnumerateArray())
                if (account.ValueKind == JsonValueKind.Object
                    && account.TryGetProperty("role", out var role)
                    && role.ValueKind == JsonValueKind.String
                    && string.Equals(role.GetString(), "child", StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        catch (JsonException) { }
        return false;
    }

    /// <summary>
    /// Rewrite only when the content changes (never every 15-s pulse). Service-only: the file never becomes
    /// caller-writable; tmp-then-Move inside the service means readers never see a partial document.
    /// </summary>
    public static void Publish(AgentConfig cfg)
    {
        try
        {
            // Non-Windows or unelevated runs never write, so only the elevated service produces
            // the file.
            if (!OperatingSystem.IsWindows() || !AclRepair.IsElevated()) return;
            var hasChild = File.Exists(AccountsFile) && HasChild(File.ReadAllText(AccountsFile));
            var serialized = Build(cfg.HasBackend, cfg.Mode, hasChild);
            // A deleted file is rewritten even when the content is unchanged, and the first call
            // after a restart always writes.
            if (serialized == _lastPublished && File.Exists(FilePath)) return;
            AclRepair.EnsurePublicDirectory(Dir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, serialized);
            File.Move(tmp, FilePath, overwrite: true);
            // Recorded only after the move succeeds, so a failed write is retried on the next
            // call.
            _lastPublished = serialized;
        }
        catch { /* next pulse retries */ }
    }
}
