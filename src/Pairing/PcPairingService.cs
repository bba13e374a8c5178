using ValbeLor.Net;

namespace ValbeLor.Pairing;

/// <summary>
/// Pairs the PC with the family account. The agent opens a pairing with a code, the local page shows the code
/// and the parents' app accepts it; the agent waits by polling the status.
/// </summary>
public sealed class PcPairingService
{
    /// <summary>With the page open, the acceptance shows up within a few seconds.</summary>
    public static readonly TimeSpan FastPoll = TimeSpan.FromSeconds(5);
    /// <summary>With nobody watching the page: polls less often, but does not stop.</summary>
    public static readonly TimeSpan SlowPoll = TimeSpan.FromSeconds(30);
    /// <summary>A page opened less than this long ago counts as "the window is watching".</summary>
    public static readonly TimeSpan ShownWindow = TimeSpan.FromSeconds(30);
    /// <summary>Past expiresAt, the pair is still good for the poll — an acceptance at the last moment is still found.</summary>
    public static readonly TimeSpan ExpiredGrace = TimeSpan.FromMinutes(2);
    /// <summary>Automatic opening at most this often: an expired code alone must not turn into a loop.</summary>
    public static readonly TimeSpan MinCreateInterval = TimeSpan.FromSeconds(20);
    /// <summary>Cap on openings per hour.</summary>
    public const int MaxCreatesPerHour = 6;
    /// <summary>After a 429, the agent stops opening for this long.</summary>
    public static readonly TimeSpan RateLimitBackoff = TimeSpan.FromMinutes(5);
    /// <summary>Consecutive polls without an answer before another backend entry point is looked for.</summary>
    public const int PollMissesBeforeSwitch = 2;
    /// <summary>How long a route that failed stays last.</summary>
    internal static readonly TimeSpan SuspectHold = TimeSpan.FromMinutes(10);

    private readonly IPairingTransport _transport;
    private readonly PairingStore _store;
    private readonly Func<AgentConfig> _cfg;
    private readonly Func<bool> _needed;
    private readonly Func<bool> _childMayPair;
    private readonly Func<IReadOnlyList<PairingAccount>> _accounts;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action _approved;

    private readonly object _gate = new();
    private readonly SemaphoreSlim _tick = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0, 1);

    private readonly Queue<DateTimeOffset> _creates = new();
    private DateTimeOffset _lastAsked = DateTimeOffset.MinValue;
    private DateTimeOffset _lastCreate = DateTimeOffset.MinValue;
    private DateTimeOffset _backoffUntil = DateTimeOffset.MinValue;

    // The last place that did not answer, with when that expires. It means "not now", not "never": the
    // route comes back by itself when the time passes, and the TTL does not survive a restart — a PC that
    // shut down in the middle of the penalty must not wake up without a route.
    private readonly Dictionary<string, DateTimeOffset> _createSuspect = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _pollFailed = new(StringComparer.OrdinalIgnoreCase);

    private PairingRecord? _record;
    private bool _createWanted;
    private bool _refreshWanted;
    private string? _error;

    /// <summary>Consecutive polls without an answer.</summary>
    private int _pollMisses;

    /// <summary>Cap on the parallel probes of RankAsync.</summary>
    internal TimeSpan ProbeDeadline { get; init; } = TimeSpan.FromSeconds(12);

    /// <summary>How long the winner waits for the probes ahead of it that are still pending.</summary>
    internal TimeSpan PreferenceGrace { get; init; } = TimeSpan.FromMilliseconds(300);

    /// <summary>Cap on one whole opening, across all routes.</summary>
    internal TimeSpan OverallDeadline { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Floor for each POST when the time left is shared among the routes.</summary>
    internal TimeSpan MinPostBudget { get; init; } = TimeSpan.FromSeconds(7);

    public PcPairingService(IPairingTransport transport, PairingStore store,
        Func<AgentConfig> cfg, Func<bool> needed, Func<IReadOnlyList<PairingAccount>> accounts,
        Func<DateTimeOffset> clock, Action approved, Func<bool>? childMayPair = null)
    {
        _transport = transport;
        _store = store;
        _cfg = cfg;
        _needed = needed;
        // Without a rule from the caller, every caller may open a pairing.
        _childMayPair = childMayPair ?? (() => true);
        _accounts = accounts;
        _clock = clock;
        _approved = approved;
        // A pairing saved on disk is picked up at start, so a restart keeps the same code and
        // secret.
        _record = store.Load();
    }

    /// <summary>Snapshot for the window; calling it marks the page as open (fast poll).</summary>
    public object PipeState(bool refresh, bool privileged = false)
    {
        var now = _clock();
        lock (_gate)
        {
            // With no pairing needed, the window sees the PC as approved.
            // Without a privileged call and without permission for the child to pair, only the parent at the PC opens one.
            if (!_needed() && _record?.Approved == null) return new { installed = true, pairingState = "approved", code = (string?)null, expiresAt = (DateTimeOffset?)null, error = (string?)null };
            if (!privileged && !_childMayPair()) return new { installed = true, pairingState = "none", code = (string?)null, expiresAt = (DateTimeOffset?)null, error = "parent_at_pc" };
            _lastAsked = now;
            if (_record == null) _createWanted = true;
            else if (refresh && _record.Approved == null && (privileged || !(now < _record.ExpiresAt))) _refreshWanted = true;
        }
        // Wake runs outside the lock. The snapshot is taken after it, so it shows the state
        // without this tick's result.
        Wake();
        lock (_gate) return Snapshot(now);
    }

    private object Snapshot(DateTimeOffset now)
    {
        var record = _record;
        // The code and expiry are shown only while waiting. The error is shown only with no pair
        // or an expired one.
        string state = record is null ? "none"
            : record.Approved is not null ? "approved"
            : now >= record.ExpiresAt ? "expired" : "waiting";
        return new
        {
            installed = true,
            pairingState = state,
            code = state == "waiting" ? record!.Code : null,
            expiresAt = state == "waiting" ? (DateTimeOffset?)record!.ExpiresAt : null,
            error = state == "none" || state == "expired" ? _error : null,
        };
    }

    /// <summary>The approved pair, for the Service to use — null when none is ready to use (only the data; the exchange is the Service's).</summary>
    public PairingRecord? TakeApproved()
    {
        lock (_gate)
            return _record?.Approved is not null ? _record : null;
    }

    /// <summary>Finished (used or abandoned).</summary>
    public void Complete()
    {
        lock (_gate)
        {
            _record = null;
            _createWanted = _refreshWanted = false;
            _error = null;
        }
        // The file is deleted after the lock is released, so file I/O never holds _gate.
        _store.Delete();
    }

    private void Wake()
    {
        // The semaphore holds at most one release, so many wakes before the loop runs collapse
        // into one.
        try { _wake.Release(); } catch (SemaphoreFullException) { /* ja acordado */ }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await TickAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { RemoteLog.Warn("pairing", "pairing step failed", new { error = ex.Message }); }

            TimeSpan wait;
            // Polling is fast only while the page asked within the last ShownWindow. Otherwise it
            // waits up to SlowPoll, or less if Wake is called.
            lock (_gate) wait = _clock() - _lastAsked < ShownWindow ? FastPoll : SlowPoll;
            try { await _wake.WaitAsync(wait, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal async Task TickAsync(CancellationToken ct)
    {
        // Serializes ticks, so a creation and a poll never run at the same time.
        await _tick.WaitAsync(ct);
        try
        {
            PairingRecord? record; bool create, refresh;
            lock (_gate)
            {
                record = _record;
                // A creation is only acted on with no record, and a refresh only with one, so
                // stale flags from before a Complete are ignored.
                create = _createWanted && record is null;
                refresh = _refreshWanted && record is not null;
            }

            if (record?.Approved is not null)
            {
                // _approved is called on every tick until the Service calls Complete.
                _approved();
                return;
            }

            // Outside the rollout no pairing leftovers stay on the PC.
            if (!_needed())
            {
                if (record is not null) Complete();
                return;
            }

            var now = _clock();

            if (create || refresh)
            {
                // The poll waits for the next tick after any creation attempt.
                await CreateAsync(record, refresh, now, ct);
                return;
            }

            // Polling continues ExpiredGrace past expiry. After that the record stays expired
            // until a refresh replaces it.
            if (record is not null && !(now >= record.ExpiresAt + ExpiredGrace))
                await PollAsync(record, ct);
        }
        finally { _tick.Release(); }
    }

    /// <summary>Cap on openings, together with the 429 backoff.</summary>
    private bool MayCreate(DateTimeOffset now)
    {
        // Example: with 6 openings in the last hour, no new opening happens until the oldest is
        // more than an hour old.
        if (now < _backoffUntil) return false;
        if (now - _lastCreate < MinCreateInterval) return false;
        while (_creates.Count > 0 && now - _creates.Peek() > TimeSpan.FromHours(1)) _creates.Dequeue();
        return _creates.Count < MaxCreatesPerHour;
    }

    private async Task CreateAsync(PairingRecord? existing, bool refresh, DateTimeOffset now, CancellationToken ct)
    {
        if (!MayCreate(now))
        {
            // Outside a backoff the previous error stays as it is, so the page keeps showing the
            // last real failure.
            lock (_gate) _error = now < _backoffUntil ? "rate_limited" : _error;
            return;
        }
        // The opening counts against the limits before the call, so failed attempts use up the cap
        // too.
        _lastCreate = now;
        _creates.Enqueue(now);

        var cfg = _cfg();
        // Without an id in the config or in the stored record, each opening sends a new Guid.
        var deviceId = !string.IsNullOrWhiteSpace(cfg.DeviceId) ? cfg.DeviceId
            : !string.IsNullOrWhiteSpace(existing?.DeviceId) ? existing!.DeviceId!
            : Guid.NewGuid().ToString("D");
        IReadOnlyList<PairingAccount> accounts;
        try { accounts = _accounts(); }
        catch (Exception ex)
        {
            RemoteLog.Warn("pairing", "accounts not listed for the pairing", new { error = ex.Message });
            // A failure to list accounts does not stop the opening. It sends an empty list.
            accounts = Array.Empty<PairingAccount>();
        }

        var body = new Dictionary<string, object?>
        {
            ["device_id"] = deviceId,
            ["platform"] = "windows",
            ["agent_version"] = AgentInfo.Version,
            ["accounts"] = accounts,
            ["device_name"] = DeviceName(),
        };
        if (refresh) body["refresh"] = true;

        // A renewal goes through the sibling routes of the one that opened the pair; a new opening, through the configured ones.
        var bases = existing is not null && !string.IsNullOrEmpty(existing.BaseUrl)
            ? PairingRoutes.Siblings(existing.BaseUrl) : PairingRoutes.For(cfg);
        var started = System.Diagnostics.Stopwatch.StartNew();
        var traces = new List<RouteTrace>();
        var (ranked, _, candidates) = await RankAsync(bases, traces, ct);
        // The one that failed recently goes last.
        var order = ranked.Where(b => !Suspect(_createSuspect, b, now)).Concat(ranked.Where(b => Suspect(_createSuspect, b, now))).ToArray();

        // A creation runs with an existing record only when it is a renewal, so repeating it on
        // another route is allowed.
        var idempotent = existing is not null;
        for (var i = 0; i < order.Length; i++)
        {
            var baseUrl = order[i];
            var left = OverallDeadline - started.Elapsed;
            if (left <= TimeSpan.Zero)
            {
                // Routes left without time still go into the trace, so the log shows they were
                // never tried.
                traces.Add(new RouteTrace(Host(baseUrl), "not-tried-deadline", 0, Array.Empty<string>()));
                continue;
            }
            // A renewal may be repeated: what is left is shared among the remaining routes, with a floor.
            // A new opening uses all that is left.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Renewal example: 20s left with 3 reachable routes gives 20/3 ≈ 6.7s to the first
            // POST, which the 7s floor raises to 7s. The last reachable route gets everything that
            // remains. A new opening always gets all of what is left.
            budget.CancelAfter(idempotent ? PostBudget(left, i, candidates) : left);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            PairingReply<PairingCreated> create;
            try { create = await _transport.CreateAsync(baseUrl, body, existing?.PairingSecret, Credential(cfg), budget.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                create = new(PairingCallResult.Unavailable, null,
                    new RouteTrace(Host(baseUrl), "deadline", sw.ElapsedMilliseconds, Array.Empty<string>()));
            }
            if (create.Trace is { } ct_) traces.Add(ct_);
            var (result, body_) = create;

            // The other route is tried only if this one got as far as saying "no" on its side. A timeout after the POST
            // may already have opened it — repeating on another route would open a second pair and the agent would
            // silently keep the loser.
            if (result == PairingCallResult.Unavailable && !idempotent && !create.NotSent)
            {
                lock (_gate)
                {
                    _createSuspect[baseUrl] = now + SuspectHold;
                    _error = "backend_unavailable";
                }
                RemoteLog.Warn("pairing", "pairing not opened: no answer from " + Host(baseUrl)
                    + " — not repeated on another route (it may have been opened there) — " + string.Join("; ", traces),
                    new { host = Host(baseUrl), ms = started.ElapsedMilliseconds, preferDirect = NetModeMemory.Process.PreferDirect,
                        trace = traces.Select(t => t.ToString()).ToArray() });
                return;
            }

            switch (result)
            {
                // The reply already says approved, so the pairing is moved to the answering route
                // and the poll records the approval.
                case PairingCallResult.Ok when existing is not null && body_?.State == "approved":
                    // A renewal answered as already approved: the pair becomes Approved through the poll.
                    lock (_gate) { _refreshWanted = false; existing!.BaseUrl = baseUrl; }
                    await PollAsync(existing!, ct);
                    return;
                case PairingCallResult.Ok when body_?.PairingId?.Length > 0 && body_.Code?.Length > 0:
                {
                    // With no secret in the reply, the stored pair's secret holds if it is the same pairingId.
                    var secret = !string.IsNullOrEmpty(body_.PairingSecret) ? body_.PairingSecret!
                        : string.Equals(body_.PairingId, existing?.PairingId, StringComparison.Ordinal) ? existing!.PairingSecret : null;
                    if (string.IsNullOrEmpty(secret))
                    {
                        RemoteLog.Warn("pairing", "pairing answer without a secret", null);
                        lock (_gate) _error = "backend_unavailable";
                        return;
                    }

                    var fresh = new PairingRecord
                    {
                        BaseUrl = baseUrl, DeviceId = deviceId,
                        PairingId = body_.PairingId!, PairingSecret = secret,
                        Code = body_.Code!, ExpiresAt = body_.ExpiresAt,
                    };
                    // The record is saved before it is published in memory, so a code shown on the
                    // page also survives a restart.
                    _store.Save(fresh);
                    lock (_gate) { _record = fresh; _createWanted = _refreshWanted = false; _error = null; }
                    RemoteLog.Info("pairing",
                        refresh ? "pairing code renewed" : "pairing opened — waiting for a parent's phone",
                        new { pairingId = body_.PairingId, expiresAt = body_.ExpiresAt, accounts = accounts.Count,
                            host = new Uri(baseUrl).Host, ms = started.ElapsedMilliseconds,
                            attempts = traces.Select(t => t.ToString()).ToArray() });
                    return;
                }
                case PairingCallResult.Gone when existing is not null:
                    RemoteLog.Info("pairing", "pairing gone on the server — opening a new one", null);
                    lock (_gate) { _record = null; _refreshWanted = false; _createWanted = true; }
                    _store.Delete();
                    // Only the 20s interval is skipped. The hourly cap and the 429 backoff still
                    // apply to the new opening.
                    _lastCreate = DateTimeOffset.MinValue;   // nova abertura de imediato — a renovacao morreu no servidor
                    return;
                case PairingCallResult.RateLimited:
                    // A 429 on any route stops the whole attempt. The other routes are not tried.
                    _backoffUntil = now + RateLimitBackoff;
                    lock (_gate) _error = "rate_limited";
                    RemoteLog.Warn("pairing", "pairing refused: rate limited", new { host = new Uri(baseUrl).Host });
                    return;
                case PairingCallResult.Refused:
                    lock (_gate) _error = "refused";
                    RemoteLog.Warn("pairing", "pairing refused by the server", new { host = new Uri(baseUrl).Host });
                    return;
                // Unavailable outside the non-repeatable case, and Gone on a new opening: the next route is tried.
            }
        }

        lock (_gate) _error = "backend_unavailable";
        RemoteLog.Warn("pairing", "pairing not opened: no backend reachable — " + string.Join("; ", traces),
            new { routes = bases.Count, ms = started.ElapsedMilliseconds, preferDirect = NetModeMemory.Process.PreferDirect,
                trace = traces.Select(t => t.ToString()).ToArray() });
    }

    /// <summary>Time for each POST in a sequence with <paramref name="reachable"/> routes: a share among those not yet tried, with a floor.</summary>
    internal TimeSpan PostBudget(TimeSpan left, int index, int reachable)
    {
        // Routes past the reachable count leave remaining at 0, so they also get all of the time
        // left.
        var remaining = Math.Max(0, reachable - index - 1);
        if (remaining == 0) return left;
        var share = left / (remaining + 1);
        // The floor never exceeds what is left. With 5s left and a 7s floor, the POST gets 5s.
        return share < MinPostBudget ? (MinPostBudget < left ? MinPostBudget : left) : share;
    }

    private bool Suspect(Dictionary<string, DateTimeOffset> hold, string baseUrl, DateTimeOffset now)
    {
        lock (_gate)
            return hold.TryGetValue(baseUrl, out var until) && now < until;
    }

    private static string Host(string baseUrl) =>
        Uri.TryCreate(baseUrl, UriKind.Absolute, out var u) ? u.Host : "?";

    /// <summary>Proof of life for the routes: the saved order does not prove that a route works now.</summary>
    private async Task<(IReadOnlyList<string> Ranked, int Reachable, int Candidates)> RankAsync(
        IReadOnlyList<string> bases, List<RouteTrace> traces, CancellationToken ct, bool probeAlways = false)
    {
        // With a single candidate the ranking changes nothing, unless the probe is asked for.
        if (bases.Count == 0 || (bases.Count < 2 && !probeAlways)) return (bases, bases.Count, bases.Count);

        var pendingAtWin = new HashSet<int>();
        var replies = new PairingReply<object?>[bases.Count];
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cts.CancelAfter(ProbeDeadline);
            var probes = bases.Select(b => ProbeSafeAsync(b, cts.Token)).ToArray();
            var pending = new List<Task<PairingReply<object?>>>(probes);
            var first = -1;
            while (pending.Count > 0)
            {
                var done = await Task.WhenAny(pending);
                pending.Remove(done);
                // Only Ok wins the race. RateLimited and failures keep waiting for the other
                // probes.
                if (done.Result.Result == PairingCallResult.Ok) { first = Array.IndexOf(probes, done); break; }
            }
            // Routes ahead of the winner that are still pending get a short grace.
            if (first > 0)
            {
                var window = probes.Take(first).Where(p => !p.IsCompleted).ToArray();
                if (window.Length > 0)
                    await Task.WhenAny(Task.WhenAll(window),
                        Task.Delay(PreferenceGrace, cts.Token).ContinueWith(_ => { }, TaskScheduler.Default));
            }
            // This is recorded only when there is a winner and the deadline did not end the race.
            // These routes become candidates ranked after the reachable ones.
            if (first >= 0 && !cts.IsCancellationRequested)
                for (var i = 0; i < probes.Length; i++) if (!probes[i].IsCompleted) pendingAtWin.Add(i);
            cts.Cancel();   // corte: quem falta termina como cancelado
            // ProbeSafeAsync turns cancellation and errors into Unavailable, so awaiting every
            // probe after the cut does not throw.
            for (var i = 0; i < probes.Length; i++) replies[i] = await probes[i];
        }

        // A cancelled caller also shows up as Unavailable probes, so it is checked here before
        // those replies are treated as results.
        ct.ThrowIfCancellationRequested();
        foreach (var r in replies) if (r.Trace is { } rt) traces.Add(rt with { Outcome = "probe " + rt.Outcome });

        var all = Enumerable.Range(0, bases.Count).ToArray();
        // The order is Ok, then RateLimited, then pending at the win, then the rest, each group in
        // input order. Example: for [A,B,C,D] with B Ok, A RateLimited, C pending and D failed,
        // the result is [B,A,C,D] with reachable 2 and candidates 3.
        var reachable = all.Where(i => replies[i].Result == PairingCallResult.Ok)
            .Concat(all.Where(i => replies[i].Result == PairingCallResult.RateLimited)).ToArray();
        var candidates = all.Where(i => pendingAtWin.Contains(i) && !reachable.Contains(i)).ToArray();
        var ranked = reachable.Concat(candidates);
        var order = ranked.Concat(all.Except(ranked)).Select(i => bases[i]).ToArray();
        return (order, reachable.Length, ranked.Count());
    }

    /// <summary>Probes one route; a failure or cancellation becomes Unavailable with the trace.</summary>
    private async Task<PairingReply<object?>> ProbeSafeAsync(string baseUrl, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { return await _transport.ProbeAsync(baseUrl, ct); }
        catch (OperationCanceledException) { return new(PairingCallResult.Unavailable, null, new RouteTrace(Host(baseUrl), "cancelled", sw.ElapsedMilliseconds, Array.Empty<string>())); }
        catch (Exception ex) { return new(PairingCallResult.Unavailable, null, new RouteTrace(Host(baseUrl), "error-" + ex.GetType().Name, sw.ElapsedMilliseconds, Array.Empty<string>())); }
    }

    /// <summary>
    /// Consecutive polls without an answer: the pair moves to another entry point of the same backend, if one answers.
    /// </summary>
    private async Task SwitchRouteAsync(PairingRecord record, RouteTrace? lastPoll, CancellationToken ct)
    {
        // The poll opens nothing: another entry point of the same backend finds the same pair.
        var from = record.BaseUrl;
        var now = _clock();
        var tail = PairingRoutes.Siblings(from).Skip(1).ToArray();
        var fresh = tail.Where(b => !Suspect(_pollFailed, b, now)).ToArray();
        var candidates = fresh.Length > 0 ? fresh : tail;   // all under suspicion: tried anyway
        var traces = new List<RouteTrace>();
        if (lastPoll is not null) traces.Add(lastPoll);
        if (candidates.Length == 0)
        {
            // This is logged only on the miss that reaches the threshold, not on every miss after
            // it.
            if (_pollMisses == PollMissesBeforeSwitch) RemoteLog.Warn("pairing", "pairing poll: backend not reachable — " + string.Join("; ", traces), new { host = Host(from), misses = _pollMisses });
            return;
        }

        // Always probed, even with a single candidate.
        var (ranked, reachable, _) = await RankAsync(candidates, traces, ct, probeAlways: true);
        // Only Ok and RateLimited routes count. A route still pending at the win is not chosen.
        var next = ranked.Take(reachable).FirstOrDefault();
        if (next is null)
        {
            // This is logged at the threshold and then every tenth miss.
            if (_pollMisses == PollMissesBeforeSwitch || _pollMisses % 10 == 0)
                RemoteLog.Warn("pairing", "pairing poll: no backend reachable — " + string.Join("; ", traces), new { host = Host(from), misses = _pollMisses, trace = traces.Select(t => t.ToString()).ToArray() });
            return;
        }

        lock (_gate)
        {
            if (!ReferenceEquals(_record, record)) return;   // the pair changed before this point (approved, abandoned)
            record.BaseUrl = next;
            // The route that stopped answering goes last for SuspectHold on later switches.
            _pollFailed[from] = now + SuspectHold;
        }
        _store.Save(record);   // without this the switch does not survive a restart
        _pollMisses = 0;
        RemoteLog.Info("pairing", "pairing moved to another entry point of the same backend", new { pairingId = record.PairingId, from = Host(from), to = Host(next), trace = traces.Select(t => t.ToString()).ToArray() });
    }

    private async Task PollAsync(PairingRecord record, CancellationToken ct)
    {
        var reply = await _transport.PollAsync(record.BaseUrl, record.PairingId, record.PairingSecret, ct);
        var (result, status) = reply;
        // Any answer other than Unavailable, RateLimited included, resets the miss count.
        if (result != PairingCallResult.Unavailable) _pollMisses = 0;
        switch (result)
        {
            case PairingCallResult.Gone:
            case PairingCallResult.Refused:
                RemoteLog.Warn("pairing", "pairing no longer valid on the server", new { record.PairingId, result = result.ToString() });
                Complete(); break;
            case PairingCallResult.RateLimited:
                break;
            case PairingCallResult.Ok when status is not null:
                if (status.State == "approved")
                {
                    // An approval without usable credentials ends the pairing instead of being
                    // kept.
                    if (!IsUsable(status, _cfg()))
                    {
                        RemoteLog.Error("pairing", "approval without usable credentials — a new pairing is needed", null);
                        Complete(); break;
                    }
                    // A pairing completed while this poll was in flight stays completed.
                    lock (_gate) { if (!ReferenceEquals(_record, record)) break; record.Approved = status; }
                    _store.Save(record);
                    RemoteLog.Info("pairing", "pairing approved by a parent", new { pairingId = record.PairingId, deviceAgentId = status.DeviceAgentId, familyId = status.FamilyId, assignment = !string.IsNullOrEmpty(status.Assignment?.Sid) });
                    _approved();
                }
                else if (status.State == "expired")
                    lock (_gate) { if (ReferenceEquals(_record, record)) record.ExpiresAt = record.ExpiresAt < _clock() ? record.ExpiresAt : _clock(); }
                else
                {
                    // The backend may change code and expiresAt during the wait: the new ones are kept,
                    // in memory and on disk.
                    if (status.Code is { Length: > 0 } c && c != record.Code || status.ExpiresAt is not null && status.ExpiresAt != record.ExpiresAt)
                    {
                        // The values are changed under the lock because Snapshot reads the record
                        // under the same lock.
                        lock (_gate) { record.Code = status.Code ?? record.Code; record.ExpiresAt = status.ExpiresAt ?? record.ExpiresAt; }
                        _store.Save(record);
                    }
                }
                break;
            default:
                // No answer (or an empty answer): counts as a failure and, repeated, switches the entry point.
                if (++_pollMisses >= PollMissesBeforeSwitch) await SwitchRouteAsync(record, reply.Trace, ct);
                break;
        }
    }

    private static string? Credential(AgentConfig cfg)
    {
        // The current credential comes first and then the previous one, each as id.secret. With
        // neither, the call goes without a credential.
        if (cfg.HasDeviceCredential) return cfg.DeviceAgentId + "." + cfg.DeviceSecret;
        if (string.IsNullOrWhiteSpace(cfg.PreviousDeviceAgentId) || string.IsNullOrWhiteSpace(cfg.PreviousDeviceSecret)) return null;
        return cfg.PreviousDeviceAgentId + "." + cfg.PreviousDeviceSecret;
    }

    private static string? DeviceName()
    {
        try
        {
            var name = Environment.MachineName;
            // The name is sent cut to at most 64 characters. An empty name is sent as null.
            return string.IsNullOrWhiteSpace(name) ? null : name.Length > 64 ? name.Substring(0, 64) : name;
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// The id and the secret are always required. A refresh token is required only when the config
    /// has no backend.
    /// </summary>
    internal static bool IsUsable(PairingStatus s, AgentConfig cfg) =>
        !string.IsNullOrWhiteSpace(s.DeviceAgentId)
        && !string.IsNullOrWhiteSpace(s.DeviceSecret)
        && (!string.IsNullOrWhiteSpace(s.RefreshToken) || cfg.HasBackend);
}
