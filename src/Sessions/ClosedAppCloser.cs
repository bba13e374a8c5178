using System.Diagnostics;
using System.Security.Cryptography;
using ValbeLor.Inventory;
using ValbeLor.Wdac;

namespace ValbeLor.Sessions;

public sealed class ClosedAppCloser
{
    /// <summary>Key prefix for a process whose image could not be read and that is known only by its file name.</summary>
    public const string UnreadablePrefix = "unreadable:";

    public static readonly TimeSpan DefaultGrace = TimeSpan.FromSeconds(60);

    private readonly Func<InventorySnapshot> inventory;
    private readonly Func<InventoryApp, DateTimeOffset, bool> closedByParent;
    private readonly Func<string, bool> paidSession;
    private readonly IProcessTable processes;
    private readonly Func<IReadOnlySet<int>> childSessions;
    private readonly IImageFacts facts;
    private readonly Func<string, bool> userWritable;
    private readonly Func<string, string?> appFolder;
    private readonly string windowsDir;
    private readonly string installDir;
    public TimeSpan Grace { get; }

    private readonly object sync = new();
    /// <summary>
    /// Keyed by app id, or by UnreadablePrefix plus the lower-case file name.
    /// </summary>
    private readonly Dictionary<string, Closing> closing = new(StringComparer.Ordinal);

    private sealed class Closing(string name, DateTimeOffset at)
    {
        public string Name { get; set; } = name;
        public DateTimeOffset At { get; } = at;
        public bool Running { get; set; } = true;
    }

    public ClosedAppCloser(
        Func<InventorySnapshot> inventory, Func<InventoryApp, DateTimeOffset, bool> closedByParent,
        Func<string, bool> paidSession, IProcessTable processes,
        Func<IReadOnlySet<int>> childSessions, TimeSpan? grace = null,
        IImageFacts? facts = null, Func<string, bool>? userWritable = null,
        string? windowsDir = null, string? installDir = null)
    {
        this.inventory = inventory;
        this.closedByParent = closedByParent;
        this.paidSession = paidSession;
        this.processes = processes;
        this.childSessions = childSessions;
        Grace = grace ?? DefaultGrace;
        this.facts = facts ?? new ImageFactsCache();
        this.userWritable = userWritable ?? WritableLocation.IsUserWritable;
        // The same directory the WDAC policy's rule is scoped to.
        appFolder = OperatingSystem.IsWindows()
            ? p => WdacPolicyXml.AppFolderOf(p, null) is { } folder ? folder + "\\" : null
            : Folder;
        // Programs under Windows or under this agent's own directory are never ended.
        this.windowsDir = Dir(windowsDir ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        this.installDir = Dir(installDir ?? AppContext.BaseDirectory);
    }

    /// <summary>
    /// An unknown directory becomes empty, which Under matches against nothing; C:\Tools/ becomes
    /// C:\Tools\.
    /// </summary>
    private static string Dir(string? path) => string.IsNullOrEmpty(path) ? "" : path.TrimEnd('\\', '/') + "\\";

    /// <summary>Programs whose end is pending on a child session, for the child to see.</summary>
    public IReadOnlyList<AppClosingNotice> Notices(DateTimeOffset now)
    {
        lock (sync)
        {
            return closing.Where(kv => kv.Value.Running && kv.Value.At > now)
                .OrderBy(kv => kv.Value.At)
                .Select(kv => new AppClosingNotice(kv.Key, kv.Value.Name, kv.Value.At))
                .ToArray();
        }
    }

    /// <summary>
    /// Returns the number of processes ended on this tick.
    /// </summary>
    public int Tick(DateTimeOffset now)
    {
        // No child session: nothing is pending.
        var sessions = childSessions();
        lock (sync)
        {
            // Every deadline is dropped, so the next child session gets a full grace again.
            if (sessions == null || sessions.Count == 0)
            {
                closing.Clear();
                return 0;
            }
            var snapshot = inventory();
            // An empty inventory leaves pending records as they are.
            if (snapshot?.Apps == null || snapshot.Apps.Count == 0) return 0;

            var closed = snapshot.Apps.Where(a => closedByParent(a, now)).ToArray();
            var closedUnpaid = closed.Where(a => !paidSession(a.AppId)).ToArray();
            var closedIds = closedUnpaid.Select(a => a.AppId).ToHashSet(StringComparer.Ordinal);

            // A record for an app that still has a paid session is dropped, never ended: the child paid for it.
            foreach (var appId in closing.Keys.ToArray())
            {
                // Unreadable keys name no app, so they are kept while any closed, unpaid app
                // remains and dropped only once none does.
                bool keep = appId.StartsWith(UnreadablePrefix, StringComparison.Ordinal)
                    ? closedUnpaid.Length > 0
                    : closedIds.Contains(appId);
                if (keep) continue;

                closing.Remove(appId);
                if (closed.Any(a => a.AppId == appId))
                    RemoteLog.Info("closer", "app closing left to its paid session", new { appId });
                else
                    RemoteLog.Info("closer", "app closing cancelled: the parent opened it again", new { appId });
            }

            if (closedUnpaid.Length == 0) return 0;
            // Paths of the apps still permitted. A path a user can write to is left out: anyone could put
            // their own program there.
            var allowedPaths = snapshot.Apps
                .Where(a => a.Category != "blocked" && !closedByParent(a, now))
                .Select(a => Normalize(a.ExecutablePath))
                .Where(path => !userWritable(path))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var running = Running(closedUnpaid, allowedPaths, sessions);

            // An entry whose program no longer runs is not shown to the child.
            foreach (var (appId, current) in closing)
                current.Running = running.ContainsKey(appId);

            int ended = 0;
            foreach (var (appId, (name, processes)) in running)
            {
                if (!closing.TryGetValue(appId, out var pending))
                {
                    // The first sighting only warns; even with a zero grace the kill comes on a
                    // later tick.
                    var at = now + Grace;
                    closing[appId] = new Closing(name, at);
                    RemoteLog.Warn("closer", "a program the parent closed is running: the child is warned",
                        new { appId, name, at, pids = processes.Select(p => p.ProcessId).ToArray() });
                    continue;
                }
                // The name is refreshed, but the deadline set at first sighting is kept.
                pending.Name = name;
                // At the deadline itself the program is ended; Notices stops showing it at that
                // same moment.
                if (now < pending.At) continue;

                foreach (var p in processes)
                {
                    // The identity is re-read at the moment of the kill, and the session is checked again. A new
                    // instance of the same app has a different pid and start time, so it is never ended.
                    if (this.processes.KillIfSame(p))
                    {
                        ended++;
                        RemoteLog.Warn("closer", "ended a program the parent closed",
                            new { appId, pid = p.ProcessId, session = p.SessionId, name = FileName(p.ImagePath) });
                    }
                    else
                    {
                        // The entry stays past its deadline, so the kill is tried again on each
                        // tick while the process is listed.
                        RemoteLog.Error("closer", "a program the parent closed could not be ended",
                            new { appId, pid = p.ProcessId, name = FileName(p.ImagePath) });
                    }
                }
            }
            return ended;
        }
    }

    /// <summary>Finds the child-session processes of the closed apps, and the processes they started, by app id.</summary>
    private Dictionary<string, (string Name, List<RunningProcess> Processes)> Running(
        IReadOnlyList<InventoryApp> closed, IReadOnlySet<string> allowedPaths, IReadOnlySet<int> sessions)
    {
        var byPath = new Dictionary<string, InventoryApp>(StringComparer.OrdinalIgnoreCase);
        var byDigest = new Dictionary<string, InventoryApp>(StringComparer.OrdinalIgnoreCase);
        var byOriginalName = new Dictionary<string, InventoryApp>(StringComparer.OrdinalIgnoreCase);
        var byFileName = new Dictionary<string, InventoryApp>(StringComparer.OrdinalIgnoreCase);
        // An app without a catalog entry is also matched by the folder it runs from.
        var externalFolders = new List<(string Folder, InventoryApp App)>();
        foreach (var app in closed)
        {
            var path = Normalize(app.ExecutablePath);
            // A path that a permitted app also uses is never matched by path.
            if (!allowedPaths.Contains(path)) byPath.TryAdd(path, app);
            // A SHA-256 in hex is 64 characters; the case-insensitive comparer also matches the
            // upper-case hex from ImageFactsCache.
            if (app.Sha256 is { Length: 64 }) byDigest.TryAdd(app.Sha256, app);
            // The original file name of the images of a catalog app, including a helper that was never listed.
            if (app.CatalogNamed && !string.IsNullOrWhiteSpace(app.OriginalFilename))
                byOriginalName.TryAdd(app.OriginalFilename.Trim(), app);
            // A packaged app (one with an AUMID) and a catalog app are not matched by folder; nor is a folder under
            // Windows or this agent's directory, a user-writable one, or one that holds a permitted app.
            if (!app.CatalogNamed && app.Aumid == null)
            {
                var folder = appFolder(path);
                if (folder != null && !Under(folder, windowsDir) && !Under(folder, installDir) && !userWritable(path) && !allowedPaths.Any(a => Under(a, folder)))
                    externalFolders.Add((folder, app));
            }
            // An unreadable, user-writable image with the file name of a closed app counts as that app.
            byFileName.TryAdd(FileName(path), app);
        }

        // The hashing budget starts over each tick.
        facts.BeginTick();

        var snapshot = processes.List();
        var result = new Dictionary<string, (string Name, List<RunningProcess> Processes)>(StringComparer.Ordinal);
        // Each process is claimed by one app at most.
        var matched = new Dictionary<int, string>();
        void Claim(string appId, string name, RunningProcess p)
        {
            // The first claim wins, so the order of the matching steps decides which app a process
            // belongs to.
            if (!matched.TryAdd(p.ProcessId, appId)) return;
            // The tuple is a copy, but its list is shared with the dictionary entry, so adding
            // through e reaches result.
            if (!result.TryGetValue(appId, out var e)) result[appId] = e = (name, []);
            e.Processes.Add(p);
        }
        // A process in a child session, never session 0, with a known image path.
        bool IsChild(RunningProcess p) => p.SessionId != 0 && sessions.Contains(p.SessionId)
            && p.ImagePath is { Length: > 0 };
        // Session 0 is left out even if childSessions lists it.
        var running = snapshot.Where(IsChild).ToArray();

        // A process is matched by its exact path, then by the folder of an app without a catalog entry, then by
        // what its image says.
        foreach (var p in running)
        {
            var image = Normalize(p.ImagePath);
            if (byPath.TryGetValue(image, out var app)) Claim(app.AppId, app.DisplayName, p);
            // Permitted apps and the machine programs: the digest and the folders speak for nothing there.
            else if (Under(image, windowsDir) || Under(image, installDir) || allowedPaths.Contains(image)) continue;
            else if (externalFolders.FirstOrDefault(f => Under(image, f.Folder)).App is { } declared)
                Claim(declared.AppId, declared.DisplayName, p);
            else
            {
                var facts = this.facts.Read(image);
                // This tick's hashing budget is spent: the process is looked at again next tick.
                if (facts.Deferred) continue;
                if (!facts.Readable)
                {
                    // An image that cannot be read is only matched where a user could have written it, and then by
                    // its file name: as the closed app of that name, or else under its own unreadable key.
                    if (!userWritable(image)) continue;
                    var fileName = FileName(image);
                    // Where two closed apps share a file name, the first in inventory order takes
                    // the process.
                    if (byFileName.TryGetValue(fileName, out var named)) Claim(named.AppId, named.DisplayName, p);
                    else Claim(UnreadablePrefix + fileName.ToLowerInvariant(), fileName, p);
                    continue;
                }
                // The image's digest or the original file name in its version information, not the file name on
                // disk, which can be renamed.
                if (!(facts.Sha256 is { } digest && byDigest.TryGetValue(digest, out app)
                    || facts.OriginalName is { } originalName && byOriginalName.TryGetValue(originalName.Trim(), out app)))
                    continue;
                Claim(app.AppId, app.DisplayName, p);
            }
        }

        // Chained from a matched process on, not one pass per app: the link from a renamed program to its child is the
        // same step as from a known one to its, so one queue closes the chain however many links it has.
        var frontier = new Queue<RunningProcess>(result.Values.SelectMany(r => r.Processes));
        while (frontier.Count > 0)
        {
            var parent = frontier.Dequeue();
            // Every queued process was claimed, so matched and result both hold its app.
            var appId = matched[parent.ProcessId];
            foreach (var p in running)
            {
                // A child started by a matched process, and not before it, belongs to the same app unless it runs
                // from this agent's directory or from a permitted path.
                if (p.ParentProcessId != parent.ProcessId || matched.ContainsKey(p.ProcessId)
                    || parent.StartTicks != 0 && p.StartTicks != 0 && p.StartTicks < parent.StartTicks) continue;
                var image = Normalize(p.ImagePath);
                // Unlike the direct matches, a child under the Windows directory is still claimed.
                if (Under(image, installDir) || allowedPaths.Contains(image)) continue;
                Claim(appId, result[appId].Name, p);
                frontier.Enqueue(p);
            }
        }
        return result;
    }

    /// <summary>The folder of a path with its trailing separator, or null where that folder is a root or
    /// directly below one.</summary>
    private static string? Folder(string path)
    {
        var i = path.LastIndexOf('\\');
        if (i <= 0) return null;
        var folder = path[..(i + 1)];
        // C:\Games\Foo\foo.exe gives C:\Games\Foo\ (three separators); C:\Games\foo.exe and
        // C:\foo.exe give null.
        return folder.Count(c => c == '\\') < 3 ? null : folder;
    }

    /// <summary>
    /// dir ends in a separator (see Dir), so C:\Windows\ does not match C:\WindowsApps; an empty
    /// dir matches nothing.
    /// </summary>
    private static bool Under(string path, string dir) => dir.Length > 0 && path.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// With no separator the index is -1, so the whole path is returned.
    /// </summary>
    private static string FileName(string path) => path[(path.LastIndexOfAny(['\\', '/']) + 1)..];
    /// <summary>
    /// C:/Games/foo.exe/ becomes C:\Games\foo.exe.
    /// </summary>
    private static string Normalize(string path) => path.Replace('/', '\\').TrimEnd('\\');
}

/// <summary>What an image gives the closer: whether it can be read at all, the digest of its file, and what its
/// version information says the file was built as.</summary>
public sealed record ImageFacts(bool Readable, bool Deferred, string? Sha256, string? OriginalName)
{
    /// <summary>Not read this tick: the tick's hashing budget is spent.</summary>
    public static readonly ImageFacts Later = new(true, true, null, null);
    /// <summary>Did not read: the process is gone, or its image is a file this agent cannot open.</summary>
    public static readonly ImageFacts Unreadable = new(false, false, null, null);
}

/// <summary>Reading an image hashes the whole file and opens its version resource, so the matching facts are read once
/// per file until the file changes, not once per process per tick.</summary>
/// <remarks>A file larger than MaxHashedBytes is not hashed at all: it is matched by its original file name only.</remarks>
public sealed class ImageFactsCache : IImageFacts
{
    /// <summary>The bytes hashed in one tick, across every closed instance: the closer's whole read budget for the tick.</summary>
    public const long BytesPerTick = 64 * 1024 * 1024;

    private const long MaxHashedBytes = 64 * 1024 * 1024;
    private readonly Dictionary<(string Path, long Length, long Ticks), ImageFacts> cache = new();
    private long budget = BytesPerTick;

    public void BeginTick() => budget = BytesPerTick;

    public ImageFacts Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file is not cached.
            if (!info.Exists) return ImageFacts.Unreadable;

            // Keyed by path, length and last write time: a rewritten file is read again.
            var key = (path.ToLowerInvariant(), info.Length, info.LastWriteTimeUtc.Ticks);
            if (cache.TryGetValue(key, out var cached)) return cached;

            // Once this tick's budget is spent the file is left for a later tick and nothing is cached.
            string? hash = null;
            // A larger file costs no budget and is cached with no digest, so it is matched only by
            // its original name.
            if (info.Length <= MaxHashedBytes)
            {
                // The budget is checked before it is charged, so the last file of a tick may
                // overdraw it: with 1 byte left a 64 MiB file is still hashed, and one tick reads
                // just under 128 MiB at most.
                if (budget <= 0) return ImageFacts.Later;
                budget -= info.Length;
                // ReadWrite and Delete sharing let the open succeed while other handles hold the
                // file for writing or deletion.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                hash = Convert.ToHexString(SHA256.HashData(stream));
            }

            // The original file name from the version resource.
            var original = FileVersionInfo.GetVersionInfo(path).OriginalFilename?.Trim();
            var facts = new ImageFacts(true, false, hash, string.IsNullOrEmpty(original) ? null : original);
            // The whole cache is dropped past 4096 entries, so each file is hashed again when next
            // seen.
            if (cache.Count > 4096) cache.Clear();
            cache[key] = facts;
            return facts;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // ArgumentException covers a path .NET rejects.
            return ImageFacts.Unreadable;
        }
    }
}
