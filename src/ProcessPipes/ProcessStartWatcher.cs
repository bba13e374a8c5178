using System.Runtime.InteropServices;

namespace ProcessPipes;

/// <summary>
/// Reports every process created in a watched job, through the jobs' completion port, the moment
/// Windows creates it. Its constructor throws where that cannot run.
/// </summary>
public sealed class ProcessStartWatcher
{
    private const int JobObjectAssociateCompletionPortInformation = 7;
    private const uint JOB_OBJECT_MSG_NEW_PROCESS = 6;
    private const uint INFINITE = 0xFFFFFFFF;

    [StructLayout(LayoutKind.Sequential)]
    private struct JOBOBJECT_ASSOCIATE_COMPLETION_PORT
    {
        public nint CompletionKey;
        public nint CompletionPort;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateIoCompletionPort(nint fileHandle, nint existingPort, nint key, int threads);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetQueuedCompletionStatus(nint port, out uint bytes, out nint key, out nint overlapped, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(nint job, int infoClass, ref JOBOBJECT_ASSOCIATE_COMPLETION_PORT info, int length);

    private readonly Action<int> started;
    private readonly nint port;
    // The job adopted processes go to, so what they start is reported too.
    private readonly JobObject adopted;

    public ProcessStartWatcher(Action<int> started)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("job completion ports need Windows");
        this.started = started;
        port = CreateIoCompletionPort(-1, nint.Zero, nint.Zero, 1);
        if (port == nint.Zero) throw new InvalidOperationException("completion port not created: win32 " + Marshal.GetLastWin32Error());
        adopted = Watch(new JobObject());
        new Thread(Pump) { IsBackground = true, Name = "process start watcher" }.Start();
    }

    /// <summary>Reports the job's new processes from now on; the job is returned for the caller to keep.</summary>
    public JobObject Watch(JobObject job)
    {
        var association = new JOBOBJECT_ASSOCIATE_COMPLETION_PORT { CompletionKey = job.Handle, CompletionPort = port };
        if (job.Handle == nint.Zero || !SetInformationJobObject(job.Handle, JobObjectAssociateCompletionPortInformation,
                ref association, Marshal.SizeOf<JOBOBJECT_ASSOCIATE_COMPLETION_PORT>()))
            ValbeLor.RemoteLog.Warn("guard", "job not watched — its process starts are polled", new { win32 = Marshal.GetLastWin32Error() });
        return job;
    }

    /// <summary>Takes a process the agent did not start into the watched adoption job.</summary>
    public bool Adopt(int processId) => adopted.Add(processId);

    private void Pump()
    {
        while (GetQueuedCompletionStatus(port, out var message, out _, out var pid, INFINITE) || pid != nint.Zero)
        {
            if (message != JOB_OBJECT_MSG_NEW_PROCESS) continue;
            try { started((int)pid); }
            catch (Exception e) { ValbeLor.RemoteLog.Error("guard", "process start check failed", new { error = e.Message }); }
        }
    }
}
