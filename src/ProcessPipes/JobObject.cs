using System.Runtime.InteropServices;
using ValbeLor.Sessions;

namespace ProcessPipes;

/// <summary>A Windows job object: the processes of one session, ended together. Off Windows it holds nothing.</summary>
public sealed class JobObject : IProcessGroup
{
    private const uint PROCESS_SET_QUOTA = 0x100;
    private const uint PROCESS_TERMINATE = 0x1;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateJobObjectW")]
    private static extern nint CreateJobObject(nint attributes, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(nint job, nint process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateJobObject(nint job, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    public JobObject()
    {
        if (OperatingSystem.IsWindows()) Handle = CreateJobObject(nint.Zero, null);
    }

    /// <summary>The job's handle; zero off Windows or when it could not be created.</summary>
    internal nint Handle { get; private set; }

    public bool Add(int processId)
    {
        if (Handle == nint.Zero) return false;
        var process = OpenProcess(PROCESS_SET_QUOTA | PROCESS_TERMINATE, false, processId);
        if (process == nint.Zero) return false;
        try { return AssignProcessToJobObject(Handle, process); }
        finally { CloseHandle(process); }
    }

    public void TerminateAll()
    {
        if (Handle != nint.Zero) TerminateJobObject(Handle, 1);
    }

    public void Dispose()
    {
        if (Handle == nint.Zero) return;
        CloseHandle(Handle);
        Handle = nint.Zero;
    }
}
