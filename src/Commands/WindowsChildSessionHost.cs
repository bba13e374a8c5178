/*
 * Connects launch grants to Windows: the child check reads the account classification, launches go
 * straight to ChildProcessLauncher, and logoff runs on a background task that logs the Win32 error
 * code if the logoff call fails.
 */
using System.Runtime.InteropServices;
using ProcessPipes;

namespace ValbeLor.Commands;

/// <summary>
/// The real child-session host for launch grants: launches via
/// <see cref="ProcessPipes.ChildProcessLauncher"/>, and logs a session off with
/// <c>WTSLogoffSession</c>.
/// </summary>
public sealed class WindowsChildSessionHost : IChildSessionHost
{
    public bool IsChild(string sid) => AccountManager.GetClassification(sid) == AccountRole.Child;

    public ChildProcessLauncher.LaunchResult Launch(int sessionId, string sid, string commandLine, Func<int, bool>? beforeResume = null) =>
        ChildProcessLauncher.Launch(sessionId, sid, commandLine, beforeResume);

    public void Logoff(int sessionId) => _ = Task.Run(async () =>
    {
        // Logoff returns at once and the session ends about 300 ms later, so callers never see
        // whether it succeeded.
        await Task.Delay(300);
        if (!WTSLogoffSession(IntPtr.Zero, sessionId, bWait: false))
            RemoteLog.Warn("launcher", "logoff failed", ("session", sessionId), ("win32", Marshal.GetLastWin32Error()));
    });

    /// <summary>
    /// SetLastError makes the failure code readable through Marshal.GetLastWin32Error; IntPtr.Zero
    /// names the local server.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool bWait);
}
