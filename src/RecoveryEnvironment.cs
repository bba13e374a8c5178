using System.Xml.Linq;

namespace ValbeLor;

/// <summary>
/// Keeps the Windows Recovery Environment switched off while RALVIDOR protects a machine, because it
/// offers a local way around the agent's controls.
///
/// Only an environment RALVIDOR turned off is turned back on. This is tracked by a marker file, so an
/// environment that someone else switched off is left alone.
/// </summary>
public static class RecoveryEnvironment
{
    /// <summary>Marks a recovery environment that RALVIDOR itself disabled.</summary>
    public static readonly string Marker = Path.Combine(Wdac.ProtectedStore.StateRoot, "winre-disabled-by-ralvidor");

    private static string ReAgentXml =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Recovery", "ReAgent.xml");

    /// <summary>
    /// The reagentc run is capped at three minutes.
    /// </summary>
    internal static Func<string, (int Exit, string Output, string Error)> Reagentc = args =>
        SystemUtil.RunProcess(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reagentc.exe"),
            args, TimeSpan.FromMinutes(3));

    internal static Func<bool?> IsEnabled = ReadEnabled;
    internal static string MarkerPath = Marker;

    /// <summary>
    /// The state as ReAgent.xml records it in the <c>state</c> attribute of its <c>InstallState</c>
    /// element: <c>true</c>/<c>false</c>, or null for a file this does not recognise. Null is a reason
    /// to leave the environment alone.
    /// </summary>
    internal static bool? ParseEnabled(string xml)
    {
        try
        {
            // A missing root, element or attribute gives null, the same as an unknown value.
            return XDocument.Parse(xml).Root?.Element("InstallState")?.Attribute("state")?.Value switch
            {
                "1" => true,
                "0" => false,
                _ => null,
            };
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    private static bool? ReadEnabled()
    {
        try
        {
            return File.Exists(ReAgentXml) ? ParseEnabled(File.ReadAllText(ReAgentXml)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// True if the environment is off already or was turned off now; false when the disable failed
    /// or the check threw.
    /// </summary>
    public static bool EnsureDisabled()
    {
        try
        {
            // An unknown state (null) falls through to a disable attempt.
            var before = IsEnabled();
            if (before is false && !File.Exists(MarkerPath)) return true;
            // When the environment is already off, no marker is written, so a later restore leaves
            // it off.
            if (before is false) return true;

            var (exit, output, error) = Reagentc("/disable");
            // The disable counts only if reagentc exits 0 or 2 and ReAgent.xml no longer reads as
            // enabled; an unreadable state (null) is accepted. The marker is written only after
            // this, so a failed disable never leads to a later enable.
            if (exit is 0 or 2 && IsEnabled() is not true)
            {
                Wdac.ProtectedStore.EnsureDirectory(Path.GetDirectoryName(MarkerPath));
                File.WriteAllText(MarkerPath, DateTimeOffset.UtcNow.ToString("O"));
                RemoteLog.Info("winre", "recovery environment disabled while RALVIDOR protects a child", ("exit", exit));
                return true;
            }
            RemoteLog.Error("winre", "recovery environment could not be disabled — WinRE Command Prompt stays open to anyone at the sign-in screen",
                ("exit", exit), ("output", Short(output)));
            return false;
        }
        catch (Exception e)
        {
            RemoteLog.Error("winre", "recovery environment check failed", ("error", e.Message));
            return false;
        }
    }

    /// <summary>
    /// Turns the environment back on if, and only if, the marker shows RALVIDOR turned it off, and removes
    /// the marker once it is on again.
    /// </summary>
    public static bool RestoreIfDisabledByRalvidor(string why)
    {
        try
        {
            // No marker means RALVIDOR did not switch it off, so there is nothing to restore.
            if (!File.Exists(MarkerPath)) return true;
            var (exit, output, error) = Reagentc("/enable");
            var enabled = IsEnabled();
            // Succeeds if the file reads enabled, or if reagentc exited 0 and the state is
            // unreadable. On failure the marker stays, so a later call tries again.
            var ok = enabled is true || (exit == 0 && enabled is not false);
            if (ok)
            {
                File.Delete(MarkerPath);
                RemoteLog.Info("winre", "recovery environment enabled again", ("why", why));
            }
            else
            {
                RemoteLog.Error("winre", "recovery environment could not be enabled again",
                    ("why", why), ("exit", exit), ("output", Short(output)));
            }
            return ok;
        }
        catch (Exception e)
        {
            RemoteLog.Error("winre", "recovery environment restore failed", ("why", why), ("error", e.Message));
            return false;
        }
    }

    private static string Short(string s) => s.Length <= 300 ? s : s[..300];
}
