using System.ComponentModel;
using System.Diagnostics;

namespace ValbeLor.Commands;

/// <summary>
/// The processes the agent launched for each of the child's apps, so a deny or a block can end
/// them. A process is remembered with its start time, so a reused pid is never ended.
/// </summary>
public sealed class ChildProcessTracker
{
    private readonly Dictionary<string, List<(int Pid, DateTime Started)>> launched = new(StringComparer.Ordinal);
    private readonly object sync = new();

    public void Track(string appId, int pid)
    {
        DateTime started;
        try
        {
            using var process = Process.GetProcessById(pid);
            started = process.StartTime;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return; // already gone
        }
        lock (sync)
        {
            if (!launched.TryGetValue(appId, out var list)) launched[appId] = list = [];
            list.Add((pid, started));
        }
    }

    /// <summary>Ends the app's launched processes and forgets them.</summary>
    public void Stop(string appId)
    {
        List<(int Pid, DateTime Started)>? list;
        lock (sync)
            if (!launched.Remove(appId, out list)) return;
        foreach (var (pid, started) in list) End(appId, pid, started);
    }

    public void StopAll()
    {
        string[] apps;
        lock (sync) apps = launched.Keys.ToArray();
        foreach (var app in apps) Stop(app);
    }

    private static void End(string appId, int pid, DateTime started)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.StartTime != started) return;
            process.Kill(entireProcessTree: true);
            RemoteLog.Info("command", "launched app ended", new { appId, pid });
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Exited on its own, or not ours to end.
        }
    }
}
