using System.Collections.Concurrent;
using ValbeLor.Commands;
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

/// <summary>A machine-wide file the test writes, put back as it was afterwards.</summary>
public sealed class MachineFile : IDisposable
{
    private readonly string path;
    private readonly byte[]? before;

    public MachineFile(string path, string? content)
    {
        this.path = path;
        before = File.Exists(path) ? File.ReadAllBytes(path) : null;
        if (content is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    public void Dispose()
    {
        if (before is null) File.Delete(path);
        else File.WriteAllBytes(path, before);
    }
}
