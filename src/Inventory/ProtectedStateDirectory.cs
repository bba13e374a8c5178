using ValbeLor.Wdac;

namespace ValbeLor.Inventory;

/// <summary>The inventory's state directory under the rules of <see cref="ProtectedStore"/>.</summary>
public static class ProtectedStateDirectory
{
    /// <summary>A real directory (not a link) whose access only trusted accounts hold.</summary>
    public static bool IsTrusted(string dir)
    {
        try
        {
            var info = new DirectoryInfo(dir);
            if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            // Off Windows only the directory check applies, as for ProtectedStore's files.
            return !OperatingSystem.IsWindows() || ProtectedStore.IsProtected(dir);
        }
        catch
        {
            return false;
        }
    }

    public static bool IsTrustedFile(string path) => ProtectedStore.IsTrusted(path);

    public static void Ensure(string dir) => ProtectedStore.EnsureDirectory(dir);
}
