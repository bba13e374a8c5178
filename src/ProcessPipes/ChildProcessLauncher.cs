using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ProcessPipes;

/// <summary>
/// Starts a program in a user's session under that user's own token, suspended, so the caller can
/// place it (in a job, on a shelf) before it runs a single instruction.
/// </summary>
public static class ChildProcessLauncher
{
    /// <summary>The started process, or why nothing runs.</summary>
    public sealed record LaunchResult(int ProcessId, string? Error);

    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CREATE_SUSPENDED = 0x4;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
    private const int STARTF_USESHOWWINDOW = 0x1;
    private const short SW_HIDE = 0;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int impersonationLevel,
        int tokenType, out nint newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(nint token, string? applicationName, StringBuilder commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags, nint environment,
        string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(nint thread);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Starts <paramref name="commandLine"/> in the session as the account <paramref name="sid"/>.
    /// <paramref name="beforeResume"/> sees the suspended pid; false ends the process with
    /// <c>not_contained</c>.
    /// </summary>
    public static LaunchResult Launch(int sessionId, string sid, string commandLine, Func<int, bool>? beforeResume) =>
        Start(sessionId, sid, commandLine, beforeResume, hidden: false);

    /// <summary>The one CreateProcessAsUser path. A null <paramref name="sid"/> takes whoever is signed in.</summary>
    internal static LaunchResult Start(int sessionId, string? sid, string commandLine, Func<int, bool>? beforeResume, bool hidden)
    {
        if (!OperatingSystem.IsWindows()) return new LaunchResult(0, "unsupported");
        if (!WTSQueryUserToken(sessionId, out var userToken)) return Failed("no_user_token");
        nint token = nint.Zero, environment = nint.Zero;
        try
        {
            // The session must still belong to the account the caller vouched for.
            using (var identity = new WindowsIdentity(userToken))
                if (sid is not null && !string.Equals(identity.User?.Value, sid, StringComparison.OrdinalIgnoreCase))
                    return new LaunchResult(0, "wrong_user");
            if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, nint.Zero, SecurityImpersonation, TokenPrimary, out token))
                return Failed("token_duplicate_failed");
            if (!CreateEnvironmentBlock(out environment, token, false)) environment = nint.Zero;
            var startup = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = @"winsta0\default",
                dwFlags = hidden ? STARTF_USESHOWWINDOW : 0,
                wShowWindow = SW_HIDE,
            };
            if (!CreateProcessAsUser(token, null, new StringBuilder(commandLine), nint.Zero, nint.Zero, false,
                    CREATE_SUSPENDED | CREATE_UNICODE_ENVIRONMENT, environment, null, ref startup, out var info))
                return Failed("create_failed");
            try
            {
                if (beforeResume is not null && !beforeResume(info.dwProcessId))
                {
                    TerminateProcess(info.hProcess, 1);
                    return new LaunchResult(0, "not_contained");
                }
                ResumeThread(info.hThread);
                return new LaunchResult(info.dwProcessId, null);
            }
            finally
            {
                CloseHandle(info.hThread);
                CloseHandle(info.hProcess);
            }
        }
        finally
        {
            if (environment != nint.Zero) DestroyEnvironmentBlock(environment);
            if (token != nint.Zero) CloseHandle(token);
            CloseHandle(userToken);
        }
    }

    private static LaunchResult Failed(string what) => new(0, $"{what}: win32 {Marshal.GetLastWin32Error()}");
}
