using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using ValbeLor.Inventory;

namespace ValbeLor;

/// <summary>Whether the agent runs elevated, and the access rules of its public directory.</summary>
public static class AclRepair
{
    /// <summary>LocalSystem or a member of Administrators in an elevated token. False off Windows.</summary>
    public static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// The public directory: LocalSystem and Administrators may change it, Users may only read it.
    /// Inherited entries are dropped, so no broader grant from above reaches it.
    /// </summary>
    public static void EnsurePublicDirectory(string dir)
    {
        if (!OperatingSystem.IsWindows()) return;
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, preserveInheritance: false);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (var (sid, rights) in new[]
                 {
                     (WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl),
                     (WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl),
                     (WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute),
                 })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights, inherit,
                PropagationFlags.None, AccessControlType.Allow));
        var info = new DirectoryInfo(dir);
        if (info.Exists) info.SetAccessControl(security);
        else info.Create(security);
    }
}

/// <summary>Which publishers may sign what the agent installs.</summary>
public static class AclPolicy
{
    /// <summary>The signing certificate is in the machine's Trusted Publishers store, with the same subject.</summary>
    public static bool IsTrustedPublisher(string subject, string? thumbprint)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(thumbprint)) return false;
        using var store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false)
            .Any(c => SamePublisher(c.Subject, subject));
    }

    /// <summary>The same publisher identity (CN, OU, O, L, C), whatever the order or case.</summary>
    public static bool SamePublisher(string a, string b) =>
        string.Equals(DistinguishedName.PublisherIdentity(a), DistinguishedName.PublisherIdentity(b), StringComparison.OrdinalIgnoreCase);
}

/// <summary>Whether Windows booted into Safe Mode.</summary>
public static class SafeModeDetector
{
    private const int SM_CLEANBOOT = 67;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>SM_CLEANBOOT is 1 for Safe Mode and 2 for Safe Mode with networking. False off Windows.</summary>
    public static bool IsCurrentBootSafeMode() => OperatingSystem.IsWindows() && GetSystemMetrics(SM_CLEANBOOT) != 0;
}
