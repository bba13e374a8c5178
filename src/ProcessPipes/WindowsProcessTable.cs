using System.Runtime.InteropServices;
using System.Text;
using ValbeLor.Sessions;

namespace ProcessPipes;

/// <summary>The process table through a Toolhelp snapshot: pid, parent, session, image path and start time.
/// Off Windows it lists nothing.</summary>
public sealed class WindowsProcessTable : IProcessTable
{
    private const uint TH32CS_SNAPPROCESS = 0x2;
    private const uint PROCESS_TERMINATE = 0x1;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private static readonly nint InvalidHandle = -1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32
    {
        public int dwSize, cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public int th32ModuleID, cntThreads, th32ParentProcessID, pcPriClassBase, dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")]
    private static extern bool Process32First(nint snapshot, ref PROCESSENTRY32 entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")]
    private static extern bool Process32Next(nint snapshot, ref PROCESSENTRY32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(int processId, out int sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(nint process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    public IReadOnlyList<RunningProcess> List()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snapshot == InvalidHandle) return [];
        try
        {
            var list = new List<RunningProcess>();
            var entry = new PROCESSENTRY32 { dwSize = Marshal.SizeOf<PROCESSENTRY32>() };
            for (var more = Process32First(snapshot, ref entry); more; more = Process32Next(snapshot, ref entry))
                list.Add(Describe(entry.th32ProcessID, entry.th32ParentProcessID));
            return list;
        }
        finally { CloseHandle(snapshot); }
    }

    public RunningProcess? Find(int processId) => List().FirstOrDefault(p => p.ProcessId == processId);

    public bool KillIfSame(RunningProcess process)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var handle = OpenProcess(PROCESS_TERMINATE | PROCESS_QUERY_LIMITED_INFORMATION, false, process.ProcessId);
        if (handle == nint.Zero) return false;
        try
        {
            // A pid reused since the listing has another start time.
            if (process.StartTicks != 0 && (!GetProcessTimes(handle, out var created, out _, out _, out _) || created != process.StartTicks))
                return false;
            return TerminateProcess(handle, 1);
        }
        finally { CloseHandle(handle); }
    }

    private static RunningProcess Describe(int pid, int parent)
    {
        var session = ProcessIdToSessionId(pid, out var s) ? s : -1;
        string? image = null;
        long started = 0;
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle != nint.Zero)
        {
            try
            {
                var name = new StringBuilder(1024);
                var size = name.Capacity;
                if (QueryFullProcessImageName(handle, 0, name, ref size)) image = name.ToString(0, size);
                if (GetProcessTimes(handle, out var created, out _, out _, out _)) started = created;
            }
            finally { CloseHandle(handle); }
        }
        return new RunningProcess(pid, parent, session, image, started);
    }
}
