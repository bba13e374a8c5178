using System.Diagnostics;
using ValbeLor.Inventory;
using ValbeLor.Wdac;

namespace ValbeLor.Sessions;

// The background safety net for child sessions. It watches the processes in a child session and ends the escape
// hosts and, while the policy is not fully applied, anything outside the allowed programs and trusted places.
public sealed class UnprotectedSessionGuard
{
    // The usual escape hosts. Matched case-insensitively against the file name and, when present, the PE
    // OriginalFilename, so a renamed copy of cmd.exe is still caught.
    public static readonly IReadOnlySet<string> PowerShellHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "powershell.exe", "powershell_ise.exe", "pwsh.exe", "pwsh.dll" };

    public static readonly IReadOnlySet<string> EscapeHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "rundll32.exe", "msiexec.exe", "mmc.exe", "regsvr32.exe", "wscript.exe", "cscript.exe",
        "mshta.exe", "control.exe", "openwith.exe", "cmd.exe",
        "forfiles.exe", "pcalua.exe", "cmstp.exe", "regedit.exe", "taskmgr.exe", "schtasks.exe",
        "reg.exe", "wmic.exe", "msdt.exe", "scriptrunner.exe", "hh.exe", "presentationhost.exe",
    };

    // Parents that, running from the Windows folder, mean a process was started by Windows rather than by a
    // program.
    public static readonly IReadOnlySet<string> SystemParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "winlogon.exe", "userinit.exe", "sihost.exe", "svchost.exe", "runtimebroker.exe", "taskhostw.exe",
        "shellexperiencehost.exe", "startmenuexperiencehost.exe", "searchhost.exe", "ctfmon.exe", "dwm.exe",
        "backgroundtaskhost.exe", "textinputhost.exe", "smartscreen.exe", "securityhealthsystray.exe",
    };

    private readonly Func<InventorySnapshot> inventory;
    // Whether an inventory entry allows its program to run.
    private readonly Func<InventoryApp, bool> allowed;
    private readonly IProcessTable processes;
    private readonly Func<IReadOnlySet<int>> childSessions;
    private readonly Func<bool> unprotected;
    private readonly string installDir;
    private readonly Func<string, string> originalName;
    // The trusted places; the first one is the Windows folder, where a parent has to run to count as Windows.
    private readonly IReadOnlyList<string> systemDirs;
    private readonly string windowsDir;
    private readonly Func<string, bool> userWritable;
    // Read at the moment a process is decided, not once at agent start, so switching the shell takes effect
    // without restarting the agent.
    private readonly Func<bool> kioskActive;
    // Whether the agent itself has just started this explorer, identified by pid and start time.
    private readonly Func<int, long, bool> agentShellActivation;
    // Hands a started process to the agent.
    private readonly Func<int, bool> adopt;

    // When the current one-minute window for an image began and how many times it was ended in it, so a program
    // that cannot be stopped shows up in the log.
    private readonly Dictionary<string, (DateTimeOffset Last, int Count)> recentKills = new(StringComparer.OrdinalIgnoreCase);
    // The last start we handed the agent for each pid, so each one is handed over only once.
    private readonly Dictionary<int, string> adopted = new();

    public UnprotectedSessionGuard(
        Func<InventorySnapshot> inventory, Func<InventoryApp, bool> allowed, IProcessTable processes,
        Func<IReadOnlySet<int>> childSessions, Func<bool> unprotected, string? installDir = null,
        Func<string, string?>? originalName = null, IReadOnlyList<string>? systemDirs = null,
        Func<string, bool>? userWritable = null, Func<bool>? kioskActive = null,
        Func<int, long, bool>? agentShellActivation = null, Func<int, bool>? adopt = null)
    {
        this.userWritable = userWritable ?? WritableLocation.IsUserWritable;
        this.inventory = inventory;
        this.allowed = allowed;
        this.processes = processes;
        this.childSessions = childSessions;
        this.unprotected = unprotected;
        // The trailing separator is trimmed because UnderInstallDir adds its own, so a sibling
        // folder whose name merely begins with the install folder's name is not taken for the
        // agent's own files.
        this.installDir = (installDir ?? AppContext.BaseDirectory).TrimEnd('\\', '/');
        this.originalName = originalName ?? new OriginalNameCache().Get;
        // Each trusted place ends in exactly one backslash, so a prefix match stays inside the
        // folder: a Windows folder given as "C:\Windows" does not also cover "C:\WindowsApps".
        this.systemDirs = (systemDirs ?? DefaultSystemDirs()).Select(d => d.TrimEnd('\\', '/') + "\\").ToArray();
        // With no trusted places this is empty, which every path starts with, but
        // InTrustedLocation then fails for every path.
        windowsDir = this.systemDirs.FirstOrDefault() ?? "";
        this.kioskActive = kioskActive ?? (() => false);
        this.agentShellActivation = agentShellActivation ?? ((_, _) => false);
        this.adopt = adopt;
    }

    // Resolved from known folders, not a hard-coded drive, so the protection does not depend on where Windows
    // is installed.
    private static IReadOnlyList<string> DefaultSystemDirs() =>
        (new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                 Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                 Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        .Where(d => !string.IsNullOrEmpty(d)).ToArray();

    public int Tick() => Run(failClosed: false);

    /// <summary>
    /// The logoff sweep: every process in a child session is decided as if the policy were not fully applied.
    /// </summary>
    public bool SweepFailClosed() => Run(failClosed: true) > 0;

    /// <summary>
    /// Checks a single process as soon as the agent learns that it started, without waiting for the next tick.
    /// Only a process in a child session is inspected. Any escape host found here counts as started by a program.
    /// </summary>
    public bool CheckStarted(int processId)
    {
        var sessions = childSessions();
        if (sessions is null || sessions.Count == 0) return false;
        var p = processes.Find(processId);
        if (p is null || !sessions.Contains(p.SessionId)) return false;
        // With a single process there is no process table to find the parent in, so an escape host
        // is ended whoever started it.
        var reason = Decide(p, sessions, Apps(), unprotected(), _ => true);
        return reason is not null && End(p, reason);
    }

    // Inventory apps by image path. Several entries can share an executable, so an image may map to several
    // entries, and Decide() asks whether any of them allows it. Lookup is by equality only.
    private Dictionary<string, InventoryApp[]> Apps() =>
        (inventory()?.Apps ?? [])
            .GroupBy(a => a.ExecutablePath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);

    private int Run(bool failClosed)
    {
        var sessions = childSessions();
        if (sessions is null || sessions.Count == 0) return 0;

        // The logoff sweep decides as if the policy were not fully applied, whatever unprotected()
        // says.
        var open = failClosed || unprotected();
        var apps = Apps();
        var processes = this.processes.List();
        // If the table lists a pid twice, the first entry is used as the parent.
        var byPid = processes.GroupBy(p => p.ProcessId).ToDictionary(g => g.Key, g => g.First());

        var ended = 0;
        foreach (var p in processes)
            if (sessions.Contains(p.SessionId)
                && Decide(p, sessions, apps, open, candidate => !StartedByWindows(candidate, byPid)) is { } reason
                && End(p, reason))
                ended++;
        // Pids that have left the table are dropped, so a reused pid is handed to the agent again.
        PruneAdopted(byPid);
        return ended;
    }

    /// <summary>
    /// True when the parent is Windows itself: a session 0 process, or a system parent in the trusted Windows
    /// folder. Explorer counts only while the kiosk is off. A parent that started after the process (a reused
    /// pid) or wmiprvse does not count.
    /// </summary>
    private bool StartedByWindows(RunningProcess p, Dictionary<int, RunningProcess> byPid)
    {
        if (p.ParentProcessId <= 0 || !byPid.TryGetValue(p.ParentProcessId, out var parent)) return false;
        // A parent that started after the child holds a reused pid and is not the real parent. A
        // zero start time counts as unknown and skips this check.
        if (parent.StartTicks != 0 && p.StartTicks != 0 && parent.StartTicks > p.StartTicks) return false;
        // A process started by wmiprvse was started through WMI on someone's request, not by Windows.
        if (parent.ImagePath is { Length: > 0 } parentImage && "wmiprvse.exe".Equals(FileName(parentImage), StringComparison.OrdinalIgnoreCase))
            return false;
        // A parent in session 0 is a system service.
        if (parent.SessionId == 0) return true;
        if (parent.ImagePath is not { Length: > 0 } image) return false;
        var name = FileName(image);
        // The parent has to sit in the Windows folder itself, not just in any trusted place.
        if (!image.StartsWith(windowsDir, StringComparison.OrdinalIgnoreCase) || !InTrustedLocation(image)) return false;
        if ("explorer.exe".Equals(name, StringComparison.OrdinalIgnoreCase)) return !kioskActive();
        return SystemParents.Contains(name);
    }

    /// <returns>The line for the HUD dev log, or null to leave the process alone.</returns>
    private string? Decide(RunningProcess p, IReadOnlySet<int> sessions, Dictionary<string, InventoryApp[]> apps, bool open,
        Func<RunningProcess, bool> byProgram)
    {
        // Without an image path there is nothing to match, so the process is left alone.
        if (string.IsNullOrWhiteSpace(p.ImagePath)) return null;
        // The agent's own files are never ended.
        var image = p.ImagePath;
        // Checked first, so no later rule can end the agent itself.
        if (UnderInstallDir(image)) return null;

        // Allowed by the local policy: leave it, and hand the start to the agent in case it did not see it.
        apps.TryGetValue(image, out var candidates);
        // Checked before the host rules, so an inventory entry that allows an escape host keeps it
        // running.
        if (candidates is not null && candidates.Any(allowed))
        {
            Adopt(p);
            return null;
        }

        // PowerShell hosts are ended whatever their parent and whatever the policy state.
        if (IsPowerShellHost(image))
            return "PowerShell host";

        // Explorer by file name or by original name. Under the kiosk only the one the agent has just started
        // from the trusted place survives; outside it, only the one in the trusted place.
        var name = FileName(image).ToLowerInvariant();
        // A renamed explorer is never a trusted shell: it is ended under the kiosk, and otherwise
        // falls through to the checks below.
        if (name == "explorer.exe" || originalName(image) is { } original && original.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
        {
            var trustedShell = name == "explorer.exe" && InTrustedLocation(image);
            // The shell the agent has just started survives even while the kiosk is on.
            if (trustedShell && agentShellActivation(p.ProcessId, p.StartTicks)) return null;
            if (kioskActive()) return "explorer while the kiosk is on";
            if (trustedShell) return null;
        }

        // conhost is a per process console backing, not a way to run anything.
        if (name == "conhost.exe" && InTrustedLocation(image))
            return null;

        // Decided by byProgram: in the tick it is true unless Windows started the process, and in
        // CheckStarted it is always true.
        if (IsEscapeHost(image) && byProgram(p))
            return "system host started by a program";

        // The inventory lists this image, but none of its entries allows it.
        if (open && candidates is not null) return "not allowed, policy not fully applied";
        if (open && !InTrustedLocation(image)) return "program in a user-writable place, policy not fully applied";

        return null;
    }

    // The process may have exited and its pid been reused since the decision, so it is only ended while it is
    // still the same process.
    private bool End(RunningProcess p, string why)
    {
        // A process that exited or changed since the decision is neither counted nor logged.
        if (!processes.KillIfSame(p)) return false;
        // Decide returns a reason only after it has rejected an empty path, so ImagePath is set
        // here.
        var name = FileName(p.ImagePath!);
        RemoteLog.Warn("guard", "ended a process the child may not run",
            new { p.ProcessId, name, p.ParentProcessId, why });
        NoteKill(name, why);
        return true;
    }

    // An image ended over and over is a loop someone has to see. At the twentieth kill within a minute the
    // reason is reported once, with the count.
    private void NoteKill(string image, string why)
    {
        var now = DateTimeOffset.UtcNow;
        lock (recentKills)
        {
            // The window starts at the first kill and is not sliding. Kills at 0 s, 30 s and 59 s
            // count 1, 2, 3, and one at 61 s starts over at 1.
            var (last, count) = recentKills.TryGetValue(image, out var seen) && now - seen.Last < TimeSpan.FromMinutes(1)
                ? seen : (now, 0);
            count++;
            recentKills[image] = (last, count);
            // Only the twentieth kill is reported. Later kills in the same window add nothing to
            // the log.
            if (count == 20)
                RemoteLog.Error("guard", "the same program is ended again and again",
                    new { image, why, count, windowSeconds = 60 });
        }
    }

    // Hands the agent a start it was not given through the pipe. Each pid is handed over once per image.
    private void Adopt(RunningProcess p)
    {
        if (adopt is null) return;
        lock (adopted)
        {
            // The same pid with a different image is a reused pid, so it is handed over again.
            if (adopted.TryGetValue(p.ProcessId, out var seen) && string.Equals(seen, p.ImagePath, StringComparison.OrdinalIgnoreCase)) return;
            adopted[p.ProcessId] = p.ImagePath!;
        }
        // Called outside the lock, so the callback does not hold up other threads.
        adopt(p.ProcessId);
    }

    private void PruneAdopted(Dictionary<int, RunningProcess> live)
    {
        lock (adopted)
            foreach (var pid in adopted.Keys.Where(pid => !live.ContainsKey(pid)).ToArray()) adopted.Remove(pid);
    }

    // File name first, then the original name from the file's version information, so a renamed copy of a host
    // is still recognized.
    private bool IsEscapeHost(string path) =>
        EscapeHosts.Contains(FileName(path)) || originalName(path) is { } o && EscapeHosts.Contains(o);

    private bool IsPowerShellHost(string path) =>
        PowerShellHosts.Contains(FileName(path)) || originalName(path) is { } o && PowerShellHosts.Contains(o);

    // A trusted location is under one of the system folders and not writable by the user.
    private bool InTrustedLocation(string path)
    {
        // The trusted places use backslashes, so forward slashes are turned into backslashes
        // before the prefix match.
        var windowsPath = path.Replace('/', '\\');
        return !WdacPolicyXml.IsUserWritablePath(windowsPath)
               && systemDirs.Any(d => windowsPath.StartsWith(d, StringComparison.OrdinalIgnoreCase))
               && !userWritable(windowsPath);
    }

    /// <summary>
    /// A path with no separator returns the whole string, because LastIndexOfAny gives -1.
    /// </summary>
    private static string FileName(string windowsPath) => windowsPath[(windowsPath.LastIndexOfAny(['\\', '/']) + 1)..];

    private bool UnderInstallDir(string path) =>
        path.StartsWith(installDir + "\\", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(installDir + "/", StringComparison.OrdinalIgnoreCase);

    // An executable's original name does not change while it is running, and reading one opens the file,
    // which the guard would otherwise do every second. The cache is keyed by the file, so a file
    // that did change is read again.
    private sealed class OriginalNameCache
    {
        private readonly Dictionary<(string Path, long Length, long Ticks), string?> cache = new();

        public string? Get(string path)
        {
            try
            {
                var file = new FileInfo(path);
                if (!file.Exists) return null;
                // The path is lowercased so that spellings differing only in case share an entry.
                // The length and write time make a replaced file miss the cache.
                var key = (path.ToLowerInvariant(), file.Length, file.LastWriteTimeUtc.Ticks);
                lock (cache)
                    if (cache.TryGetValue(key, out var known)) return known;

                var name = FileVersionInfo.GetVersionInfo(path).OriginalFilename?.Trim();
                // An empty or blank name is stored as null, so files without one are also read
                // only once.
                if (string.IsNullOrEmpty(name)) name = null;
                lock (cache)
                {
                    // Cleared whole rather than trimmed, which keeps the cache at no more than a
                    // few thousand entries.
                    if (cache.Count > 4096) cache.Clear();
                    cache[key] = name;
                }
                return name;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Unreadable files give null, so only the file name is matched.
                return null;
            }
        }
    }
}
