using ValbeLor.Wdac;

namespace ValbeLor.Commands;

/// <summary>
/// The "update deferral" coordinator.
///
/// Default behavior: a new version <b>waits</b> for its first quiet moment — no child
/// signed in and the strict base not deployed — and then installs.
///
/// The controls change that default:
/// <list type="bullet">
///   <item><description><b>Child "update now":</b> the caller's session is signed out about
///   5 s later and any deferral is dropped; presses too close together are refused.</description></item>
///   <item><description><b>Child "later":</b> defers the update up to 24 h (not for a
///   mandatory one; not while a logoff is scheduled).</description></item>
///   <item><description><b>Parent "update now":</b> with a child signed in, the child is
///   signed out after 60 s; with none, the install is released at once through
///   <see cref="InstallRequested"/>.</description></item>
///   <item><description><b>Parent "postpone":</b> defers the update up to 24 h and cancels a
///   scheduled logoff (not for a mandatory one).</description></item>
/// </list>
/// </summary>
public sealed class UpdateGate
{
    /// <summary>How far a "later" or "postpone" can push the pending update. A mandatory
    /// update accepts no deferral.</summary>
    public static readonly TimeSpan MaxDeferral = TimeSpan.FromHours(24);

    /// <summary>How long a child's "update now" waits before signing that session out.</summary>
    public static readonly TimeSpan ChildLogoffDelay = TimeSpan.FromSeconds(5);

    /// <summary>How long a parent's "update now" waits when a child is signed in — the
    /// warning the child's own session shows.</summary>
    public static readonly TimeSpan WarnedLogoffDelay = TimeSpan.FromSeconds(60);

    /// <summary>Forced logoffs for one update landing this close together are one event.</summary>
    public static readonly TimeSpan ForcedLogoffWindow = TimeSpan.FromHours(12);

    /// <summary>Child "update now" presses closer together than this are rate limited.</summary>
    public static readonly TimeSpan ChildUpdateNowEvery = TimeSpan.FromMinutes(5);

    /// <summary>How many forced logoffs one update gets.</summary>
    public const int MaxForcedLogoffs = 3;

    private readonly IPendingUpdateStore store;
    private readonly Func<DateTimeOffset> clock;
    private readonly Func<IReadOnlyCollection<int>> childSessions;
    private readonly Func<bool> strictBaseDeployed;
    private readonly Action<int> logoff;
    private readonly object sync = new();
    private PendingUpdate? pending;
    // The version whose install this process already released, so a quiet moment releases it once.
    private string? released;

    public UpdateGate(
        IPendingUpdateStore store,
        Func<DateTimeOffset> clock,
        Func<IReadOnlyCollection<int>> childSessions,
        Func<bool> strictBaseDeployed,
        Action<int> logoff)
    {
        this.store = store;
        this.clock = clock;
        this.childSessions = childSessions;
        this.strictBaseDeployed = strictBaseDeployed;
        this.logoff = logoff;
        // Starts from the saved state, so a deferral or a scheduled logoff survives an agent
        // restart.
        pending = store.Load();
    }

    /// <summary>
    /// Raised when the install may start now — a parent "update now" found no child
    /// signed in. The background service routes this to its install pipeline.
    /// </summary>
    public Action? InstallRequested { get; set; }

    /// <summary>The update the gate is holding, if any.</summary>
    public PendingUpdate? Pending
    {
        get { lock (sync) return pending; }
    }

    /// <summary>True while at least one child is signed in at the moment.</summary>
    public bool ChildSignedIn => childSessions().Count > 0;

    /// <summary>
    /// The wait ends once no child is signed in and the strict base is not deployed.
    /// </summary>
    public bool InstallBlocked() => ChildSignedIn || strictBaseDeployed();

    /// <summary>
    /// A newer version was observed (the update check, or a staged artifact that appeared
    /// where none was). Re-observing the known version restates its metadata without
    /// refreshing a deferral; a mandatory one drops any deferral.
    /// </summary>
    public void Offer(string version, bool mandatory, string exePath, string sha256)
    {
        lock (sync)
        {
            var now = clock();
            // Same version: only the metadata is restated, and the deferral, logoff and rate-limit
            // state are kept.
            if (pending is { } current && current.Version == version)
            {
                // Staged stays true only while the hash is unchanged (compared
                // case-insensitively), so a new hash has to be verified again.
                PendingUpdate refreshed = current with
                {
                    Mandatory = mandatory,
                    ExePath = exePath,
                    Sha256 = sha256,
                    Staged = current.Staged
                             && string.Equals(current.Sha256, sha256, StringComparison.OrdinalIgnoreCase),
                };
                // A mandatory update accepts no deferral, even one granted before it became
                // mandatory.
                if (mandatory)
                {
                    refreshed = refreshed with { DeferredSince = null, DeferredUntil = null };
                }

                // Record equality: when nothing changed, the save is skipped, so a repeated check
                // does not rewrite the store.
                if (refreshed == current)
                {
                    return;
                }

                pending = refreshed;
            }
            else
            {
                // A new record built from these five values replaces the old one. Nothing else
                // from the previous version carries over.
                pending = new PendingUpdate(version, mandatory, exePath, sha256, now);
                RemoteLog.Info("update", "update waits — a child is signed in",
                    new { version, mandatory });
            }

            Persist();
        }
    }

    /// <summary>The update shipped (or the package left the cloud) — drop the hold.</summary>
    public void Clear()
    {
        lock (sync)
        {
            // Clearing when nothing is pending writes nothing.
            if (pending is null)
            {
                return;
            }

            pending = null;
            Persist();
        }
    }

    /// <summary>Whether the staged artifact verified for the pending version.</summary>
    public void MarkStaged(string version, bool staged = true)
    {
        lock (sync)
        {
            // Ignored for another version or when the flag already matches, so a late result never
            // marks a newer update.
            if (pending is not { } p || p.Version != version || p.Staged == staged)
            {
                return;
            }

            pending = p with { Staged = staged };
            Persist();
        }
    }

    /// <summary>
    /// The clock's call: serves a logoff that is due, then releases a staged update that no
    /// deferral holds at the first quiet moment (see <see cref="InstallBlocked"/>).
    /// </summary>
    public void Tick()
    {
        Action? release = null;
        lock (sync)
        {
            if (pending is not { } p)
            {
                return;
            }

            var now = clock();
            if (p.LogoffAt is { } at && at <= now)
            {
                ServeLogoff(p, now);
                return;
            }

            // A staged update waits while a deferral holds, while it is already released, or while
            // a child is signed in or the strict base is deployed.
            if (p.Staged && !(p.DeferredUntil is { } until && until > now) && released != p.Version && !InstallBlocked())
            {
                released = p.Version;
                release = InstallRequested;
                RemoteLog.Info("update", "a quiet moment — the update installs now", new { version = p.Version });
            }
        }

        release?.Invoke();
    }

    /// <summary>
    /// Signs out the sessions the logoff names (every child session when it names none). Logoffs
    /// within <see cref="ForcedLogoffWindow"/> of the first are one event; an update gets at most
    /// <see cref="MaxForcedLogoffs"/> events, after which the logoff is dropped. Caller holds sync.
    /// </summary>
    private void ServeLogoff(PendingUpdate p, DateTimeOffset now)
    {
        bool sameEvent = p.ForcedWindowStart is { } start && now - start < ForcedLogoffWindow;
        var cleared = p with { LogoffAt = null, LogoffBy = null, LogoffSessions = null };
        if (!sameEvent && p.ForcedLogoffs >= MaxForcedLogoffs)
        {
            pending = cleared;
            Persist();
            RemoteLog.Warn("update", "forced logoff skipped — this update had its forced logoffs", new { version = p.Version, p.ForcedLogoffs });
            return;
        }

        var signedIn = childSessions();
        var sessions = (p.LogoffSessions ?? signedIn).Where(signedIn.Contains).Distinct().ToArray();
        pending = cleared with
        {
            ForcedLogoffs = sameEvent ? p.ForcedLogoffs : p.ForcedLogoffs + 1,
            ForcedWindowStart = sameEvent ? p.ForcedWindowStart : now,
        };
        Persist();
        foreach (var session in sessions)
        {
            logoff(session);
        }

        RemoteLog.Info("update", "signed out for the update", new { version = p.Version, by = p.LogoffBy, sessions });
    }

    // ---------------------------------------------------- child: update now / later

    /// <summary>
    /// "Update now": the caller's session is signed out in <see cref="ChildLogoffDelay"/>
    /// (about 5 s) and any deferral is dropped. A logoff a parent already set is served
    /// as it stands; presses closer together than <see cref="ChildUpdateNowEvery"/> are refused.
    /// </summary>
    public UpdateRequestResult ChildUpdateNow(int callerSession)
    {
        lock (sync)
        {
            if (pending is not { } p)
            {
                return UpdateRequestResult.Fail("no_update");
            }

            var now = clock();
            // A logoff with no session list covers every child, so the child is simply given that
            // time. A logoff a child set falls through and is requested again below.
            if (p.LogoffAt is { } logoffAt)
            {
                // A logoff a parent already set stands: the child is served that time.
                if (p.LogoffSessions is null)
                {
                    return new UpdateRequestResult(true, null, logoffAt, null) { WaitsForOthers = false };
                }
            }

            // Refused when the last press was under 5 minutes ago. A recorded press later than
            // now, for example after the clock moved back, does not block.
            if (p.LastChildUpdateNowAt is { } last && now - last < ChildUpdateNowEvery && last <= now)
            {
                return UpdateRequestResult.Fail("rate_limited");
            }

            // Example: a press at 10:00:00 signs this session out at 10:00:05.
            DateTimeOffset when = now + ChildLogoffDelay;
            // Only the caller's session is listed. Other children stay signed in, and the install
            // keeps waiting for them.
            pending = p with
            {
                LogoffAt = when,
                LogoffBy = "child",
                LogoffSessions = [callerSession],
                DeferredSince = null,
                DeferredUntil = null,
                LastChildUpdateNowAt = now,
            };
            Persist();
            // Other children signed in right now. WaitsForOthers tells the caller the install
            // still waits on them.
            bool othersWaiting = childSessions().Any(id => id != callerSession);
            RemoteLog.Info("update", "the child chose to update now", new { version = p.Version, at = when, others = othersWaiting });
            return new UpdateRequestResult(true, null, when, null) { WaitsForOthers = othersWaiting };
        }
    }

    /// <summary>
    /// "Later": defer the pending update up to <see cref="MaxDeferral"/>. Refused for a
    /// mandatory update and while a logoff is scheduled. A repeated deferral counts from
    /// the first one, so its deadline is never extended.
    /// </summary>
    public UpdateRequestResult ChildLater()
    {
        lock (sync)
        {
            if (pending is not { } p)
            {
                return UpdateRequestResult.Fail("no_update");
            }

            if (p.Mandatory)
            {
                return UpdateRequestResult.Fail("mandatory");
            }

            if (p.LogoffAt is not null)
            {
                return UpdateRequestResult.Fail("logoff_scheduled");
            }

            var now = clock();
            // A repeat deferral counts from the first one. Example: deferred at 10:00 and again at
            // 18:00, both end at 10:00 the next day. A start later than now restarts from now.
            DateTimeOffset since = p.DeferredSince is { } ds && ds <= now ? ds : now;
            DateTimeOffset until = since + MaxDeferral;
            // Once 24 h have passed since the first deferral, no further deferral is granted.
            if (until <= now)
            {
                return UpdateRequestResult.Fail("deferral_expired");
            }

            pending = p with { DeferredSince = since, DeferredUntil = until };
            Persist();
            RemoteLog.Info("update", "the child deferred the update", new { version = p.Version, until });
            return new UpdateRequestResult(true, null, null, until);
        }
    }

    // ------------------------------------------------------ parent: update now / defer

    /// <summary>
    /// The parent's "update now". With a child signed in, the child is signed out at the
    /// end of a <see cref="WarnedLogoffDelay"/> warning — the child's own session shows the
    /// countdown. With no child signed in, the install is released and starts at once.
    /// Null when nothing is pending.
    /// </summary>
    public UpdateRequestResult? ParentUpdateNow()
    {
        // Picked up under the lock and invoked after it, so the install handler never runs while
        // the gate is held.
        Action? release = null;
        UpdateRequestResult result;
        lock (sync)
        {
            if (pending is not { } p)
            {
                return null;
            }

            var now = clock();
            if (ChildSignedIn)
            {
                // An earlier logoff a parent already set is never pushed back.
                DateTimeOffset at = p.LogoffSessions is null
                    ? Earliest(p.LogoffAt, now + WarnedLogoffDelay)
                    : now + WarnedLogoffDelay;
                // A logoff a child set is replaced by now + 60 s even if it was due sooner. The
                // null session list then covers every child session.
                pending = p with
                {
                    LogoffAt = at,
                    LogoffBy = "parent",
                    LogoffSessions = null,
                    DeferredSince = null,
                    DeferredUntil = null,
                };
                Persist();
                RemoteLog.Info("update", "a parent asked to update now — the child is signed out in a minute",
                    new { version = p.Version, at });
                result = new UpdateRequestResult(true, null, at, null);
            }
            else
            {
                // The pending record is left as it is here. Clear drops it once the update ships.
                release = InstallRequested;
                result = new UpdateRequestResult(true, null, null, null);
                RemoteLog.Info("update", "a parent asked to update now — no child signed in, installing",
                    new { version = p.Version });
            }
        }

        release?.Invoke();
        return result;
    }

    /// <summary>
    /// The parent's "postpone": suppress the pending update for up to
    /// <see cref="MaxDeferral"/> from now and cancel a scheduled logoff. Refused for a
    /// mandatory update.
    /// </summary>
    public UpdateRequestResult ParentPostpone()
    {
        lock (sync)
        {
            if (pending is not { } p)
            {
                return UpdateRequestResult.Fail("not_pending");
            }

            if (p.Mandatory)
            {
                return UpdateRequestResult.Fail("mandatory");
            }

            var now = clock();
            // Unlike the child's deferral, each postpone counts from now, so a parent can renew
            // it.
            DateTimeOffset until = now + MaxDeferral;
            // Clearing LogoffAt as well makes a child's "later" possible again, since ChildLater
            // refuses while it is set.
            pending = p with
            {
                DeferredSince = now,
                DeferredUntil = until,
                LogoffAt = null,
                LogoffBy = null,
                LogoffSessions = null,
            };
            Persist();
            RemoteLog.Info("update", "a parent postponed the update", new { version = p.Version, until });
            return new UpdateRequestResult(true, null, null, until);
        }
    }

    /// <summary>
    /// The <c>GET /v1/session/state</c> wire object. The timestamps are nullable on
    /// the wire: a deferral already in the past is not offered.
    /// </summary>
    public object SessionState()
    {
        // One snapshot, so every field below comes from the same record.
        PendingUpdate? p = Pending;
        if (p is null)
        {
            return new { hasUpdate = false };
        }

        var now = clock();
        // A deferral already in the past is sent as null. logoffAt is sent as stored, even when it
        // is past.
        return new
        {
            hasUpdate = true,
            version = p.Version,
            mandatory = p.Mandatory,
            deferredUntil = p.DeferredUntil is { } du && du > now ? (DateTimeOffset?)du : null,
            logoffAt = p.LogoffAt,
        };
    }

    /// <summary>
    /// The liveness sidecar's view of the gate. Null with nothing pending.
    /// <c>childSignedIn</c> is null when the session enumeration itself failed.
    /// </summary>
    public object? Telemetry()
    {
        PendingUpdate? p = Pending;
        if (p is null)
        {
            return null;
        }

        var now = clock();
        return new
        {
            showing = true,
            version = p.Version,
            mandatory = p.Mandatory,
            deferredUntil = p.DeferredUntil is { } du && du > now ? (DateTimeOffset?)du : null,
            forcedLogoffAt = p.LogoffAt,
            childSignedIn = SafeChildSignedIn(),
        };
    }

    /// <summary>
    /// Listing child sessions can throw. Telemetry then reports null instead of failing.
    /// </summary>
    private bool? SafeChildSignedIn()
    {
        try
        {
            return ChildSignedIn;
        }
        catch (Exception e)
        {
            RemoteLog.Warn("update", "child sessions could not be listed for telemetry", new { e.Message });
            return null;
        }
    }

    /// <summary>
    /// The earlier of the pending time and a requested one — a parent's repeated
    /// "update now" never pushes a scheduled logoff back.
    /// </summary>
    private static DateTimeOffset Earliest(DateTimeOffset? pending, DateTimeOffset candidate) =>
        pending is { } p && p < candidate ? p : candidate;

    private void Persist()
    {
        try
        {
            // A failed save is logged, not thrown. The in-memory change stands, and a restart
            // reloads the last state that was saved.
            store.Save(pending);
        }
        catch (Exception e)
        {
            RemoteLog.Error("update", "pending update state not saved", new { e.Message });
        }
    }
}
