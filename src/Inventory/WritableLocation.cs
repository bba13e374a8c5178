using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Principal;
using ValbeLor.Sessions;

namespace ValbeLor.Inventory;

/// <summary>
/// A trust check for the binaries the agent launches or acts on as LocalSystem. If a standard
/// user can replace the binary, "does it exist" does not prove the agent launches what it
/// inspected. Whenever the check cannot decide, the answer is "writable", which is the safe one.
/// </summary>
public static class WritableLocation
{
    // The only identities that may own, or hold write rights on, a trusted binary and its
    // ancestor directories.
    private static readonly string[] TrustedWriters =
    [
        "S-1-5-18",      // LocalSystem
        "S-1-5-32-544",  // Administrators
        "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" // NT SERVICE\TrustedInstaller
    ];

    // DELETE | WRITE_DAC | WRITE_OWNER | FILE_WRITE_DATA | FILE_APPEND_DATA | FILE_WRITE_EA |
    // FILE_DELETE_CHILD | FILE_WRITE_ATTRIBUTES.
    private const int WriteRights = 0x000D0156;

    /// <summary>
    /// Only directory verdicts are cached; the file's own ACL is read on every call. A directory
    /// whose ACL changes can keep its old verdict for up to a minute.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(1);
    private static readonly Dictionary<string, (bool Root, DateTimeOffset At)> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilt on each call. The trailing backslash stops "C:\Program Files" from prefix-matching
    /// its sibling "C:\Program Files (x86)\...".
    /// </summary>
    private static string[] SafeRoots() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
    }.Where(r => !string.IsNullOrEmpty(r)).Select(r => r.TrimEnd('\\') + "\\").ToArray();

    /// <summary>
    /// ACLs decide, not the location: an administrator can grant a standard user write access
    /// to a file or directory under a safe root. A path outside every safe root, a missing file
    /// and any failure to read the ACLs all count as writable.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static bool IsUserWritable(string path)
    {
        // Off Windows there are no ACLs to read; "absent" must not read as "protected".
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            // Refuse when the path is in no safe root at all. The root is matched on the resolved
            // path, so ".." segments cannot carry a path out of its root.
            if (Path.IsPathFullyQualified(path)) path = Path.GetFullPath(path);
            var root = SafeRoots().FirstOrDefault(r => path.StartsWith(r, StringComparison.OrdinalIgnoreCase));
            if (root == null) return true;
            // Under a safe root there is something to check, and "I could not look" still means
            // "writable" — the conservative direction.
            var file = new FileInfo(path);
            if (!file.Exists) return true;
            if (Untrusted(file, file.GetAccessControl())) return true;
            // A binary in any writable directory is replaceable, so walk every ancestor of the
            // file up to and including the safe root. Verdicts are cached briefly per directory.
            for (var dir = file.Directory; dir != null && dir.FullName.Length >= root.Length - 1; dir = dir.Parent)
            {
                // For root "C:\Program Files\" (17 chars), the walk checks "C:\Program Files" (16
                // chars) and stops before "C:\" (3 chars).
                var key = dir.FullName;
                // The lock covers only the dictionary. Two callers may both read the same
                // directory's ACL and both store a verdict.
                lock (Cache)
                    if (Cache.TryGetValue(key, out var hit) && DateTimeOffset.UtcNow - hit.At < CacheFor)
                    {
                        // Root holds that directory's own verdict, and true means untrusted.
                        if (hit.Root) return true;
                        continue;
                    }
                var ancestor = Untrusted(dir, dir.GetAccessControl());
                lock (Cache)
                {
                    if (Cache.Count > 2048) Cache.Clear(); // keep the cache bounded
                    Cache[key] = (ancestor, DateTimeOffset.UtcNow);
                }
                if (ancestor) return true;
            }
            return false;
        }
        catch (SystemException)
        {
            return true;
        }
    }

    /// <summary>The per-item rule: an unresolvable or untrusted owner, an effective allow grant
    /// of any write right to anyone outside the trusted writers, or a reparse point standing in
    /// for the item (a directory junction's DACL is the target's).</summary>
    [ExcludeFromCodeCoverage]
    private static bool Untrusted(FileSystemInfo item, FileSystemSecurity acl)
    {
        if (!OperatingSystem.IsWindows()) return true;
        if (item.Attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
        // An owner can always rewrite the DACL, so an untrusted owner is decisive whatever the
        // DACL grants.
        if (acl.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner
            || !TrustedWriters.Contains(owner.Value))
        {
            return true;
        }
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // Deny entries are skipped rather than subtracted, so an allow grant counts even where
            // a deny might cancel it. This errs towards "writable".
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            // Inherit-only entries apply to children, not to this item. Files are judged by their
            // own ACL.
            if (rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)) continue;
            // Read-only grants (such as the Users grants on Program Files) carry no write right.
            if ((rule.FileSystemRights & (FileSystemRights)WriteRights) == 0) continue;
            // Value is a SID string because the rules were requested as SecurityIdentifier;
            // inherited rules are included.
            if (!TrustedWriters.Contains(rule.IdentityReference.Value)) return true;
        }
        return false;
    }
}
