using ValbeLor.Wdac;

namespace ValbeLor.Sessions;

/// <summary>
/// Holds active sessions, their process jobs and recorded outcomes. Every public member takes the
/// lock, and an id is kept in at most one of sessions and ended.
/// </summary>
public sealed class StarSessionManager
{
    public const int MaxMinutes = 240;
    public const int MaxEnded = 2000;
    public static readonly TimeSpan EndedRetention = TimeSpan.FromDays(7);

    private static readonly TimeSpan DegradedRetryEvery = TimeSpan.FromSeconds(30);

    private readonly IShelfEnforcer enforcer;
    private readonly IStarSessionStore store;
    private readonly Func<IProcessGroup> newGroup;
    private readonly IShelfProcessSweeper? sweeper;

    private readonly object sync = new();
    private readonly Dictionary<string, ActiveStarSession> sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, EndedStarSession> ended = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IProcessGroup> groups = new(StringComparer.Ordinal);
    // Overflow jobs for a shelf process that could not be added to the session's main job
    // — a session must never be reported "started" with a process outside its job.
    private readonly Dictionary<string, List<IProcessGroup>> extraGroups = new(StringComparer.Ordinal);
    /// <summary>
    /// Set while neither the open shelves nor a lock-down could be applied. Open refuses while it
    /// is set, and it is saved so a restart keeps it.
    /// </summary>
    private bool relockPending;
    /// <summary>
    /// True while the device is locked down although sessions are still open.
    /// </summary>
    private bool shelvesDegraded;
    private bool stateDirty;
    private DateTimeOffset nextDegradedRetry = DateTimeOffset.MinValue;

    public StarSessionManager(
        IShelfEnforcer enforcer,
        IStarSessionStore store,
        Func<IProcessGroup> newGroup,
        IShelfProcessSweeper? sweeper = null)
    {
        this.enforcer = enforcer;
        this.store = store;
        this.newGroup = newGroup;
        this.sweeper = sweeper;
    }

    public bool ShelvesDegraded { get { lock (sync) return shelvesDegraded; } }
    public bool RelockPending { get { lock (sync) return relockPending; } }

    public IReadOnlyList<ActiveStarSession> Active
    { get { lock (sync) return sessions.Values.OrderBy(s => s.ExpiresAt).ToArray(); } }

    public StarSessionAck Open(StarSessionOpen command, DateTimeOffset now)
    {
        lock (sync)
        {
            // An invalid id is answered but not recorded, so a replay is checked again.
            if (string.IsNullOrWhiteSpace(command.SessionId) || command.SessionId.Length > 128)
                return Error(command.SessionId ?? "", "invalid_session_id");
            // Pruning runs before the lookup. A verdict older than EndedRetention is forgotten,
            // and the same id is then handled as a new request.
            PruneEnded(now);

            // Retry-safe: a replayed command answers with the verdict recorded the first time,
            // so the caller cannot mistake a refusal for a grant or vice versa.
            if (sessions.TryGetValue(command.SessionId, out var active))
                return new StarSessionAck(active.SessionId, "opened", null, active.ExpiresAt);
            if (ended.TryGetValue(command.SessionId, out var known))
                return new StarSessionAck(known.SessionId, known.Status, known.Error, known.ExpiresAt);

            if (relockPending)
                return Refuse(command.SessionId, "relock_pending", now);
            if (stateDirty)
            {
                // New grants wait until state left over from an earlier failed write is stored.
                // While the write keeps failing, every new id is refused.
                TryPersist();
                if (stateDirty)
                    return Refuse(command.SessionId, "state_write_failed", now);
            }

            if (command.Minutes is < 1 or > MaxMinutes)
                return Refuse(command.SessionId, "invalid_minutes", now);
            if (!enforcer.KnowsShelf(command.ShelfId))
                return Refuse(command.SessionId, "unknown_shelf", now);

            var session = new ActiveStarSession(
                command.SessionId, command.ShelfId, now, now.AddMinutes(command.Minutes));
            sessions[session.SessionId] = session;
            // The session is stored before its shelf is opened, so a crash after Apply still
            // leaves a row for Restore to close or re-apply. If the write fails, the session is
            // removed again and nothing is charged.
            try { Persist(); }
            catch (Exception ex)
            {
                sessions.Remove(session.SessionId);
                RemoteLog.Error("sessions", "session state not writable — stars not charged",
                    new { sessionId = command.SessionId, error = ex.Message });
                return Refuse(command.SessionId, "state_write_failed", now);
            }

            if (!enforcer.Apply(OpenShelves()))
            {
                sessions.Remove(session.SessionId);
                // The failed session is already removed, so Relock applies only the other
                // sessions' shelves or locks the device down. The re-lock stays pending while
                // neither holds.
                SetRelockPending(!Relock());
                RemoteLog.Error("sessions", "session open failed — stars not charged",
                    new { sessionId = command.SessionId, shelfId = command.ShelfId });
                return Refuse(command.SessionId, "enforcement_failed", now);
            }

            // Apply succeeded with every open shelf, so a degraded lock-down no longer stands.
            shelvesDegraded = false;
            RemoteLog.Info("sessions", "session opened",
                new { sessionId = session.SessionId, shelfId = session.ShelfId, expiresAt = session.ExpiresAt });
            return new StarSessionAck(session.SessionId, "opened", null, session.ExpiresAt);
        }
    }

    public IReadOnlyList<StarSessionAck> Tick(DateTimeOffset now)
    {
        lock (sync)
        {
            var due = sessions.Values
                .Where(s => s.ExpiresAt <= now)
                .Select(static s => s.SessionId)
                .ToArray();
            // Expired sessions are closed first and the tick returns. CloseLocked already re-locks
            // and persists, so the retry branches below wait for the next tick.
            if (due.Length > 0)
                return CloseLocked(due, "expired", now);

            if (relockPending)
                SetRelockPending(!Relock());
            else if (shelvesDegraded && enforcer.PlanKnown && now >= nextDegradedRetry)
            {
                // Degraded retries are spaced 30 s apart. nextDegradedRetry starts at MinValue, so
                // the first retry runs at once.
                nextDegradedRetry = now + DegradedRetryEvery;
                SetRelockPending(!Relock());
            }
            if (stateDirty) TryPersist();

            return Array.Empty<StarSessionAck>();
        }
    }

    public StarSessionAck Close(string sessionId)
    {
        lock (sync)
        {
            if (!sessions.ContainsKey(sessionId))
                return Error(sessionId, "unknown_session");
            // The id was checked above, so CloseLocked returns exactly one ack. The close time
            // here comes from the wall clock, not a passed-in time.
            return CloseLocked([sessionId], "stopped", DateTimeOffset.UtcNow)[0];
        }
    }

    /// <remarks>Called for every launch, not only shelved ones — the UI client also starts
    /// everyday apps on the open PC, which must never land in a session job.</remarks>
    public bool TrackLaunch(string appId, int processId)
    {
        lock (sync)
        {
            // When several sessions have a shelf containing the app, the process joins the one
            // that expires last. It is then not ended by the earlier expiry of another grant.
            var session = sessions.Values
                .OrderByDescending(s => s.ExpiresAt)
                .FirstOrDefault(s => enforcer.ShelfContains(s.ShelfId, appId));
            if (session == null)
                return false;
            try
            {
                // The session job is created on the first tracked launch. It lives until
                // EndProcesses removes it.
                if (!groups.TryGetValue(session.SessionId, out var group))
                    groups[session.SessionId] = group = newGroup();
                if (group.Add(processId))
                    return true;

                // The process could not join the session job: putting it in its own job
                // keeps the no-escape guarantee honest — the process is not hidden under a
                // false "started" response.
                var overflow = newGroup();
                if (!overflow.Add(processId))
                {
                    // Returning false leaves the process in no job; the overflow job is released
                    // at once.
                    overflow.Dispose();
                    return false;
                }
                if (!extraGroups.TryGetValue(session.SessionId, out var spill))
                    extraGroups[session.SessionId] = spill = [];
                spill.Add(overflow);
                return true;
            }
            catch (Exception ex)
            {
                RemoteLog.Error("sessions", "launched process not put in the session job",
                    new { processId, error = ex.Message });
                return false;
            }
        }
    }

    /// <summary>Startup: drop sessions past their grant (attendance shows them ended) and
    /// re-lock if the agent died while shelves were open.</summary>
    public IReadOnlyList<StarSessionAck> Restore(DateTimeOffset now)
    {
        lock (sync)
        {
            sessions.Clear();
            ended.Clear();
            // Terminal records are loaded first so the filter below can see them.
            foreach (var e in store.LoadEnded()) ended[e.SessionId] = e;
            // A terminal record wins over a stale active row.
            foreach (var s in store.Load().Where(s => !ended.ContainsKey(s.SessionId)))
                sessions[s.SessionId] = s;
            PruneEnded(now);
            // An unreadable flag is taken as pending, so the device is re-locked rather than
            // assumed open.
            try { relockPending = store.LoadRelockPending(); }
            catch { relockPending = true; }
            return ReapplyLocked(now);
        }
    }

    /// <summary>Safety timer (start plus every minute): policy may assign apps later, and a
    /// lock-down hit mid-session must not stand.</summary>
    public IReadOnlyList<StarSessionAck> Reapply(DateTimeOffset now)
    {
        lock (sync) return ReapplyLocked(now);
    }

    private List<StarSessionAck> ReapplyLocked(DateTimeOffset now)
    {
        var closed = new List<(ActiveStarSession Session, string Reason)>();
        void CloseWhere(Func<ActiveStarSession, bool> which, string reason)
        {
            // ToArray takes a copy first, because removing from the dictionary while enumerating
            // it would throw.
            foreach (var s in sessions.Values.Where(which).ToArray())
            {
                sessions.Remove(s.SessionId);
                closed.Add((s, reason));
                Remember(new EndedStarSession(
                    s.SessionId, "closed", reason, s.ExpiresAt, now));
            }
        }

        CloseWhere(s => s.ExpiresAt <= now, "expired");
        // A corrupt state file must not turn an hour of school time into a day: nothing ever
        // legitimately lasts past MaxMinutes, so such a session is dropped, not honoured.
        CloseWhere(s => s.ExpiresAt - s.OpenedAt > TimeSpan.FromMinutes(MaxMinutes),
            "invalid_session");

        if (!enforcer.PlanKnown)
        {
            // Without a plan the device is locked down; while the lock-down does not hold the
            // re-lock stays pending so Tick retries it.
            bool lockedDown = enforcer.LockDown();
            if (!lockedDown && !WdacSupport.Unavailable)
                RemoteLog.Error("sessions", "lock-down before the first plan failed",
                    new { sessions = sessions.Count });
            SetRelockPending(!lockedDown);
            // With no plan, open sessions are kept rather than closed. They count as degraded
            // until a plan is known and Apply succeeds.
            shelvesDegraded = sessions.Count > 0;
        }
        else
        {
            // A session whose shelf left the plan is dead, not re-openable: its processes must
            // not run past expiry just because the ack never arrived (restart window longer
            // than the grant).
            CloseWhere(
                s => !enforcer.KnowsShelf(s.ShelfId),
                "unknown_shelf");
            if (enforcer.Apply(OpenShelves()))
            {
                SetRelockPending(false);
                shelvesDegraded = false;
            }
            else
            {
                // The lock-down is attempted before the sessions are closed. Their processes are
                // ended below, after the verdicts are stored.
                SetRelockPending(!enforcer.LockDown());
                // The shelves could not be switched on: the sessions cannot be given their
                // time — record the truth rather than reporting granted while the shelf stays shut.
                CloseWhere(_ => true, "enforcement_failed");
                shelvesDegraded = false;
            }
        }

        // Verdicts are stored before any process is ended. The sweep runs after the sessions have
        // left the dictionary, so OpenShelves no longer lists their shelves.
        TryPersist();
        SweepClosedShelves(closed.Select(c => c.Session));
        foreach (var (session, reason) in closed)
            EndProcesses(session, reason);

        return closed.Select(c => new StarSessionAck(
            c.Session.SessionId, "closed", c.Reason, c.Session.ExpiresAt)).ToList();
    }

    private List<StarSessionAck> CloseLocked(IReadOnlyList<string> ids, string reason, DateTimeOffset now)
    {
        var closed = ids.Select(id => sessions[id]).ToArray();
        foreach (var s in closed)
        {
            sessions.Remove(s.SessionId);
            Remember(new EndedStarSession(s.SessionId, "closed", reason, s.ExpiresAt, now));
        }

        // Relock runs after the closed sessions are removed, so it applies only the shelves still
        // granted.
        var relocked = Relock();
        if (!relocked)
            RemoteLog.Error("sessions", "re-lock failed after session end - will retry",
                new { ids });
        SetRelockPending(!relocked);
        TryPersist();
        SweepClosedShelves(closed);
        foreach (var s in closed) EndProcesses(s, reason);

        return closed.Select(s => new StarSessionAck(
            s.SessionId, "closed", reason, s.ExpiresAt)).ToList();
    }

    private void EndProcesses(ActiveStarSession s, string reason)
    {
        var owned = new List<IProcessGroup>();
        // Jobs are taken out of the dictionaries before termination, so each session's jobs are
        // ended at most once.
        if (groups.Remove(s.SessionId, out var primary)) owned.Add(primary);
        if (extraGroups.Remove(s.SessionId, out var spill)) owned.AddRange(spill);
        foreach (var group in owned)
        {
            // Dispose runs in finally, so each job handle is released even when termination
            // throws.
            try { group.TerminateAll(); }
            catch (Exception ex)
            {
                RemoteLog.Error("sessions", "session processes not terminated",
                    new { sessionId = s.SessionId, error = ex.Message });
            }
            finally { group.Dispose(); }
        }
        RemoteLog.Info("sessions", "session closed",
            new { sessionId = s.SessionId, shelfId = s.ShelfId, reason });
    }

    /// <summary>A closed shelf must not keep launcher instances running outside any job. Only
    /// shelves that are no longer open in any session are swept — a second child of an active
    /// grant must not lose its window mid-class.</summary>
    private void SweepClosedShelves(IEnumerable<ActiveStarSession> closed)
    {
        if (sweeper == null) return;
        var stillOpen = OpenShelves();
        var closedIds = closed.Select(static s => s.ShelfId)
            .Distinct(StringComparer.Ordinal)
            .Where(id => !stillOpen.Contains(id, StringComparer.Ordinal))
            .ToArray();
        if (closedIds.Length == 0) return;
        try
        {
            int ended = sweeper.EndShelfProcesses(closedIds, stillOpen);
            if (ended > 0)
                RemoteLog.Info("sessions", "processes of closed shelves ended",
                    new { shelves = closedIds, ended });
        }
        catch (Exception ex)
        {
            RemoteLog.Error("sessions", "processes of closed shelves not swept",
                new { shelves = closedIds, error = ex.Message });
        }
    }

    private bool Relock()
    {
        if (enforcer.Apply(OpenShelves()))
        {
            shelvesDegraded = false;
            return true;
        }
        // The open shelves could not be applied: the device is locked down instead (one retry).
        // If that succeeds while sessions are still open, the shelves are degraded and the
        // Tick retry loop tries to switch them on again.
        if (!enforcer.LockDown() && !enforcer.LockDown())
            return false;
        // With no sessions left, a lock-down is the wanted state and nothing counts as degraded.
        shelvesDegraded = sessions.Count > 0;
        if (shelvesDegraded)
            RemoteLog.Error("sessions", "paid shelves not switched on — device locked down, retrying",
                new { shelves = OpenShelves() });
        return true;
    }

    private StarSessionAck Refuse(string sessionId, string error, DateTimeOffset now)
    {
        // A refusal is stored like any outcome, so a replay of the same id gets the same error
        // even after the cause clears. Expiry is null because nothing was granted.
        Remember(new EndedStarSession(sessionId, "error", error, null, now));
        TryPersist();
        return Error(sessionId, error);
    }

    private void Remember(EndedStarSession e)
    {
        ended[e.SessionId] = e;
        PruneEnded(e.EndedAt);
    }

    private void PruneEnded(DateTimeOffset now)
    {
        foreach (var id in ended.Values.Where(e => now - e.EndedAt > EndedRetention)
                                       .Select(static e => e.SessionId).ToArray())
            ended.Remove(id);
        // Age is applied first, then the count cap drops the oldest by EndedAt. Example: 2003
        // records left after aging lose their 3 oldest.
        if (ended.Count <= MaxEnded) return;
        foreach (var id in ended.Values.OrderBy(e => e.EndedAt)
                                       .Take(ended.Count - MaxEnded)
                                       .Select(static e => e.SessionId).ToArray())
            ended.Remove(id);
    }

    private void SetRelockPending(bool pending)
    {
        // The flag is written only on a change. The in-memory flag is set even when the save
        // fails, so the stored flag may lag until the next change.
        if (relockPending == pending) return;
        relockPending = pending;
        try { store.SaveRelockPending(pending); }
        catch (Exception ex)
        {
            RemoteLog.Error("sessions", "re-lock flag not writable", new { pending, error = ex.Message });
        }
    }

    private string[] OpenShelves()
        => sessions.Values.Select(static s => s.ShelfId).Distinct(StringComparer.Ordinal)
           .OrderBy(static s => s, StringComparer.Ordinal).ToArray();

    /// <remarks>Terminal records are stored before active rows: a crash between the two
    /// sub-saves must leave at worst a live leftover row, never a vanished terminal verdict.</remarks>
    private void Persist()
    {
        store.SaveEnded(ended.Values.OrderBy(e => e.EndedAt).ThenBy(static e => e.SessionId,
            StringComparer.Ordinal).ToArray());
        store.Save(sessions.Values.OrderBy(static s => s.SessionId, StringComparer.Ordinal).ToArray());
    }

    private void TryPersist()
    {
        try { Persist(); stateDirty = false; }
        catch (Exception ex)
        {
            stateDirty = true;
            RemoteLog.Error("sessions", "session state not writable", new { error = ex.Message });
        }
    }

    private static StarSessionAck Error(string sessionId, string error)
        => new(sessionId, "error", error, null);
}
