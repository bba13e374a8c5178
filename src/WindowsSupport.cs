using Microsoft.Win32;

namespace ValbeLor;

/// <summary>
/// Windows 11 22H2 (build 22621) minimum support gate. When the build cannot be read
/// the supported branch is taken, so non-Windows test paths are unaffected.
/// </summary>
public static class WindowsSupport
{
    public const int MinBuild = 22621;

    internal static Func<int?> CurrentBuild = ReadBuild;

    /// <summary>
    /// Build 22000 gives false, while 22621 or higher, or an unreadable build, gives true.
    /// </summary>
    public static bool Supported => CurrentBuild() is not { } b || b >= MinBuild;

    private static int? ReadBuild()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing key or a non-numeric value yields null, which counts as supported.
            return int.TryParse(k?.GetValue("CurrentBuild")?.ToString(), out int b) ? b : null;
        }
        catch { return null; }
    }
}
