using System.Collections.Concurrent;
using ValbeLor.Commands;
using ValbeLor.Inventory;
using ValbeLor.Sessions;

// The tests share process-wide state (the log queue, the settings file, the engine switch).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValbeLor.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("valbelor-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

public sealed class MemoryPendingStore : IPendingUpdateStore
{
    public PendingUpdate? Saved { get; private set; }

    public PendingUpdate? Load() => Saved;

    public void Save(PendingUpdate? update) => Saved = update;
}

/// <summary>A process table the test fills; ended processes leave it.</summary>
public sealed class FakeProcessTable(params RunningProcess[] processes) : IProcessTable
{
    private readonly List<RunningProcess> live = [.. processes];
    public ConcurrentBag<int> Ended { get; } = [];

    public IReadOnlyList<RunningProcess> List() => live.ToArray();

    public RunningProcess? Find(int processId) => live.FirstOrDefault(p => p.ProcessId == processId);

    public bool KillIfSame(RunningProcess process)
    {
        if (!live.Remove(process)) return false;
        Ended.Add(process.ProcessId);
        return true;
    }
}

/// <summary>A machine-wide file the test writes (or removes, given no content), put back as it was afterwards.</summary>
public sealed class MachineFile : IDisposable
{
    private readonly string path;
    private readonly byte[]? before;

    public MachineFile(string path, string? content)
    {
        this.path = path;
        before = File.Exists(path) ? File.ReadAllBytes(path) : null;
        if (content is null)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    public void Dispose()
    {
        if (before is not null) File.WriteAllBytes(path, before);
        else if (File.Exists(path)) File.Delete(path);
    }
}

/// <summary>The agent's settings file, moved into the test's folder (with the given settings, if any) for its duration.</summary>
public sealed class ConfigFile : IDisposable
{
    private readonly string original = AgentConfig.FilePath;

    public ConfigFile(TempDir dir, AgentConfig? settings = null)
    {
        AgentConfig.FilePath = dir.File("config.json");
        settings?.Save();
    }

    public void Dispose() => AgentConfig.FilePath = original;
}

/// <summary>Device actions that only say what they were asked.</summary>
public sealed class RecordingActions : IDeviceActions
{
    public List<string> Calls { get; } = [];
    public bool ApplyKiosk(bool on) { Calls.Add("kiosk " + on); return true; }
    public bool BlockChildSessions(string reason) { Calls.Add("block " + reason); return true; }
    public void StopApp(string appId) => Calls.Add("stop " + appId);
    public void AppRulesChanged() => Calls.Add("rules");
    public Task<bool> ForceUpdateAsync(CancellationToken ct) { Calls.Add("update"); return Task.FromResult(true); }
}

/// <summary>An enforcer under which every shelf is known, holds every app and applies.</summary>
public sealed class AllShelvesOpen : IShelfEnforcer
{
    public bool PlanKnown => true;
    public bool KnowsShelf(string shelfId) => true;
    public bool ShelfContains(string shelfId, string appId) => true;
    public bool Apply(IReadOnlyCollection<string> openShelves) => true;
    public bool LockDown() => true;
}

public sealed class NoApps : IInventorySource
{
    public Task<IReadOnlyList<DiscoveredApp>> ScanAsync(string userSid, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<DiscoveredApp>>([]);
}
