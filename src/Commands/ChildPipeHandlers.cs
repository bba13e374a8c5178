using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValbeLor.Inventory;
using ValbeLor.Sessions;
using Microsoft.Win32.SafeHandles;

namespace ValbeLor.Commands;

/// <summary>
/// The pipe's child-account branch. The caller's identity is what authorizes, never anything
/// a request says. Every answer comes from LocalSystem over data the child cannot write.
/// Denials are returned as data (<c>ok = false</c> with an error code), not thrown.
/// </summary>
public sealed partial class ChildPipeHandlers
{
    // Total budget for base64 icon data in one list_apps answer.
    private const int MaxIconChars = 3 * 1024 * 1024;
    private readonly ChildPolicy policy;
    private readonly StarSessionManager? sessions;
    private readonly IShelfEnforcer? enforcer;
    private readonly InventoryService inventory;
    private readonly string inventoryDir;
    private readonly ChildProcessTracker tracker;
    private readonly Action wakePoller;
    private readonly Action inventoryChanged;
    private readonly Func<DateTimeOffset> clock;
    private readonly IChildSessionHost host;
    /// <summary>
    /// 0 or 1, changed only through Interlocked and Volatile so that only one scan runs at a time.
    /// </summary>
    private int refreshing;
    /// <summary>
    /// Holds a ScanErrorCode string, or null after a successful scan.
    /// </summary>
    private string? lastScanError;

    /// <summary>How long open_session waits for the poller to report a running
    /// full-access session.</summary>
    private static readonly TimeSpan GrantWait = TimeSpan.FromSeconds(4);

    /// <summary>The ten-minute recurring refresh.</summary>
    internal static readonly TimeSpan RescanAfter = TimeSpan.FromMinutes(10);

    /// <summary>The assigned membership's device token (LocalSystem fetches it; the control
    /// matches it against the record the signed-in account is assigned).</summary>
    public Func<string, CancellationToken, Task<AssignedChildSession?>>? AssignedChild { get; set; }

    /// <summary>The child's own sign-in — the control's credentials live in the service's
    /// config, which the unprivileged control cannot read.</summary>
    public Func<string, string, CancellationToken, Task<(bool Ok, string Error)>>? ClaimChild { get; set; }
    public UpdateGate? Updates { get; set; }

    /// <summary>The generic notice source. Only app_closing notices are reported here.</summary>
    public Func<DateTimeOffset, IReadOnlyList<AppClosingNotice>>? Notices { get; set; }

    /// <summary>"available" drives the control's "I'd like one" offer; "unavailable_home" hides it
    /// and says why.</summary>
    internal static string PurchasesFromEdition()
        => ValbeLor.Wdac.WdacSupport.Unavailable ? PurchasesUnavailableHome : PurchasesAvailable;

    public const string PurchasesAvailable = "available";
    public const string PurchasesUnavailableHome = "unavailable_home";
    private readonly Func<int, bool>? watchLaunch;
    private readonly Func<string> purchases;

    public ChildPipeHandlers(ChildPolicy policy, StarSessionManager? sessions,
        IShelfEnforcer? enforcer, InventoryService inventory, string inventoryDir,
        ChildProcessTracker tracker, Action wakePoller, Action inventoryChanged,
        Func<DateTimeOffset> clock, IChildSessionHost? host = null,
        Func<int, bool>? watchLaunch = null, Func<string>? purchases = null)
    {
        this.host = host ?? new WindowsChildSessionHost();
        this.watchLaunch = watchLaunch;
        this.purchases = purchases ?? PurchasesFromEdition;
        this.policy = policy;
        this.sessions = sessions;
        this.enforcer = enforcer;
        this.inventory = inventory;
        this.inventoryDir = inventoryDir;
        this.tracker = tracker;
        this.wakePoller = wakePoller;
        this.inventoryChanged = inventoryChanged;
        this.clock = clock;
    }

    /// <summary>Whether the account is one of the managed child accounts.</summary>
    public bool IsChildAccount(string sid) => host.IsChild(sid);

    public async Task<object?> HandleAsync(string cmd, JsonElement? req, PipeCaller caller,
        CancellationToken ct)
    {
        // A caller with no SID is never treated as a child.
        bool isChild = caller.Sid is not null && host.IsChild(caller.Sid);

        // An unregistered account learns nothing about what is available. session_state is the
        // one call that answers every identity, reporting what the caller is.
        if (cmd == "session_state") return SessionState(caller, isChild);
        // Every command below requires a child caller, so caller.Sid is non-null from here on.
        if (!isChild) return new { ok = false, error = "not_managed" };

        object? resp = cmd switch
        {
            "list_apps" => ListApps(caller.Sid!),
            "launch_app" => LaunchApp(caller, CommandExecutor.ReadString(req, "id")),
            "open_session" => await OpenSessionAsync(ct),
            "child_session" => await ChildSessionAsync(caller.Sid!, ct),
            "claim_child" => await ClaimChildAsync(caller.Sid!, CommandExecutor.ReadString(req, "token"), ct),
            "logoff" => Logoff(caller),
            "update_now" => UpdateNow(caller),
            "update_later" => UpdateLater(),
            _ => new { ok = false, error = "unknown command: " + cmd },
        };
        return resp;
    }

    /// <summary>The assigned credentials, for the child's own sign-in. Matching happens in the
    /// control against what it just logged on as.</summary>
    private async Task<object?> ChildSessionAsync(string sid, CancellationToken ct)
    {
        var fetch = AssignedChild;
        if (fetch is null) return new { ok = false, error = "no_backend" };
        try
        {
            var s = await fetch(sid, ct);
            if (s is not null && !string.IsNullOrEmpty(s.Token))
                return new { ok = true, token = s.Token, child_user_id = s.ChildUserId, device_id = s.DeviceId };
            return new { ok = false, error = "not_assigned" };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (DeviceNotRegisteredException)
        {
            return new { ok = false, error = "device_not_approved" };
        }
        catch (Exception ex)
        {
            RemoteLog.Warn("launcher", "assigned child token failed", new { error = ex.Message });
            return new { ok = false, error = "backend_unavailable" };
        }
    }

    /// <summary>The claim runs under LocalSystem — the credentials and the token it stores live
    /// in the service's own config. The identity comes from the caller's token.</summary>
    private async Task<object?> ClaimChildAsync(string sid, string? token, CancellationToken ct)
    {
        // Blank or oversized tokens are refused before any backend call.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 4096)
        {
            return new { ok = false, error = "token_required" };
        }
        var claim = ClaimChild;
        if (claim is null) return new { ok = false, error = "no_backend" };
        try
        {
            var (ok, result) = await claim(sid, token, ct);
            // Logs the claim's outcome, never the token.
            RemoteLog.Info("launcher", "child sign-in claim", new { ok, result });
            return ok ? new { ok = true, result } : new { ok = false, error = result };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (DeviceNotRegisteredException)
        {
            return new { ok = false, error = "device_not_approved" };
        }
        catch (Exception ex)
        {
            RemoteLog.Warn("launcher", "child sign-in claim failed", new { error = ex.Message });
            return new { ok = false, error = "backend_unavailable" };
        }
    }

    private object? ListApps(string sid)
    {
        var snap = inventory.LoadCached(sid);
        var now = clock();

        // A snapshot that never scanned: start a scan and say so explicitly, so the control
        // can tell it apart from a completed scan of an empty list.
        if (snap.ScannedAt == DateTimeOffset.MinValue)
        {
            // Returns at once if a scan is already running; this poll gets an empty list either
            // way.
            StartRefresh(sid);
            return new
            {
                ok = true, scanning = true,
                error = Volatile.Read(ref lastScanError),
                apps = Array.Empty<object>(),
            };
        }

        // Stale or reclassifiable → rescan in the background; the response is served from the
        // cache now regardless.
        if (now - snap.ScannedAt >= RescanAfter || inventory.NeedsReclassify(snap))
            StartRefresh(sid);

        // Icons share one budget. Blocked entries are only listed while the parent has
        // closed them.
        int iconBudget = MaxIconChars;
        var apps = new List<object>();
        // Blocked apps appear only while the parent has closed them, and then they are reported as
        // closed_by_parent.
        foreach (var a in snap.Apps
            .Where(a => a.Category != "blocked" || policy.ClosedByParent(a, now))
            .OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase))
        {
            bool closed = policy.ClosedByParent(a, now);
            // A parental close overrides whatever the policy would otherwise allow.
            var access = closed ? new AppAccess(false, "closed_by_parent")
                                : Evaluate(a, now);

            // Best-effort: a program without a resolvable icon still belongs in the list
            // (the control draws a placeholder).
            string? icon = a.Icon is null || iconBudget <= 0 ? null : ReadIcon(a.Icon);
            if (icon is not null)
            {
                if (icon.Length > iconBudget) icon = null; // larger than the remaining budget
                else iconBudget -= icon.Length;
            }

            apps.Add(new
            {
                app_id = a.AppId,
                display_name = a.DisplayName,
                allowed = access.Allowed,
                reason = access.Reason,
                category = closed ? "blocked" : a.Category,
                icon,
            });
        }

        return new
        {
            ok = true,
            scanning = false,
            apps,
        };
    }

    private object? LaunchApp(PipeCaller caller, string? id)
    {
        if (string.IsNullOrEmpty(id)) return new { ok = false, error = "missing id" };

        // Looked up only in the caller's own cached snapshot, so a request can name only an app
        // listed for that account.
        var app = inventory.LoadCached(caller.Sid!).Apps
            .FirstOrDefault(a => a.AppId == id);
        if (app is null) return new { ok = false, error = "unknown_app" };

        // Re-evaluated at launch time instead of relying on the answer list_apps gave earlier.
        // A parental close overrides whatever the policy would otherwise allow, as in list_apps.
        var now = clock();
        var access = policy.ClosedByParent(app, now) ? new AppAccess(false, "closed_by_parent")
                                                     : Evaluate(app, now);
        if (!access.Allowed)
        {
            RemoteLog.Info("launcher", "launch refused", new { id, reason = access.Reason });
            return new { ok = false, error = access.Reason };
        }

        // shell:AppsFolder activation brokers the child's own token.
        // An AUMID is a path segment, so its shape is checked rather than trusted to the
        // catalogue.
        string commandLine;
        if (app.Aumid is { } aumid)
        {
            // The pattern accepts only package-name, underscore, 13-char id, '!', app-id. Quotes,
            // spaces and separators cannot reach the command line.
            if (!AumidPattern().IsMatch(aumid)) return new { ok = false, error = "invalid_app" };
            // explorer.exe is addressed by its full path under the Windows folder rather than
            // found by a path search.
            commandLine = $"\"{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")}\" \"shell:AppsFolder\\{aumid}\"";
        }
        else
        {
            // A relative path would resolve against the service's working directory; a '"' in
            // one would split the command line.
            if (!Path.IsPathFullyQualified(app.ExecutablePath) || app.ExecutablePath.Contains('"'))
                return new { ok = false, error = "invalid_app" };
            commandLine = "\"" + app.ExecutablePath + "\"";
        }

        // The app is allowed only because a paid session is running.
        bool paidOnly = access.Reason == "paid_session";
        Func<int, bool> onStarted = app.Aumid is not null
            ? pid =>
            {
                // The activation PID is the app; register it and let the watcher adopt it.
                ShellActivations.Register(pid);
                // A failure to watch is logged, but the launch still counts as started.
                try { watchLaunch?.Invoke(pid); }
                catch (Exception ex)
                {
                    RemoteLog.Warn("launcher", "shell activation not watched",
                        new { pid, error = ex.Message });
                }
                return true;
            }
            : pid =>
            {
                if (sessions?.TrackLaunch(app.AppId, pid) == true) return true;
                // For a paid-only app, false is the answer when no session took the new process.
                if (paidOnly) return false; // allowed only by a paid session that does not hold it
                try { watchLaunch?.Invoke(pid); }
                catch (Exception ex)
                {
                    RemoteLog.Warn("launcher", "launched app not watched",
                        new { pid, error = ex.Message });
                }
                return true;
            };
        var launched = host.Launch(caller.SessionId, caller.Sid!, commandLine, onStarted);

        // Mapped to not_paid, so the control can tell "no paying session holds it" apart from a
        // general failure.
        if (launched.Error == "not_contained")
        {
            RemoteLog.Warn("launcher", "launch refused: no paying session holds it",
                new { id, session = caller.SessionId });
            return new { ok = false, error = "not_paid" };
        }
        if (launched.Error is not null)
        {
            RemoteLog.Warn("launcher", "launch failed",
                new { id, session = caller.SessionId, error = launched.Error });
            return new { ok = false, error = "launch_failed" };
        }

        int pid = launched.ProcessId;
        RemoteLog.Info("launcher", "app launched as child",
            new { id, session = caller.SessionId, sid = caller.Sid, pid, shell = app.Aumid != null });
        // Only direct executable launches go to the tracker; shell activations were registered in
        // onStarted.
        if (app.Aumid == null) tracker.Track(app.AppId, pid);

        return new { ok = true, pid };
    }

    /// <summary>Answers what this account is and, for a child, what its control needs to draw
    /// its own UI: the policy view, the paying session's countdown, running sessions, the
    /// updater's takeover and app-closing notices. Never a denial.</summary>
    private object? SessionState(PipeCaller caller, bool isChild)
    {
        if (!isChild)
        {
            return new
            {
                ok = true,
                registered_child = false,
                child_signed_in = false,
                account = caller.IsPrivileged ? "admin" : "user",
            };
        }
        var now = clock();
        var view = policy.View(now);
        var active = sessions?.Active ?? Array.Empty<ActiveStarSession>();

        // Full Access holds every program, so its expiry is the paying clock.
        var paying = active.Where(s => s.ShelfId == "full_access")
            .OrderByDescending(s => s.ExpiresAt).FirstOrDefault();
        // Floored at zero: an expiry that fired between polls must not read as a negative count.
        int secondsRemaining = paying is null ? 0
            : Math.Max(0, (int)Math.Ceiling((paying.ExpiresAt - now).TotalSeconds));
        return new
        {
            ok = true,
            registered_child = true,
            child_signed_in = true,
            account = "child",

            kiosk = view.Kiosk,
            lock_screen = view.Locked,
            time_up = view.TimeUp,

            daily_minutes_remaining = view.RemainingSeconds is double left ? (int)Math.Ceiling(left / 60.0) : (int?)null,
            used_today_sec = (int)view.UsedSeconds,
            daily_seconds_remaining = view.RemainingSeconds is double r ? (int)r : (int?)null,

            session_active = paying is not null,
            seconds_remaining = secondsRemaining,
            minutes_remaining = (int)Math.Ceiling(secondsRemaining / 60.0),

            sessions = active.Select(s => new { session_id = s.SessionId, shelf_id = s.ShelfId, expires_at = s.ExpiresAt }).ToArray(),

            // "available" / "unavailable_home": drives the control's "I'd like one" offer.
            purchases = purchases(),

            update_takeover = (object?)Updates?.SessionState() ?? new { active = false },

            notices = (Notices?.Invoke(now) ?? Array.Empty<AppClosingNotice>()).Select(n => new
            {
                changed = "app_closing",
                app_id = n.AppId, name = n.Name, at = n.At,
            }).ToArray(),
        };
    }

    /// <summary>
    /// "Update Now". LocalSystem owns the state machine; the report carries its verdict
    /// back as data (no exceptions outward).
    /// </summary>
    private object? UpdateNow(PipeCaller caller)
    {
        if (Updates is null) return new { ok = false, error = "no_update" };
        var result = Updates.ChildUpdateNow(caller.SessionId);
        return result.Ok
            ? new { ok = true, log_off_at = result.LogoffAt, waits_for_others = result.WaitsForOthers }
            : new { ok = false, error = result.Error };
    }

    /// <summary>"Later": defers the update; the gate's verdict comes back as data.</summary>
    private object? UpdateLater()
    {
        if (Updates is null) return new { ok = false, error = "no_update" };
        var result = Updates.ChildLater();
        return result.Ok
            ? new { ok = true, deferred_until = result.DeferredUntil }
            : new { ok = false, error = result.Error };
    }

    /// <summary>
    /// open_session: success REQUIRES an actually-running full_access session
    /// after waking the poller — never assume.
    /// </summary>
    private async Task<object?> OpenSessionAsync(CancellationToken ct)
    {
        // The poller is woken first so that its poll can land inside the wait window.
        wakePoller();
        // Real wall time, not the injected clock: checks run every 250 ms for at most four
        // seconds. A cancelled delay throws and ends the wait.
        var deadline = DateTime.UtcNow + GrantWait;
        while (DateTime.UtcNow < deadline)
        {
            var session = sessions?.Active.FirstOrDefault(
                s => s.ShelfId == "full_access");
            if (session is not null)
            {
                // Same rounding as session_state, floored at zero.
                int seconds = Math.Max(0, (int)Math.Ceiling((session.ExpiresAt - clock()).TotalSeconds));
                return new { ok = true, seconds_remaining = seconds, minutes_remaining = (int)Math.Ceiling(seconds / 60.0) };
            }
            await Task.Delay(250, ct);
        }
        return new { ok = false, error = "not_granted" };
    }

    /// <summary>
    /// "Sign me out". Child-only — the caller's identity is the fence; the session id comes
    /// from the pipe caller.
    /// </summary>
    private object? Logoff(PipeCaller caller)
    {
        // Taken from the pipe caller, so a child can sign out only its own session.
        int session = caller.SessionId;
        host.Logoff(session);
        RemoteLog.Info("launcher", "logoff requested", new { session });
        return new { ok = true };
    }

    /// <summary>
    /// Evaluates an app against the policy, telling it whether a running session's shelf
    /// contains the app.
    /// </summary>
    private AppAccess Evaluate(InventoryApp app, DateTimeOffset now)
    {
        // With no session manager or no enforcer, no shelf counts as running.
        bool running = sessions is not null && enforcer is not null &&
            sessions.Active.Any(s => enforcer.ShelfContains(s.ShelfId, app.AppId));
        return policy.Evaluate(app, running, now);
    }

    /// <summary>
    /// Reads an icon from the inventory directory as base64. A missing or unreadable icon is
    /// this one program missing its icon, not the list failing.
    /// </summary>
    private string? ReadIcon(string relative)
    {
        try
        {
            // The trailing separator stops a sibling directory that shares the prefix, such as
            // "inventory2", from passing the check.
            var root = Path.GetFullPath(inventoryDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // GetFullPath resolves "..". An absolute "relative" value replaces the root in Combine
            // and then fails the prefix check.
            var path = Path.GetFullPath(Path.Combine(root, relative));
            // Never read outside the inventory's tree.
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
            return File.Exists(path) ? Convert.ToBase64String(File.ReadAllBytes(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Last background scan's failure, as a short code for the child's panel.</summary>
    internal static string ScanErrorCode(Exception ex) => ex switch
    {
        OperationCanceledException or TimeoutException => "timeout",
        UnauthorizedAccessException => "access_denied",
        InvalidDataException => "invalid_output",
        _ when ex.Message.Contains("ConstrainedLanguage", StringComparison.Ordinal) =>
            "constrained_language",
        _ => "failed",
    };

    private void StartRefresh(string sid)
    {
        // One scan at a time: concurrent scans would race on the same files, and a scan that
        // never returns would otherwise pile a fresh one onto every poll.
        if (Interlocked.CompareExchange(ref this.refreshing, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Captured before the scan, so any change the scan writes is compared against the
                // old state.
                var before = Shape(inventory.LoadCached(sid));
                var after = await inventory.RefreshAsync(sid);
                // A success clears any earlier failure code.
                Volatile.Write(ref lastScanError, null);
                // Fires only when an app's id, category or path changed. Name or icon changes
                // alone do not fire it.
                if (Shape(after) != before) inventoryChanged();
            }
            catch (Exception ex)
            {
                // Only the failure code is kept; a later successful scan clears it.
                Volatile.Write(ref lastScanError, ScanErrorCode(ex));
                RemoteLog.Error("launcher", "inventory refresh failed", new { error = ex.Message });
            }
            finally { Volatile.Write(ref refreshing, 0); }
        });
    }

    /// <summary>
    /// A comparable fingerprint of a snapshot's apps, used to tell whether a rescan changed
    /// anything.
    /// </summary>
    private static string Shape(InventorySnapshot snapshot) =>
        string.Join("\n", snapshot.Apps.Select(a => $"{a.AppId}\t{a.Category}\t{a.ExecutablePath}").Order(StringComparer.Ordinal));

    [GeneratedRegex("^[A-Za-z0-9._-]{1,128}_[a-z0-9]{13}![A-Za-z0-9._-]{1,128}$")]
    private static partial Regex AumidPattern();
}
