using System.Runtime.InteropServices;
using System.Security.Principal;
using ProcessPipes;

namespace ValbeLor;

/// <summary>The sessions signed in on this computer, through WTSEnumerateSessions.</summary>
public static class SessionMonitor
{
    private const int WTSActive = 0;
    private const int WTSConnected = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint pWinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(nint hServer, int reserved, int version, out nint sessionInfo, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    /// <summary>The active and connected user sessions (never session 0). Off Windows, none.</summary>
    public static IReadOnlyList<int> EnumerateActiveSessionIds()
    {
        if (!OperatingSystem.IsWindows()) return [];
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out var info, out var count))
        {
            RemoteLog.Warn("sessions", "sessions not enumerable", new { win32 = Marshal.GetLastWin32Error() });
            return [];
        }
        try
        {
            var ids = new List<int>();
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(info + i * size);
                if (s.SessionId != 0 && s.State is WTSActive or WTSConnected) ids.Add(s.SessionId);
            }
            return ids;
        }
        finally { WTSFreeMemory(info); }
    }
}

/// <summary>The service's own token privileges, a session's identity, and starting a program in a session.</summary>
public static class SessionLaunch
{
    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
    private const uint TOKEN_QUERY = 0x8;
    private const int SE_PRIVILEGE_ENABLED = 2;
    private const int ERROR_NOT_ALL_ASSIGNED = 1300;
    private const int WTSUserName = 5;
    private const int WTSDomainName = 7;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public int PrivilegeCount;
        public long Luid;
        public int Attributes;
    }

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
    private static extern bool LookupPrivilegeValue(string? systemName, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TOKEN_PRIVILEGES newState,
        int bufferLength, nint previousState, nint returnLength);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(nint hServer, int sessionId, int infoClass, out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    /// <summary>SeTcbPrivilege, which starting a program in another user's session needs; a failure is logged.</summary>
    public static bool TryEnableSeTcb(string tag)
    {
        if (EnablePrivilege("SeTcbPrivilege")) return true;
        if (OperatingSystem.IsWindows())
            RemoteLog.Warn(tag, "SeTcbPrivilege not enabled — programs cannot be started in other sessions",
                new { win32 = Marshal.GetLastWin32Error() });
        return false;
    }

    /// <summary>Enables one privilege the service's token holds. False off Windows or when the token lacks it.</summary>
    public static bool EnablePrivilege(string name)
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token)) return false;
        try
        {
            if (!LookupPrivilegeValue(null, name, out var luid)) return false;
            var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            // AdjustTokenPrivileges succeeds without the privilege held; the last error tells.
            return AdjustTokenPrivileges(token, false, ref privileges, 0, nint.Zero, nint.Zero)
                && Marshal.GetLastWin32Error() != ERROR_NOT_ALL_ASSIGNED;
        }
        finally { CloseHandle(token); }
    }

    /// <summary>The account signed in to a session, as DOMAIN\user, and its SID; null when none or unreadable.</summary>
    public static (string Account, string Sid)? TryResolveSid(int sessionId)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var user = SessionString(sessionId, WTSUserName);
            if (string.IsNullOrEmpty(user)) return null;
            var domain = SessionString(sessionId, WTSDomainName);
            var account = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
            var sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
            return (account, sid.Value);
        }
        catch (SystemException)
        {
            return null;
        }
    }

    /// <summary>Starts a command line in a session under the token of the user signed in there.</summary>
    public static bool LaunchInSession(int sessionId, string commandLine, bool hidden)
    {
        var started = ChildProcessLauncher.Start(sessionId, null, commandLine, null, hidden);
        if (started.Error is not null)
            RemoteLog.Warn("launcher", "program not started in the session", new { sessionId, error = started.Error });
        return started.Error is null;
    }

    private static string? SessionString(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(nint.Zero, sessionId, infoClass, out var buffer, out _)) return null;
        try { return Marshal.PtrToStringUni(buffer); }
        finally { WTSFreeMemory(buffer); }
    }
}
