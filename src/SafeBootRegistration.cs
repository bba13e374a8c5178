using System.Security;
using Microsoft.Win32;

namespace ValbeLor;

/// <summary>
/// Registers the agent as a service in every Safe Boot mode (Minimal and
/// Network), or removes that registration.
/// </summary>
public static class SafeBootRegistration
{
    private const string Root = @"SYSTEM\CurrentControlSet\Control\SafeBoot";

    /// <summary>Register (on) or remove (off) the RALVIDOR Safe Boot service keys.</summary>
    public static void Ensure(bool on)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Attempt both modes; a missing key or a refused write only skips that mode.
        foreach (var mode in Modes)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey($@"{Root}\{mode}", writable: true);
                // A mode whose key is absent is skipped silently.
                if (key is null) continue;
                if (on)
                {
                    using var service = key.CreateSubKey("ValbeLor", writable: true);
                    // Windows starts a service in Safe Boot when its key here has the default
                    // value "Service".
                    service.SetValue("", "Service");   // default value, REG_SZ = "Service"
                }
                else
                {
                    // Removing an absent key is not an error, so turning it off twice is harmless.
                    key.DeleteSubKeyTree("ValbeLor", throwOnMissingSubKey: false);
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
            {
                RemoteLog.Warn("tamper", "safe-boot registration failed", new { mode, on, Error = e.Message });
            }
        }
    }

    /// <summary>
    /// Minimal and Network are both covered, so neither boot choice leaves the agent off.
    /// </summary>
    private static readonly string[] Modes = ["Minimal", "Network"];
}
