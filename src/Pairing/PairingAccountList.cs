using ValbeLor.Inventory;

namespace ValbeLor.Pairing;

/// <summary>
/// The accounts this PC reports during pairing: the enabled local users that are not built in and have a SID,
/// each with the role this machine classified it with. An account without a classification is taken as the
/// adult when it is an administrator and as the child otherwise.
/// </summary>
public static class PairingAccountList
{
    /// <summary>
    /// Disabled accounts, built-in accounts and accounts without a SID are left out.
    /// </summary>
    public static IReadOnlyList<PairingAccount> From(IReadOnlyList<LocalAccountInfo> accounts,
        IReadOnlyList<ManagedAccount>? classified) =>
        accounts.Where(a => a.Enabled && !a.Builtin && !string.IsNullOrWhiteSpace(a.Sid))
            .Select(a => new PairingAccount(a.Sid, a.Name, Hint(a, classified))).ToArray();

    private static string Hint(LocalAccountInfo a, IReadOnlyList<ManagedAccount>? classified)
    {
        // The first classification with the same SID wins, compared case-sensitively. A null list
        // sends every account to the fallback.
        var role = classified?.FirstOrDefault(c => c.Sid == a.Sid)?.Role;
        // These strings go out as role_hint and have to match what PairingAccount documents.
        return role switch
        {
            AccountRole.Child => "child",
            AccountRole.Adult => "adult",
            AccountRole.NotManaged => "not_managed",
            _ => a.IsAdmin ? "adult" : "child",
        };
    }
}

/// <param name="RoleHint">The role this machine classified the account with: child, adult or not_managed.</param>
public sealed record PairingAccount(
    [property: System.Text.Json.Serialization.JsonPropertyName("sid")] string Sid,
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("role_hint")] string RoleHint);

/// <summary>
/// A pairing created by the portal. The wire uses snake_case (pairing_id, pairing_secret,
/// expires_at); PascalCase here keeps the rest of the codebase consistent.
/// </summary>
public sealed record PairingCreated(
    [property: System.Text.Json.Serialization.JsonPropertyName("pairing_id")] string PairingId,
    [property: System.Text.Json.Serialization.JsonPropertyName("pairing_secret")] string PairingSecret,
    [property: System.Text.Json.Serialization.JsonPropertyName("code")] string Code,
    [property: System.Text.Json.Serialization.JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("state")] string? State = null);
