using System.Security.AccessControl;
using System.Security.Principal;

namespace ValbeLor.Wdac;

/// <summary>
/// Mutable service state lives under a root whose ancestry is checked while
/// protecting it, never after the fact.
/// </summary>
public static class ProtectedStore
{
    /// <summary>
    /// CreateFiles shares its bit with WriteData and AppendData with CreateDirectories, so plain
    /// writes and subdirectory creation count too.
    /// </summary>
    const FileSystemRights WriteRights = FileSystemRights.CreateFiles | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.WriteAttributes | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    /// <summary>Wdac\ and state\ inherit this: trusted-only mutation.</summary>
    public static readonly string Base =
        Path.Combine(Path.GetDirectoryName(AgentConfig.Dir) ?? "", "RALVIDOR-Protected");
    public static readonly string Root = Path.Combine(Base, "wdac");
    public static readonly string StateRoot = Path.Combine(Base, "state");
    /// <summary>The active-session snapshot.</summary>
    public static readonly string SessionsFile = Path.Combine(Base, "sessions", "active.json");

    /// <summary>
    /// Built once per process; the current account is included, so the service's own account can
    /// own and write the store.
    /// </summary>
    static readonly Lazy<HashSet<SecurityIdentifier>> Trusted = new(() =>
    {
        var owners = new HashSet<SecurityIdentifier>
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
        };

        // The account the process runs as is trusted too.
        using var identity = WindowsIdentity.GetCurrent();
        var currentUser = identity.User;
        if (currentUser is not null)
            owners.Add(currentUser);

        return owners;
    });

    public static void EnsureDirectory(string path) => EnsureDirectory(path, Base);

    internal static void EnsureDirectory(string path, string baseDir)
    {
        // Trailing separators are trimmed so the walk below can compare names exactly.
        var full = Path.GetFullPath(path).TrimEnd('\\', '/');
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(full);
            return;
        }
        // Under Base the walk stops at Base; any other path settles only itself.
        var top = IsUnder(full, baseDir) ? baseDir.TrimEnd('\\', '/') : full;

        var chain = new Stack<string>();
        // Pushed deepest first, so the stack yields the top directory first.
        for (var dir = new DirectoryInfo(full); dir is not null; dir = dir.Parent)
        {
            chain.Push(dir.FullName);
            if (string.Equals(dir.FullName.TrimEnd('\\', '/'), top, StringComparison.OrdinalIgnoreCase))
                break;
        }

        // Each directory is settled before anything deeper is created, so a
        // newly covered tree always inherits the current root-chain DACL.
        foreach (var dir in chain)
            EnsureOne(dir);
    }

    static void EnsureOne(string path)
    {
        // Each unlink or rename uses one attempt and re-examines the same path; four failures
        // throw.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var existing = new DirectoryInfo(path);
            if (existing.Exists)
            {
                if (existing.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    RemoteLog.Warn("wdac", "policy directory is a link — unlinked", new { path });
                    existing.Delete();      // removes the link, never its target
                    continue;
                }

                if (!IsTrustedDirectory(existing))
                {
                    // We do not know who created it; its contents are untrusted.
                    var aside = path + ".untrusted-" + Guid.NewGuid().ToString("N");
                    RemoteLog.Warn("wdac", "untrusted policy directory renamed aside",
                        new { path, aside });
                    // Frees the path so the next attempt creates it fresh with the protected DACL.
                    Directory.Move(path, aside);
                    continue;
                }

                // Even a trusted directory has its DACL replaced, so extra grants do not survive.
                existing.SetAccessControl(ProtectedSecurity());
                return;
            }

            var parent = existing.Parent;
            if (parent is not null && !parent.Exists)
                Directory.CreateDirectory(parent.FullName);

            // The DACL is applied at creation, leaving no moment with inherited permissions.
            existing.Create(ProtectedSecurity());
            return;
        }

        throw new IOException("could not establish a protected directory: " + path);
    }

    /// <summary>
    /// A signer identity read from an attacker-writable file decides nothing
    /// about what we install. A trusted file is one owned by a trusted SID,
    /// that nobody else can write or re-permission, and that is not a link.
    /// </summary>
    public static bool IsTrusted(string path)
    {
        // Off Windows only the regular-file check applies; ownership and ACLs are not examined.
        if (!OperatingSystem.IsWindows())
            return IsRegularFile(path);

        return IsTrusted(path, Trusted.Value);
    }

    internal static bool IsTrusted(string path, IReadOnlySet<SecurityIdentifier> owners)
    {
        try
        {
            // A link or a missing file is never trusted.
            if (!IsRegularFile(path)) return false;

            var info = new FileInfo(path);
            var security = info.GetAccessControl();
            if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
                || !owners.Contains(owner))
                return false;

            return !WritableByOthers(security, owners);
        }
        catch
        {
            return false;       // unreadable security state is not trust
        }
    }

    /// <summary>Allow entries granting write, append, delete, or permission
    /// change rights to any SID outside the trusted set. CREATOR OWNER
    /// entries and Inherit-Only entries, which apply to children only, are
    /// not counted.</summary>
    internal static bool HasUntrustedWriter(FileSystemSecurity security, IReadOnlySet<SecurityIdentifier> trusted)
        => WritableByOthers(security, trusted);

    internal static bool WritableByOthers(FileSystemSecurity security, IReadOnlySet<SecurityIdentifier> trusted)
    {
        var creatorOwner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);

        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny entries, entries without write bits, and inherit-only entries are ignored.
            if (rule.AccessControlType != AccessControlType.Allow
                || (rule.FileSystemRights & WriteRights) == 0
                || rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
                continue;

            // Identities are translated to SIDs above; CREATOR OWNER is exempt.
            if (rule.IdentityReference is SecurityIdentifier sid
                && sid != creatorOwner && !trusted.Contains(sid))
                return true;
        }

        return false;
    }

    internal static bool IsProtected(string path)
    {
        var security = new DirectoryInfo(path).GetAccessControl();
        // An inheriting DACL counts as unprotected whatever its entries are.
        if (!security.AreAccessRulesProtected) return false;     // still inheriting

        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow
                && !Trusted.Value.Contains((SecurityIdentifier)rule.IdentityReference))
                return false;
        }

        return true;
    }

    /// <summary>
    /// The separator is appended so C:\BaseX does not count as under C:\Base.
    /// </summary>
    static bool IsUnder(string full, string root)
        => string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
        || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    static bool IsRegularFile(string path)
    {
        var info = new FileInfo(path);
        return info.Exists && !info.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }

    static bool IsTrustedDirectory(DirectoryInfo dir)
    {
        var security = dir.GetAccessControl();
        return security.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner
            && Trusted.Value.Contains(owner)
            // Not merely trusted-owned: a directory writable by others lets an
            // attacker rename, replace, or fill its contents.
            && !WritableByOthers(security, Trusted.Value);
    }

    static DirectorySecurity ProtectedSecurity()
    {
        var security = new DirectorySecurity();
        // Inherited entries are dropped, not copied, so only the trusted SIDs below remain.
        security.SetAccessRuleProtection(true, preserveInheritance: false);

        foreach (var owner in Trusted.Value)
        {
            // Full control for each trusted SID, inherited by files and subdirectories.
            security.AddAccessRule(new FileSystemAccessRule(
                owner,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        return security;
    }
}
