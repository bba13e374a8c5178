using System.Text.Json;
using System.Text.RegularExpressions;
using ValbeLor.Wdac;

namespace ValbeLor.Inventory;

/// <summary>The parent's intent for one child's apps, as the backend sends it: the category each app id is given.</summary>
public sealed record ServerAppPolicy(IReadOnlyDictionary<string, string> Apps);

/// <summary>The last app policy the backend sent for each child, kept in the protected state.</summary>
public sealed partial class ServerAppPolicyStore
{
    public static ServerAppPolicyStore Default { get; } = new(Path.Combine(ProtectedStore.StateRoot, "app-policy"));

    private readonly string dir;

    public ServerAppPolicyStore(string dir) => this.dir = dir;

    /// <summary>The child's stored policy; null when none was stored or the file is not the agent's.</summary>
    public ServerAppPolicy? Load(string sid)
    {
        var path = PathOf(sid);
        try
        {
            if (path is null || !ProtectedStore.IsTrusted(path)) return null;
            return JsonSerializer.Deserialize<ServerAppPolicy>(File.ReadAllText(path), InventoryJson.Options);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Keeps the child's policy; false when it is the one kept already, which is not written again.</summary>
    public bool Save(string sid, ServerAppPolicy policy)
    {
        var path = PathOf(sid) ?? throw new ArgumentException("A Windows user SID is required.", nameof(sid));
        var json = JsonSerializer.Serialize(policy, InventoryJson.Options);
        if (ProtectedStore.IsTrusted(path) && File.ReadAllText(path) == json) return false;
        ProtectedStore.EnsureDirectory(dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
        return true;
    }

    private string? PathOf(string sid) =>
        SidPattern().IsMatch(sid) ? Path.Combine(dir, $"app-policy-{sid}.json") : null;

    [GeneratedRegex("^S-1-(?:[0-9]+-){1,14}[0-9]+\\z", RegexOptions.CultureInvariant)]
    private static partial Regex SidPattern();
}

/// <summary>Applies the parent's app policy to a cached snapshot.</summary>
public static class ShelfResolver
{
    /// <summary>
    /// Each app the policy names takes the category the parent gave it. An app the agent itself
    /// blocked (unverified, user-writable, the floor) stays blocked, and an unknown category is ignored.
    /// </summary>
    public static InventorySnapshot Apply(InventorySnapshot snapshot, ServerAppPolicy policy) => snapshot with
    {
        Apps = snapshot.Apps.Select(a => a.Category != "blocked"
            && policy.Apps.TryGetValue(a.AppId, out var category)
            && category is "free" or "earn" or "paid" or "blocked"
                ? a with { Category = category }
                : a).ToArray(),
    };
}
