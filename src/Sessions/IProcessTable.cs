namespace ValbeLor.Sessions;

/// <summary>One running process: its parent, its session, its image and when it started (a UTC
/// FILETIME, 0 when unknown).</summary>
public sealed record RunningProcess(int ProcessId, int ParentProcessId, int SessionId, string? ImagePath, long StartTicks);

/// <summary>The device's process table — tests inject a fake.</summary>
public interface IProcessTable
{
    IReadOnlyList<RunningProcess> List();
    RunningProcess? Find(int processId);
    /// <summary>Ends the process only while it is still the one listed (same pid and start time).</summary>
    bool KillIfSame(RunningProcess process);
}
