namespace ValbeLor.Sessions;

/// <summary>A group of processes that are ended together.</summary>
public interface IProcessGroup : IDisposable
{
    /// <summary>
    /// Add reports success as a bool. TerminateAll ends the processes added to this group.
    /// </summary>
    bool Add(int processId);
    void TerminateAll();
}
