using System.Text.Json;
using ValbeLor.Wdac;

namespace ValbeLor;

/// <summary>
/// Detects that the COMPUTER's RALVIDOR protection has been torn down OUTSIDE the
/// app, and locks the account behind a parent (parent-only Allow).
///
/// WHAT IS TREATED AS TAMPER
///  - booting Safe Mode, or a lingering Safe Boot option;
///  - in strict posture, the RALVIDOR base missing from CodeIntegrity at start.
///
/// WHAT PARENTS DO
///  - confirm the incident (Allow), which is the only way to clear it;
///  - switch to strict posture: the agent then also PERSISTS the expectation in
///    the protected state folder (strict-base-deployed), and from then on a
///    missing base at start is tamper.
/// </summary>
public static class TamperGuard
{
    public static readonly string StrictExpectedMarker =
      Path.Combine(ProtectedStore.StateRoot, "strict-base-deployed");

    private static readonly string DefaultStateFile =
        Path.Combine(ProtectedStore.StateRoot, "tamper.json");

    // overridable for tests, so the suite never touches HKLM or the real file
    internal static string StateFile = DefaultStateFile;
    internal static string MarkerFile = StrictExpectedMarker;
    internal static Func<bool?> RalvidorBaseListed = ListRalvidorBase;
    internal static Func<bool> CurrentBootSafeMode = SafeModeDetector.IsCurrentBootSafeMode;
    internal static Func<bool> SafeBootOptionPresent = () =>
    {
        try
        {
            // Writing HKLM requires elevation, so the child could never set this
            // one either.
            using var key = Microsoft.Win32.Registry.LocalMachine
              .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SafeBoot\Option");
            return key?.GetValue("OptionValue") is not null;
        }
        catch { return false; }
    };

    /// <summary>Set (non-null) by the service to jump the child's desktop to the lock.</summary>
    public static Action<string>? LockChild { get; set; }

    private static readonly object Sync = new();

    public sealed record State(string Reason, DateTimeOffset At);

    /// <summary>The unacknowledged tamper incident, or null.</summary>
    public static State? Pending
    {
        get
        {
            lock (Sync)
            {
                try
                {
                    // A file that is missing, fails the ProtectedStore check, or cannot be read or
                    // parsed all count as no incident.
                    if (!File.Exists(StateFile) || !ProtectedStore.IsTrusted(StateFile)) return null;
                    return JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile));
                }
                catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
                {
                    return null;
                }
            }
        }
    }

    /// <summary>Strict posture deployed: record the expectation so its absence
    /// at boot is detectable.</summary>
    public static void StrictDeployed()
    {
        try
        {
            // Existing marker is left alone, so its first timestamp stays. Only its existence is
            // checked at start.
            if (File.Exists(MarkerFile)) return;
            ProtectedStore.EnsureDirectory(Path.GetDirectoryName(MarkerFile)!);
            File.WriteAllText(MarkerFile, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch (Exception e)
        {
            RemoteLog.Warn("tamper", "strict-base marker not written", new { Error = e.Message });
        }
    }

    /// <summary>Back to normal posture: the expectation no longer holds.</summary>
    public static void StrictRemoved()
    {
        // A missing marker is not an error here.
        try { File.Delete(MarkerFile); }
        catch (Exception e) { RemoteLog.Warn("tamper", "strict-base marker not removed", new { Error = e.Message }); }
    }

    /// <summary>
    /// At boot: Safe Mode, or a strict-posture box whose RALVIDOR base is missing ->
    /// tamper. An incident still pending from earlier locks the child again.
    /// Returns the reason, or null when nothing is wrong.
    /// </summary>
    public static string? CheckAtStart()
    {
        string? reason = null;

        // Safe Mode wins over the marker check, and the option key is not read when the current
        // boot is already Safe Mode. A null from RalvidorBaseListed (no answer) never raises; only a
        // definite "not listed" does.
        if (CurrentBootSafeMode() || SafeBootOptionPresent())
        {
            reason = "tamper_safe_mode_boot";
        }
        else if (File.Exists(MarkerFile)
                 && RalvidorBaseListed() is false)
        {
            reason = "tamper_strict_base_removed_offline";
        }

        // A fresh cause overwrites any pending incident with the new reason and a new timestamp.
        if (reason is not null)
        {
            Raise(reason);
            return reason;
        }

        // With no new cause, an incident left unconfirmed survives reboots and locks the child
        // again at every start.
        var pending = Pending;
        if (pending is null) return null;
        ProtectionState.TamperDetected(pending.Reason);
        // LockChild stays null until the service sets it; the state is still recorded then, but
        // nothing is locked.
        try { LockChild?.Invoke(pending.Reason); }
        catch (Exception e) { RemoteLog.Error("tamper", "child lock failed", new { pending.Reason, Error = e.Message }); }
        return pending.Reason;
    }

    /// <summary>
    /// Whether the deployed WDAC policies include the RALVIDOR base policy, from
    /// `--list-policies`; null when no answer could be obtained.
    /// </summary>
    private static bool? ListRalvidorBase()
    {
        var raw = SystemUtil.RunCiTool("--list-policies --json");
        // A tool or parse failure yields null so the caller treats it as unknown, not as removed.
        if (raw is null) return null;
        IReadOnlyList<DeployedPolicy>? policies = CiToolOutput.Parse(raw);
        if (policies is null) return null;
        // Policy ids are compared ignoring case.
        return policies.Any(p => string.Equals(
            p.PolicyId, WdacPlanner.BasePolicyId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Records the incident and locks the child (through LockChild) so they
    /// cannot keep working.
    /// </summary>
    internal static void Raise(string reason)
    {
        lock (Sync)
        {
            try
            {
                ProtectedStore.EnsureDirectory(Path.GetDirectoryName(StateFile)!);
                // A failed save is only logged; the child is still locked now, but the incident
                // will not survive a restart.
                File.WriteAllText(StateFile,
                    JsonSerializer.Serialize(new State(reason, DateTimeOffset.UtcNow)));
            }
            catch (Exception e) { RemoteLog.Error("tamper", "tamper state not saved", new { Error = e.Message }); }
        }
        // Runs outside Sync, so a slow LockChild callback cannot block readers of Pending.
        RemoteLog.Error("tamper", "protection was lifted outside RALVIDOR — the child's account is locked until a parent confirms", new { reason });
        ProtectionState.TamperDetected(reason);
        try { LockChild?.Invoke(reason); }
        catch (Exception e) { RemoteLog.Error("tamper", "child lock failed", new { reason, Error = e.Message }); }
    }

    /// <summary>
    /// A parent confirmed: resume. This is the only thing that clears a
    /// tamper incident — the child cannot clear it.
    /// </summary>
    public static bool Confirm(string by)
    {
        var pending = Pending;
        // Nothing pending returns false and leaves ProtectionState untouched.
        if (pending is null) return false;
        lock (Sync)
        {
            try { File.Delete(StateFile); }
            catch (Exception e) { RemoteLog.Error("tamper", "tamper state not cleared", new { Error = e.Message }); return false; }
        }
        ProtectionState.TamperConfirmed();
        RemoteLog.Info("tamper", "a parent confirmed — tamper alert cleared", new { pending.Reason, by });
        return true;
    }

    /// <summary>Remove the pending tamper state.</summary>
    public static void ClearPending()
    {
        // Unlike Confirm, there is no pending check and nothing is logged.
        lock (Sync)
        {
            try
            {
                File.Delete(StateFile);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* ACL-guarded anyway */ }
        }
        ProtectionState.TamperConfirmed();
    }
}
