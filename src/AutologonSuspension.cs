using System.Text.Json;
using ValbeLor.Wdac;
using Microsoft.Win32;

namespace ValbeLor;

/// <summary>Suspending and resuming the Winlogon automatic sign-in across a strict-base maintenance pass.
/// The values in force before the suspension are kept in a record in the protected state store and
/// written back on resume.</summary>
public static class AutologonSuspension
{
    public static readonly string DefaultPath = Path.Combine(ProtectedStore.StateRoot, "autologon-suspended.json");

    /// <summary>Tests redirect all three; production uses the protected-store defaults.</summary>
    internal static Func<(string? AutoAdminLogon, string? ForceAutoLogon)> ReadWinlogon = ReadRegistry;
    internal static Func<string?, string?, bool> WriteWinlogon = WriteRegistry;
    internal static string StatePath = DefaultPath;
    private static readonly object Sync = new();
    private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

    /// <summary>Persist the current Winlogon autologon values, then clear them. True once they are
    /// disabled. A failure to persist blocks the release — the parent's configuration must not be
    /// silently lost.</summary>
    public static bool Suspend()
    {
        lock (Sync)
        {
            try
            {
                var existing = Load();
                if (existing is not null)
                    // A record already exists: the values are already disabled. Do NOT re-read and rewrite
                    // the record — that would capture the agent's own Suspend(), and the following
                    // Resume() would restore the disabled blank, permanently clearing the configuration.
                    return WriteWinlogon("0", existing.ForceAutoLogon is null ? null : "0");

                var (user, force) = ReadWinlogon();
                // GetFullPath lets a relative StatePath still yield a parent directory.
                ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(StatePath))!);
                // The record is written to a staging file and moved into place, so a crash
                // mid-write never leaves a partial record that Load would treat as absent.
                var staging = StatePath + ".tmp";
                using (var handle = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(handle, new Saved(user, force, DateTimeOffset.UtcNow));
                    // Flushed to disk before the registry values are cleared, so the saved values
                    // survive a power loss.
                    handle.Flush(flushToDisk: true);
                }
                File.Move(staging, StatePath, overwrite: true);
                // A ForceAutoLogon that was absent stays absent, because a null value deletes the
                // name.
                if (!WriteWinlogon("0", force is null ? null : "0"))
                {
                    // The values were not disabled, so the record is removed so that IsSuspended
                    // reports false and the next Suspend reads fresh values.
                    try { File.Delete(StatePath); } catch { /* best effort */ }
                    return false;
                }
                RemoteLog.Info("policy", "child's automatic sign-in suspended while the strict base is released for an update");
                return true;
            }
            catch (Exception caught)
            {
                RemoteLog.Error("policy", "child's automatic sign-in could not be suspended", new { Error = caught.Message });
                return false;
            }
        }
    }

    public static bool IsSuspended()
    {
        lock (Sync) return Load() is not null;
    }

    /// <summary>Restore the saved values and clear the record. The record is deleted only after the registry
    /// write succeeds: a failure leaves the record in place so the next restore tries again.</summary>
    public static void Resume()
    {
        lock (Sync)
        {
            try
            {
                var state = Load();
                if (state is null) return;
                if (!WriteWinlogon(state.AutoAdminLogon, state.ForceAutoLogon))
                {
                    RemoteLog.Error("policy", "child's automatic sign-in could not be resumed — retried at the next restore");
                    return;
                }
                // If this delete throws, the record stays and the next Resume writes the same
                // values again, which is harmless.
                File.Delete(StatePath);
                RemoteLog.Info("policy", "child's automatic sign-in resumed — strict base deployed");
            }
            catch (Exception caught)
            {
                RemoteLog.Error("policy", "child's automatic sign-in could not be resumed", new { Error = caught.Message });
            }
        }
    }

    /// <remarks>A missing, untrusted, unreadable or corrupt record is reported as absent, so Resume
    /// restores nothing.</remarks>
    private static Saved? Load()
    {
        try
        {
            if (!File.Exists(StatePath) || !ProtectedStore.IsTrusted(StatePath)) return null;
            return JsonSerializer.Deserialize<Saved>(File.ReadAllText(StatePath));
        }
        catch { return null; }
    }

    /// <remarks>A null value deletes the name rather than writing an empty string.</remarks>
    internal static void SetValue(RegistryKey key, string name, string? value)
    {
        // Deleting a name that is already absent is not treated as a failure.
        if (value is null) { key.DeleteValue(name, throwOnMissingValue: false); return; }
        key.SetValue(name, value, RegistryValueKind.String);
    }

    private static (string? AutoAdminLogon, string? ForceAutoLogon) ReadRegistry()
    {
        using var key = Registry.LocalMachine.OpenSubKey(WinlogonKey);
        // A missing key yields (null, null); on resume, both names are then deleted.
        return (key?.GetValue("AutoAdminLogon") as string, key?.GetValue("ForceAutoLogon") as string);
    }

    private static bool WriteRegistry(string? autoAdminLogon, string? forceAutoLogon)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(WinlogonKey, writable: true);
            // Captured before any write so a failed ForceAutoLogon write can roll AutoAdminLogon
            // back.
            var previousAutoAdminLogon = key.GetValue("AutoAdminLogon") as string;

            SetValue(key, "AutoAdminLogon", autoAdminLogon);

            try { SetValue(key, "ForceAutoLogon", forceAutoLogon); }
            catch
            {
                // Put AutoAdminLogon back so the two values are not left half-written.
                try { SetValue(key, "AutoAdminLogon", previousAutoAdminLogon); key.Flush(); }
                catch { /* best effort */ }
                throw;
            }
            key.Flush();
            return true;
        }
        catch (Exception caught)
        {
            RemoteLog.Error("policy", "Winlogon values not written", new { Error = caught.Message });
            return false;
        }
    }

    public sealed record Saved(string? AutoAdminLogon, string? ForceAutoLogon, DateTimeOffset At);
}
