using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ValbeLor.Wdac;

namespace ValbeLor.Commands;

/// <summary>
/// The real device actions: end child app processes per session, set each
/// signed-in child shell the kiosk mode asks for, disconnect the child sessions,
/// reload the app rules, and run the same update check the caller uses.
///
/// Outside enforce mode no device configuration changes: a kiosk command then
/// succeeds without touching the shell or any process, and the block command
/// stops nothing.
/// </summary>
public sealed class WindowsDeviceActions : IDeviceActions
{
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSDisconnectSession(nint hServer, int sessionId, bool bWait);

    private readonly Func<AgentConfig> cfg;
    private readonly ChildProcessTracker tracker;
    private readonly Func<string, string?> executablePathOf;
    private readonly Action rulesChanged;
    private readonly Func<CancellationToken, Task> forceUpdate;

    public WindowsDeviceActions(Func<AgentConfig> cfg, ChildProcessTracker tracker,
        Func<string, string?> executablePathOf, Action rulesChanged,
        Func<CancellationToken, Task> forceUpdate)
    {
        this.cfg = cfg;
        this.tracker = tracker;
        this.executablePathOf = executablePathOf;
        this.rulesChanged = rulesChanged;
        this.forceUpdate = forceUpdate;
    }

    public bool ApplyKiosk(bool on)
    {
        string mode = cfg().Mode;
        // Compared case-insensitively. Any other mode leaves the device untouched and still
        // reports success.
        if (!string.Equals(mode, "enforce", StringComparison.OrdinalIgnoreCase))
        {
            RemoteLog.Info("command", "kiosk change recorded (device untouched)",
                new { on, mode });
            return true;
        }

        try
        {
            // Launching explorer into another user's session below needs the TCB privilege.
            SessionLaunch.TryEnableSeTcb("command");
            string explorer = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            // An exception in one session ends the loop. Later sessions keep their old shell, and
            // the call returns false.
            foreach ((int sessionId, string account, string sid) in ChildSessions.Enumerate())
            {
                if (on)
                {
                    // Shell switch first, then end the running explorer.
                    ShellBootstrap.PrepareChildProfile(sid, account);
                    KillInSession("explorer", sessionId);
                }
                else
                {
                    ShellBootstrap.ClearChildProfile(sid, onlyIfRalvidorShell: true);
                    // Quoted so a space in the Windows folder path cannot split the command line.
                    SessionLaunch.LaunchInSession(sessionId, "\"" + explorer + "\"", false);
                }

                RemoteLog.Info("command", on ? "kiosk on" : "kiosk off",
                    new { sessionId, account });
            }

            return true;
        }
        catch (Exception e)
        {
            RemoteLog.Error("command", "kiosk change failed", new { on, e.Message });
            return false;
        }
    }

    public bool BlockChildSessions(string reason)
    {
        // Same gate as ApplyKiosk: outside enforce mode the command is recorded and
        // nothing is stopped.
        if (!string.Equals(cfg().Mode, "enforce", StringComparison.OrdinalIgnoreCase))
        {
            RemoteLog.Info("command", "child block recorded (device untouched)",
                new { reason, mode = cfg().Mode });
            // Unlike ApplyKiosk, this returns false outside enforce mode.
            return false;
        }

        // Tracked child apps are stopped before their sessions are disconnected.
        tracker.StopAll();
        bool ok = true;
        foreach ((int sessionId, string account, _) in ChildSessions.Enumerate())
        {
            // A zero server handle means this machine. With bWait true, the call returns only once
            // the disconnect has completed.
            if (WTSDisconnectSession(nint.Zero, sessionId, bWait: true))
            {
                RemoteLog.Info("command", "child session blocked",
                    new { reason, sessionId, account });
            }
            else
            {
                // One failed session makes the result false, but the remaining sessions are still
                // tried.
                ok = false;
                // The last Win32 error is read before any other interop call can overwrite it.
                RemoteLog.Error("command", "child session disconnect failed", new
                {
                    reason,
                    sessionId,
                    account,
                    error = Marshal.GetLastWin32Error(),
                });
            }
        }

        return ok;
    }

    public void StopApp(string appId)
    {
        // The tracker stop runs even when no executable path is known for the app.
        tracker.Stop(appId);
        string? exe = executablePathOf(appId);
        if (exe is null)
        {
            return;
        }

        // Only processes in a child session are ended: the same program may be running
        // in an administrator's session.
        var children = ChildSessions.Enumerate().Select(s => s.SessionId).ToHashSet();
        // Matched by file name without extension, then narrowed by session and by full path below.
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            using (process)
            {
                try
                {
                    if (!children.Contains(process.SessionId)) continue;
                    // The full-path check spares another program with the same file name. Reading
                    // MainModule can throw for a protected process, which the catch covers.
                    if (!string.Equals(process.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)) continue;
                    // entireProcessTree also ends the processes this app started.
                    process.Kill(entireProcessTree: true);
                    RemoteLog.Info("command", "denied app stopped",
                        new { appId, pid = process.Id });
                }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception)
                {
                    // Raced away, or this account may not inspect/terminate it.
                    continue;
                }
            }
        }
    }

    public void AppRulesChanged()
    {
        rulesChanged();
    }

    public async Task<bool> ForceUpdateAsync(CancellationToken ct)
    {
        try
        {
            await forceUpdate(ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not reported as a failed check.
            throw;
        }
        catch (Exception e)
        {
            RemoteLog.Error("command", "forced update check failed", new { e.Message });
            return false;
        }
    }

    private static void KillInSession(string processName, int sessionId)
    {
        foreach (Process process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    // Only the matching process itself is ended, not its tree as in StopApp.
                    if (process.SessionId == sessionId)
                        process.Kill();
                }
                catch (Exception e) when (e is InvalidOperationException or Win32Exception)
                {
                    // The shell exited or is protected — nothing to do.
                    continue;
                }
            }
        }
    }
}
