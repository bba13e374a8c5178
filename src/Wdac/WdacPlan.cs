using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValbeLor.Inventory;

namespace ValbeLor.Wdac;

/// <summary>One WDAC rule: the app it belongs to, its rule level, the file path, the file hash, and whether the file
/// is a Microsoft one.</summary>
public sealed record WdacRule(string AppId, string Level, string Path, string Sha256, bool Microsoft = false);

/// <summary>One policy as the planner wants it on the host: its kind, policy id, optional base policy id, name,
/// optional shelf, and its allow and deny rules. Single source of truth for the planner and for the record stamped
/// on the host.</summary>
public sealed record WdacPolicySpec(string Kind, string PolicyId, string? BasePolicyId, string Name, string? ShelfId,
                                    IReadOnlyList<WdacRule> Allow, IReadOnlyList<WdacRule> Deny)
{
    /// <summary>Plan-time content fingerprint, computed by the planner.</summary>
    public string Fingerprint => WdacPlanner.FingerprintOf(this);

    /// <summary>The policy document the host stages and keeps as the stamped record.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, InventoryJson.Options);
}

/// <summary>A shelf and the AppIds declared as its members.</summary>
public sealed record ShelfDefinition(string ShelfId, IReadOnlyList<string> AppIds);

/// <summary>The full declared plan for a host.</summary>
/// <param name="Supplementals">Every supplemental by PolicyId.</param>
/// <param name="ShelfApps">shelfId → AppIds exactly as declared (empty list = zero members this cycle).</param>
/// <param name="BaseFor">The base policy for a given set of shelves.</param>
public sealed record WdacPlan(IReadOnlyDictionary<string, WdacPolicySpec> Supplementals,
                              IReadOnlyDictionary<string, IReadOnlyList<string>> ShelfApps,
                              Func<IReadOnlyCollection<string>, WdacPolicySpec> BaseFor)
{
    /// <summary>The base for an empty shelf set.</summary>
    public WdacPolicySpec LockedBase => BaseFor(Array.Empty<string>());

    /// <summary>Flat companion accessor: is <paramref name="appId"/> declared as a MEMBER of <paramref name="shelfId"/>.</summary>
    public bool ShelfContains(string shelfId, string appId) =>
        ShelfApps.TryGetValue(shelfId, out var members) && members.Contains(appId, StringComparer.Ordinal);
}
