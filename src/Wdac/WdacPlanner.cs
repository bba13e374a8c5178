using System.Security.Cryptography;
using System.Text;
using ValbeLor.Inventory;

namespace ValbeLor.Wdac;

/// <summary>
/// Turns an inventory snapshot and a shelf catalog into the whole App-Control
/// policy set: one base policy plus one supplemental policy per shelf.
///
///  • The base allows every free app. It denies every blocked app, and every
///    earn or paid app whose shelf is not among the open shelves.
///  • A shelf's supplemental policy allows the shelf's apps that are catalogued,
///    not blocked and not free. The full-access shelf holds every earn and paid app.
///
/// The rule level of each app comes from <see cref="RuleFor"/>.</summary>
public static class WdacPlanner
{
    public const string FullAccessShelf = "full_access";
    public const string BaseName = "RALVIDOR Enforcement";
    public const string PinnedPathLevel = "FilePathPinned";

    /// <summary>Deterministic policy id: the same for every agent,
    /// reproducible across machines, and one supplemental per shelf.</summary>
    public static string SupplementalPolicyId(string shelfId)
        => NameGuid("ralvidor:wdac:shelf:" + shelfId);

    public static readonly string BasePolicyId = NameGuid("ralvidor:wdac:base");

    /// <summary>
    /// Base is returned as a function, so each set of open shelves gets its own deny list without
    /// rebuilding the shelves.
    /// </summary>
    public static WdacPlan Plan(InventorySnapshot inventory, IReadOnlyList<ShelfDefinition> shelves)
    {
        // Duplicate app ids: first occurrence wins.
        var apps = inventory.Apps.GroupBy(a => a.AppId, StringComparer.Ordinal)
                                 .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Categories match exactly and case-sensitively. The base neither allows nor denies an app
        // with any other category.
        var blocked = apps.Values.Where(a => a.Category == "blocked").Select(a => a.AppId).ToHashSet(StringComparer.Ordinal);
        var free = apps.Values.Where(a => a.Category == "free").ToList();
        var earn = apps.Values.Where(a => a.Category is "earn" or "paid").ToList();

        var shelfApps = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var shelf in shelves)
        {
            // full_access is reserved for the generated shelf below. For example, "Math-1" fails
            // on the capital letter.
            if (!IsValidShelfId(shelf.ShelfId) || shelf.ShelfId == FullAccessShelf)
                throw new ArgumentException("Invalid shelf id: " + shelf.ShelfId);
            // A repeated shelf id keeps its last definition.
            shelfApps[shelf.ShelfId] = shelf.AppIds
                .Where(id => apps.ContainsKey(id) && !blocked.Contains(id))
                .Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        }
        // This covers every earn or paid app, whether or not any shelf lists it. Blocked apps
        // never appear because their category is "blocked".
        shelfApps[FullAccessShelf] = earn.Select(a => a.AppId).OrderBy(id => id, StringComparer.Ordinal).ToArray();

        var supplementals = new Dictionary<string, WdacPolicySpec>(StringComparer.Ordinal);
        foreach (var (shelfId, ids) in shelfApps)
        {
            // Free apps are dropped because the base already allows them.
            var rules = ids.Where(id => free.All(f => f.AppId != id)).Select(id => RuleFor(apps[id])).ToArray();
            if (rules.Length == 0) continue; // an all-free shelf carries no policy
            supplementals[shelfId] = new WdacPolicySpec(
                Kind: "supplemental", PolicyId: SupplementalPolicyId(shelfId), BasePolicyId: BasePolicyId,
                Name: "RALVIDOR Shelf " + shelfId, ShelfId: shelfId, Allow: rules, Deny: Array.Empty<WdacRule>());
        }

        var freeRules = free.OrderBy(a => a.AppId, StringComparer.Ordinal).Select(RuleFor).ToArray();
        return new WdacPlan(
            Supplementals: supplementals,
            ShelfApps: shelfApps,
            BaseFor: openShelves =>
            {
                // An unknown open shelf throws instead of being ignored. Opening full_access lifts
                // every earn and paid app.
                var lifted = openShelves.SelectMany(s =>
                    shelfApps.TryGetValue(s, out var ids) ? ids : throw new ArgumentException("Unknown shelf: " + s))
                    .ToHashSet(StringComparer.Ordinal);
                return new WdacPolicySpec(
                    Kind: "base", PolicyId: BasePolicyId, BasePolicyId: BasePolicyId, Name: BaseName, ShelfId: null,
                    Allow: freeRules,
                    Deny: apps.Values.Where(a => blocked.Contains(a.AppId)
                                                 || (a.Category is "earn" or "paid" && !lifted.Contains(a.AppId)))
                                     .OrderBy(a => a.AppId, StringComparer.Ordinal).Select(RuleFor).ToArray());
            });
    }

    /// <summary>The rule an app contributes: default-shelf apps at
    /// <see cref="PinnedPathLevel"/>; verified apps with a publisher by
    /// <c>FilePublisher</c>; everything else by hash (or, with no hash, by
    /// <c>FilePath</c>). The Microsoft flag marks verified apps signed by a
    /// Microsoft publisher.</summary>
    internal static WdacRule RuleFor(InventoryApp app)
    {
        // The first matching level wins, so a default-shelf app stays path-pinned even when it is
        // verified.
        var level = app.DefaultShelf ? PinnedPathLevel
            : app.Verification == "verified" && app.Publisher is not null ? "FilePublisher"
            : IsSha256(app.Sha256) ? "Hash"
            : "FilePath";
        // A valid hash is kept and lower-cased whatever the level, so input casing does not change
        // fingerprints.
        return new WdacRule(app.AppId, level, app.ExecutablePath,
            IsSha256(app.Sha256) ? app.Sha256!.ToLowerInvariant() : null,
            Microsoft: app.Verification == "verified" && IsMicrosoftPublisher(app.Publisher));
    }

    internal static bool IsMicrosoftPublisher(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return false;
        foreach (var rdn in DistinguishedName.Split(subject))
        {
            var (type, value) = DistinguishedName.KeyValue(rdn);
            // Only exact, case-sensitive O or CN values count.
            if ((type == "O" || type == "CN")
                && (value == "Microsoft Corporation" || value == "Microsoft Windows")) return true;
        }
        return false;
    }

    private static bool IsSha256(string? s) => s is { Length: 64 } && s.All(Uri.IsHexDigit);
    public static bool IsValidShelfId(string id) => id.Length is > 0 and <= 64
        && id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-');

    /// <summary>A stable RFC-4122 version-5-shaped GUID from a SHA-256 of the name.</summary>
    internal static string NameGuid(string name)
    {
        var raw = SHA256.HashData(Encoding.UTF8.GetBytes(name)).AsSpan(0, 16).ToArray();
        // Keep the first 16 hash bytes, then force the version nibble to 5 and the variant bits to
        // 10, so the value parses as a version-5 GUID.
        raw[6] = (byte)((raw[6] & 0x0F) | 0x50);
        raw[8] = (byte)((raw[8] & 0x3F) | 0x80);
        var hex = Convert.ToHexString(raw);
        // Upper-case hex in 8-4-4-4-12 groups. The same name always yields the same id.
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>
    /// Shelf id and app ids are not hashed, but rule order is. The sorted order from Plan keeps
    /// fingerprints stable.
    /// </summary>
    internal static string FingerprintOf(WdacPolicySpec spec)
    {
        var sb = new StringBuilder().Append(spec.Kind).Append('|').Append(spec.PolicyId).Append('|')
            .Append(spec.BasePolicyId).Append('|').Append(spec.Name).Append('\n');
        foreach (var r in spec.Allow) sb.Append("A|").Append(r.Level).Append('|').Append(r.Path).Append('|').Append(r.Sha256)
            .Append(r.Microsoft ? "|ms" : "").Append('\n');
        foreach (var r in spec.Deny) sb.Append("D|").Append(r.Level).Append('|').Append(r.Path).Append('|').Append(r.Sha256)
            .Append(r.Microsoft ? "|ms" : "").Append('\n');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
    }
}
