using ValbeLor.Sessions;
using ValbeLor.Wdac;

namespace ValbeLor.Commands;

/// <summary>
/// Ends, in the child sessions, the running images of a closed shelf's apps — the paths its
/// supplemental policy allowed — unless a shelf that stays open holds the same image.
/// </summary>
public sealed class ShelfProcessSweeper : IShelfProcessSweeper
{
    private readonly Func<WdacPlan?> plan;
    private readonly IProcessTable processes;
    private readonly Func<IReadOnlySet<int>> childSessions;

    public ShelfProcessSweeper(Func<WdacPlan?> plan, IProcessTable processes, Func<IReadOnlySet<int>> childSessions)
    {
        this.plan = plan;
        this.processes = processes;
        this.childSessions = childSessions;
    }

    public int EndShelfProcesses(IReadOnlyCollection<string> closedShelves, IReadOnlyCollection<string> openShelves)
    {
        if (plan() is not { } current) return 0;
        var kept = Images(current, openShelves);
        var closed = Images(current, closedShelves);
        closed.ExceptWith(kept);
        if (closed.Count == 0) return 0;
        var sessions = childSessions();
        var ended = 0;
        foreach (var p in processes.List())
        {
            if (p.SessionId == 0 || !sessions.Contains(p.SessionId) || p.ImagePath is not { Length: > 0 } image
                || !closed.Contains(Normalize(image)))
                continue;
            if (!processes.KillIfSame(p)) continue;
            ended++;
            RemoteLog.Info("sessions", "closed shelf's program ended", new { p.ProcessId, image, p.SessionId });
        }
        return ended;
    }

    private static HashSet<string> Images(WdacPlan plan, IEnumerable<string> shelves) =>
        shelves.Where(plan.Supplementals.ContainsKey)
            .SelectMany(s => plan.Supplementals[s].Allow)
            .Select(r => Normalize(r.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static string Normalize(string path) => path.Replace('/', '\\').TrimEnd('\\');
}
