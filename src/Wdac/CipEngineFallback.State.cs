namespace ValbeLor.Wdac;

/// <summary>
/// The switch itself: a strict base built by the package converter that did not come out enforced
/// moves this agent version to the inbox converter. The reason and the agent version are kept in
/// <see cref="StateFile"/>; a new agent version tries the package again.
/// </summary>
public static partial class CipEngineFallback
{
    /// <summary>The kept reason for this agent version, or null (the package stays first).</summary>
    internal static string? Load()
    {
        try
        {
            if (!ProtectedStore.IsTrusted(StateFile)) return null;
            var lines = File.ReadAllLines(StateFile);
            return lines.Length >= 2 && lines[0].Trim().Length > 0 && lines[1].Trim() == AgentVersion()
                ? lines[0].Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Switches to the inbox converter once: only from the package, only for a base that was not
    /// enforced, and only where the inbox converter binds. True when the caller should rebuild.
    /// </summary>
    public static bool TrySwitch(string cip, BaseActivation activation)
    {
        if (activation == BaseActivation.Enforced || PreferInbox || !InboxAvailable()) return false;
        var reason = "package_" + activation switch
        {
            BaseActivation.CiToolFailed => "citool_failed",
            BaseActivation.RolledBack => "rolled_back",
            _ => "canary_failed",
        };
        lock (Sync)
        {
            try
            {
                ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(StateFile))!);
                File.WriteAllLines(StateFile, [reason, AgentVersion()]);
                // The active base was built by the package; it is rebuilt under the inbox converter.
                File.Delete(ActiveBaseCip + ".sha256");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                RemoteLog.Error("wdac", "engine switch not saved — it holds for this run only", new { error = e.Message });
            }
            state = (true, reason);
        }
        RemoteLog.Warn("wdac", "base not enforced under the package converter — switching to inbox ConfigCI",
            new { policy = Path.GetFileName(cip), reason });
        return true;
    }
}
