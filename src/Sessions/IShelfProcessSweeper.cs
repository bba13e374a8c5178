namespace ValbeLor.Sessions;

/// <summary>The process sweep's device seam — tests inject a fake.</summary>
public interface IShelfProcessSweeper
{
    /// <summary>
    /// Ends every process in a child session whose image is owned by a closed shelf but
    /// not by a remaining open one. Returns how many were ended.
    /// </summary>
    int EndShelfProcesses(
        IReadOnlyCollection<string> closedShelves,
        IReadOnlyCollection<string> openShelves);
}
