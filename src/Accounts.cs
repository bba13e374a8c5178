using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValbeLor.Wdac;

namespace ValbeLor;

/// <summary>
/// One user RALVIDOR knows about on this computer: its SID, its name and what it
/// is — a child or an adult.
/// </summary>
public sealed record ManagedAccount(
    [property: JsonPropertyName("sid")] string Sid,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("role")] AccountRole Role);

/// <summary>
/// The local account list, and the classification each account carries.
///
/// The LIST comes from the local account store, not WMI, so it returns
/// quickly.
/// </summary>
public static class AccountManager
{
    /// <summary>
    /// The main record lives under the agent directory. Its trusted copy uses the same file name
    /// under the protected state root.
    /// </summary>
    private static readonly string ClassificationFile =
        Path.Combine(AgentConfig.Dir, "state", "accounts.json");

    private static readonly string ShadowFile =
        Path.Combine(ProtectedStore.StateRoot, "accounts.json");

    private static readonly object FileLock = new();

    // Administrators rarely change; the heartbeat and the pipe can ask twice.
    private static (DateTime At, HashSet<string> Sids)? adminCache;
    private static readonly object AdminCacheLock = new();

    /// <summary>
    /// The account list — every user account the machine knows — plus who is
    /// an administrator. Returns the FAILURE verb when the list cannot be
    /// read.
    /// </summary>
    public static (bool Ok, IReadOnlyList<LocalAccountInfo> Accounts, string? Verb) TryEnumerate()
    {
        var (ok, accounts, verb) = TryEnumerate(NetApiAccountStore.Instance);
        if (ok) RememberAccounts(accounts);
        return (ok, accounts, verb);
    }

    /// <summary>TryEnumerate against an explicit store — the seam the tests use.</summary>
    internal static (bool Ok, IReadOnlyList<LocalAccountInfo> Accounts, string? Verb) TryEnumerate(
        ILocalAccountStore store)
    {
        // A failure listing users fails the whole call. A failure reading administrators below
        // does not.
        IReadOnlyList<LocalUserEntry> users;
        try
        {
            users = store.Users();
        }
        catch (Exception e)
        {
            return (false, Array.Empty<LocalAccountInfo>(), "enumerate-failed: " + e.Message);
        }

        var admins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // If this fails, accounts are still returned with Ok true, and every one has IsAdmin
            // false.
            admins.UnionWith(store.AdministratorSids());
        }
        catch (Exception e)
        {
            // Administrator membership unknown: say nothing is an admin rather
            // than guess.
            RemoteLog.Warn("accounts", "administrators not enumerable — membership unknown",
                new { error = e.Message });
        }

        var accounts = users
            .Select(u => new LocalAccountInfo(u.Name, u.Sid, u.Enabled,
                admins.Contains(u.Sid), IsBuiltin(u)))
            .ToArray();
        return (true, accounts, null);
    }

    /// <summary>
    /// TryEnumerate, but survivable. When the live call fails and a trusted
    /// cached list exists, the cache is reported and <c>LastKnown</c> says so.
    /// </summary>
    public static (bool Ok, IReadOnlyList<LocalAccountInfo> Accounts, string? Verb, bool LastKnown)
        TryEnumerateOrLastKnown()
    {
        // TryEnumerate calls RememberAccounts, which takes CacheLock again on the same thread.
        // Monitor locks are reentrant, so this does not deadlock.
        lock (CacheLock)
            return EnumerateOrLastKnown(TryEnumerate, AccountListCache,
                ProtectedStore.IsTrusted);
    }

    /// <summary>EnumerateOrLastKnown against explicit source — the testable seam.</summary>
    internal static (bool Ok, IReadOnlyList<LocalAccountInfo> Accounts, string? Verb, bool LastKnown)
        EnumerateOrLastKnown(
            Func<(bool Ok, IReadOnlyList<LocalAccountInfo> Accounts, string? Verb)> live,
            string cacheFile, Func<string, bool> isTrusted)
    {
        var (ok, accounts, verb) = live();
        if (ok) return (true, accounts, null, false);
        if (File.Exists(cacheFile) && isTrusted(cacheFile))
        {
            var last = ReadAccountList(cacheFile);
            if (last != null && last.Count > 0)
            {
                RemoteLog.Warn("accounts", "accounts not readable now — using the last known list",
                    new { verb, count = last.Count });
                // Ok is true but the failure verb is kept and LastKnown is set, so callers can
                // tell cached data from live data.
                return (true, last, verb, true);
            }
        }
        return (false, Array.Empty<LocalAccountInfo>(), verb, false);
    }

    /// <summary>
    /// The last successful account list, in the protected state directory.
    /// Written only when TryEnumerate succeeds.
    /// </summary>
    private static readonly string AccountListCache =
        Path.Combine(ProtectedStore.StateRoot, "local-accounts.json");

    private static readonly object CacheLock = new();

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so reads must use these same
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions CacheJson = new(JsonSerializerDefaults.Web);

    private static void RememberAccounts(IReadOnlyList<LocalAccountInfo> accounts)
    {
        lock (CacheLock) WriteAccountList(AccountListCache, accounts,
            ProtectedStore.EnsureDirectory);
    }

    /// <summary>RememberAccounts against explicit sink — the testable seam.
    /// Byte-identical lists skip the write.</summary>
    internal static void WriteAccountList(string file,
        IReadOnlyList<LocalAccountInfo> accounts, Action<string> ensureDirectory)
    {
        // An empty list never replaces the cache. EnumerateOrLastKnown also ignores an empty
        // cache, so the last non-empty list survives.
        if (accounts.Count == 0) return;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(accounts, CacheJson);
            // Byte-identical content skips the write, so repeated heartbeats do not rewrite the
            // file.
            if (File.Exists(file) && File.ReadAllBytes(file).AsSpan().SequenceEqual(bytes))
                return;
            ensureDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            // Writing to a temporary file and then moving it over the target means a reader sees
            // either the old file or the new one, never a partial write.
            var tmp = file + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, file, overwrite: true);
        }
        catch (Exception e)
        {
            RemoteLog.Warn("accounts", "last known account list not written",
                new { error = e.Message });
        }
    }

    internal static IReadOnlyList<LocalAccountInfo>? ReadAccountList(string file)
    {
        try
        {
            var accounts = JsonSerializer.Deserialize<List<LocalAccountInfo>>(
                File.ReadAllText(file), CacheJson);
            // Entries with a blank SID or a null name are dropped rather than failing the whole
            // list.
            return accounts?.Where(a =>
                !string.IsNullOrWhiteSpace(a.Sid) && a.Name != null).ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            return null;    // unreadable cache — nothing to fall back to
        }
    }

    /// <summary>
    /// Remove an account from the local administrators:
    ///
    /// * unknown name or not an administrator → success (already the desired state);
    /// * refuses the last administrator.
    /// </summary>
    public static (bool Ok, string? Verb) Demote(string user)
        => Demote(NetApiAccountStore.Instance, user);

    /// <summary>Demote against an explicit store — the seam the tests use.</summary>
    internal static (bool Ok, string? Verb) Demote(ILocalAccountStore store, string user)
    {
        var (enumOk, accounts, enumVerb) = TryEnumerate(store);
        if (!enumOk) return (false, enumVerb);

        // Membership is read again here rather than taken from the accounts' IsAdmin flags.
        // TryEnumerate reports every account as non-admin when this read fails, so reusing those
        // flags could let the last-admin guard pass unnoticed.
        IReadOnlyList<string> admins;
        try
        {
            admins = store.AdministratorSids();
        }
        catch (Exception e)
        {
            return (false, "administrators-unknown: " + e.Message);
        }
        var target = Find(accounts, user);
        if (target is null || !admins.Contains(target.Sid, StringComparer.OrdinalIgnoreCase))
            return (true, null);                 // already not an administrator
        // Counts every SID the store reports in Administrators, not just listed accounts. With a
        // single entry, the demote is refused even if that entry is not the target.
        if (admins.Count <= 1)
            return (false, "last-admin-guard");

        return Change(() => store.RemoveFromAdministrators(target.Sid), "demote", user);
    }

    /// <summary>Promote an account to local administrator — the inverse.</summary>
    public static (bool Ok, string? Verb) Promote(string user)
        => Promote(NetApiAccountStore.Instance, user);

    /// <summary>Promote against an explicit store — the seam the tests use.</summary>
    internal static (bool Ok, string? Verb) Promote(ILocalAccountStore store, string user)
    {
        var (enumOk, accounts, enumVerb) = TryEnumerate(store);
        if (!enumOk) return (false, enumVerb);
        var target = Find(accounts, user);
        if (target is null)
            return (false, "no-such-user");
        // IsAdmin comes from TryEnumerate. When membership could not be read it is false, and the
        // add is attempted anyway.
        if (target.IsAdmin)
            return (true, null);                 // already an administrator
        return Change(() => store.AddToAdministrators(target.Sid), "promote", user);
    }

    /// <summary>
    /// Create a plain local child account. The generated password is NEVER
    /// logged.
    /// </summary>
    /// <returns>Ok, the new account's SID, and the error envelope.</returns>
    public static (bool Ok, string? Sid, string? Verb) CreateChild(string user)
        => CreateChild(NetApiAccountStore.Instance, user, null);

    /// <summary>
    /// CreateChild with an optional explicit <paramref name="password"/>, used
    /// instead of generating one. The password never reaches the logs.
    /// </summary>
    internal static (bool Ok, string? Sid, string? Verb) CreateChild(
        ILocalAccountStore store, string user, string? password)
    {
        var (enumOk, accounts, enumVerb) = TryEnumerate(store);
        if (!enumOk) return (false, null, enumVerb);
        if (Find(accounts, user) != null) return (false, null, "already-exists");

        string sid;
        try
        {
            // An empty or null password falls back to a generated one.
            sid = store.CreateUser(user,
                password is { Length: > 0 } p ? p : NetApiAccountStore.RandomPassword(),
                "RALVIDOR-managed child account");
        }
        catch (Exception e)
        {
            RemoteLog.Warn("accounts", "create child account failed",
                new { user, error = e.Message });
            return (false, null, "create-failed: " + e.Message);
        }

        // A plain local user is not a member of ANY group until Users is
        // added; an account left without it is not recognised later. Roll the
        // account back and say so.
        try
        {
            store.AddToUsers(sid);
        }
        catch (Exception e)
        {
            try
            {
                store.DeleteUser(user);
                RemoteLog.Warn("accounts", "new account not added to Users — rolled back",
                    new { user, sid, error = e.Message });
                // The SID is not returned here because the account was removed.
                return (false, null, "users-group-failed: " + e.Message + " (account removed)");
            }
            catch (Exception d)
            {
                // Worst case: the account exists WITHOUT Users and deleting it
                // failed. Report it rather than pretend nothing happened.
                RemoteLog.Error("accounts", "new account not added to Users and not removed",
                    new { user, sid, error = e.Message, deleteError = d.Message });
                // Ok is false but the SID is returned, because the account still exists and needs
                // attention.
                return (false, sid,
                    $"users-group-failed: {e.Message} (account {user} left without Users: {d.Message})");
            }
        }
        // This makes sure the new account is not an administrator. Any failure is ignored, so a
        // true result does not prove the removal happened.
        try { store.RemoveFromAdministrators(sid); } catch { /* not a member to remove is fine */ }
        return (true, sid, null);
    }

    /// <summary>Case-insensitive name → account lookup.</summary>
    private static LocalAccountInfo? Find(IReadOnlyList<LocalAccountInfo> accounts, string user)
        => accounts.FirstOrDefault(a => string.Equals(a.Name, user, StringComparison.OrdinalIgnoreCase));

    /// <summary>One administrator-membership change, result mapped to a verb.</summary>
    private static (bool Ok, string? Verb) Change(Action action, string what, string user)
    {
        try
        {
            action();
            lock (AdminCacheLock) adminCache = null;     // next role query must see the change
            return (true, null);
        }
        catch (Exception e)
        {
            RemoteLog.Warn("accounts", what + " failed", new { user, error = e.Message });
            return (false, what + "-failed: " + e.Message);
        }
    }

    // --- child / adult classification: the agent's own account record ----

    /// <summary>Record an account's classification and hand it to the shell bootstrap.</summary>
    public static void SetClassification(string sid, string name, AccountRole role)
    {
        lock (FileLock)
        {
            // This reads the raw file without a trust check, and the updated entry is appended
            // last, replacing any earlier entry with the same exact SID. A record that exists but
            // cannot be read is not overwritten with the new entry alone: the save is refused.
            var record = Parse(ClassificationFile);
            if (record is null && File.Exists(ClassificationFile))
                throw new IOException("classification record not readable: " + ClassificationFile);
            var all = (record ?? []).Where(a => a.Sid != sid).ToList();
            all.Add(new ManagedAccount(sid, name, role));
            // Only the main file is written. The shadow catches up the next time LoadTrusted finds
            // this file trusted.
            SaveClassifications(all);
        }
        // Runs outside FileLock, after the write has completed. If SaveClassifications throws,
        // this is never reached.
        ShellBootstrap.OnClassified(sid, name, role);
    }

    /// <summary>
    /// An account’s classification, from the TRUSTED record, by SID.
    /// </summary>
    public static AccountRole GetClassification(string sid)
        => Classify(sid, LoadTrustedClassifications(), IsLocalAdministrator);

    /// <summary>
    /// Classify against explicit facts — the testable seam. An account found
    /// in the trusted record takes its role; one not found is NotManaged.
    /// When the record cannot be trusted (null), administrators are Adult
    /// and everyone else is Child.
    /// </summary>
    internal static AccountRole Classify(string sid,
        IReadOnlyList<ManagedAccount>? trusted, Func<string, bool> isAdmin)
    {
        // Null means the record could not be trusted. That is different from an empty list, where
        // every SID is NotManaged.
        if (trusted is null)
            return isAdmin(sid) ? AccountRole.Adult : AccountRole.Child;
        // SID match here is exact (==), unlike the case-insensitive administrator lookups. A SID
        // stored in different case resolves to NotManaged.
        return trusted.FirstOrDefault(a => a.Sid == sid)?.Role ?? AccountRole.NotManaged;
    }

    /// <summary>The raw classification record — empty while none has been stored.</summary>
    public static IReadOnlyList<ManagedAccount> LoadClassifications()
    {
        lock (FileLock)
            return Parse(ClassificationFile) ?? Array.Empty<ManagedAccount>();
    }

    /// <summary>
    /// The classification record the agent may TRUST — its second, protected
    /// copy is used when the main file is not trusted. A file that exists but
    /// proves untrusted is never treated as absent nor overwritten. Null means
    /// neither copy could be trusted: callers must answer protectively.
    /// </summary>
    public static IReadOnlyList<ManagedAccount>? LoadTrustedClassifications()
    {
        lock (FileLock)
            return LoadTrusted(ClassificationFile, ShadowFile,
                ProtectedStore.IsTrusted);
    }

    /// <summary>LoadTrustedClassifications against explicit part — the testable seam.</summary>
    internal static IReadOnlyList<ManagedAccount>? LoadTrusted(
        string file, string shadow, Func<string, bool> isTrusted)
    {
        bool mainExists = File.Exists(file);
        // A main file that is trusted but fails to parse also falls through to the shadow, and the
        // warning below still says "not trusted".
        if (mainExists && isTrusted(file))
        {
            var all = Parse(file);
            // The shadow is refreshed only from a main file that is trusted and parsable, so an
            // untrusted main file never overwrites the last trusted copy.
            if (all != null) { KeepShadow(file, shadow); return all; }
        }

        bool shadowExists = File.Exists(shadow);
        if (shadowExists && isTrusted(shadow))
        {
            var all = Parse(shadow);
            if (all != null)
            {
                if (mainExists)
                    RemoteLog.Warn("accounts", "classification file not trusted — using the last trusted copy",
                        new { file });
                return all;
            }
        }

        // Only when neither file exists does the record count as empty, which makes every account
        // NotManaged. If either file exists but neither is both trusted and parsable, the result
        // is null, which triggers the protective admin/child split.
        if (!mainExists && !shadowExists) return Array.Empty<ManagedAccount>();
        RemoteLog.Error("accounts", "classification not trusted — every non-administrator treated as a child",
            new { file });
        return null;
    }

    /// <summary>The classification record, undefended. Null = not readable: absent, or corrupt.</summary>
    private static IReadOnlyList<ManagedAccount>? Parse(string file)
    {
        try
        {
            if (!File.Exists(file)) return null;
            // A file whose JSON is the literal null reads as an empty record, not as unreadable.
            return JsonSerializer.Deserialize<List<ManagedAccount>>(File.ReadAllText(file))
                ?? new List<ManagedAccount>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Keep the second copy current with the trusted file.</summary>
    private static void KeepShadow(string file, string shadow)
    {
        try
        {
            var bytes = File.ReadAllBytes(file);
            if (File.Exists(shadow) && File.ReadAllBytes(shadow).AsSpan().SequenceEqual(bytes)) return;
            ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(shadow))!);
            var tmp = shadow + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, shadow, overwrite: true);
        }
        catch (Exception e)
        {
            RemoteLog.Warn("accounts", "trusted classification copy not written", new { error = e.Message });
        }
    }

    /// <summary>Whether a SID is in the local Administrators group.</summary>
    public static bool IsLocalAdministrator(string sid)
    {
        // Off Windows nobody is an administrator, so an untrusted record classifies everyone there
        // as Child.
        if (!OperatingSystem.IsWindows()) return false;
        lock (AdminCacheLock)
        {
            var now = adminCache;
            // A failed read caches an empty set for up to a minute, so every SID reads as
            // non-admin during that time. Change clears the cache so promotions and demotions show
            // up at once.
            if (now is null || DateTime.UtcNow - now.Value.At > TimeSpan.FromMinutes(1))
                adminCache = now = (DateTime.UtcNow, ReadAdministrators());
            return now.Value.Sids.Contains(sid);
        }
    }

    private static HashSet<string> ReadAdministrators()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            set.UnionWith(NetApiAccountStore.Instance.AdministratorSids());
        }
        catch (Exception e)
        {
            RemoteLog.Warn("accounts", "administrators not enumerable", new { error = e.Message });
        }
        return set;
    }

    private static void SaveClassifications(IReadOnlyList<ManagedAccount> accounts)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ClassificationFile)!);
        var tmp = ClassificationFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(accounts,
            new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, ClassificationFile, overwrite: true);
    }

    private static readonly HashSet<string> BuiltinNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // Display/classification filter only — never wire or state logic.
        "Administrator", "Guest", "DefaultAccount", "WDAGUtilityAccount",
    };

    /// <summary>
    /// Whether an account is one of the Windows built-in accounts, by name or
    /// by the well-known RID at the end of its SID.
    /// </summary>
    private static bool IsBuiltin(LocalUserEntry u)
        => BuiltinNames.Contains(u.Name)
        || BuiltinRids.Contains(u.Sid[(u.Sid.LastIndexOf('-') + 1)..]);

    /// <summary>
    /// Well-known built-in RIDs — a SID property, never English-dependent.
    /// 500/501/503/504: Administrator, Guest, DefaultAccount,
    /// WDAGUtilityAccount.
    /// </summary>
    private static readonly HashSet<string> BuiltinRids = new(StringComparer.Ordinal)
    {
        "500", "501", "503", "504",
    };
}
