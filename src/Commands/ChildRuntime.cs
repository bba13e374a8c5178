using ValbeLor.Inventory;
using ValbeLor.Sessions;
using ValbeLor.Wdac;
using ProcessPipes;

namespace ValbeLor.Commands;

/// <summary>
/// The per-child WDAC shelf machinery, in a ProgramData store the agent can write:
/// inventory → compile → CI Tool refresh, driven by an inventory change and a slow
/// periodic tick. The active shelf is seeded from a base the activation helper signs.
/// </summary>
public sealed class ChildRuntime
{
    /// <summary>
    /// The 5 s clock drives sessions, policy and block checks. The 1 s guard loop runs on its own
    /// period, so a short-lived session cannot slip between clock ticks.
    /// </summary>
    private static readonly TimeSpan ClockPeriod = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan GuardPeriod = TimeSpan.FromSeconds(1);
    private readonly Func<AgentConfig> cfg;
    private readonly ChildProcessTracker tracker = new();
    private readonly WdacShelfService wdac;
    private readonly InventoryService inventory;
    /// <summary>
    /// planSync covers both BuildPlan and the read of planBuild, so a waiter always gets the task
    /// assigned by the latest build.
    /// </summary>
    private readonly object planSync = new();
    /// <summary>
    /// This starts out completed, so a wait made before any build returns true at once.
    /// </summary>
    private Task planBuild = Task.CompletedTask;
    private readonly ChildSessionGuard guard;
    private readonly UnprotectedSessionGuard processGuard;
    /// <summary>
    /// guardSync serializes every processGuard call: the guard loop, process-start events,
    /// BecameUnprotected runs and the fail-closed sweep.
    /// </summary>
    private readonly object guardSync = new();
    private readonly ProcessStartWatcher? startWatcher;
    private readonly ClosedAppCloser closer;
    private readonly UpdateGate? updates;

    public InventoryService Inventory => inventory;

    /// <param name="forceUpdate">Installs the newest release now; the SSE "update now" signal.</param>
    /// <param name="wakePoller">Wakes the long-poll loop (the SSE "wake" signal).</param>
    /// <param name="updates">Quiet-hour gate for automatic updates; null means always updated.</param>
    public ChildRuntime(Func<AgentConfig> cfg, Func<CancellationToken, Task> forceUpdate, Action wakePoller, UpdateGate? updates = null)
    {
        this.cfg = cfg;
        this.updates = updates;
        // The directory is created before the stores below take paths under it.
        var stateRoot = ProtectedStore.StateRoot;
        ProtectedStore.EnsureDirectory(stateRoot);

        Policy = new ChildPolicy(new FileDevicePolicyStore(FileDevicePolicyStore.DefaultPath));
        var ci = new CiToolRunner();
        wdac = new WdacShelfService(
            new XmlWdacCompiler(), ci, ProtectedStore.Root,
            // A child logged on → never touch the active policy. Enumerated sessions,
            // not the interactive SID: a connected session is a user.
            childSignedIn: () => ChildSessions.Enumerate().Count > 0,
            // Seed the active policy from a StarHelper-signed base.
            activateBase: new BaseActivator(ci.UpdatePolicy).Activate);

        var sweeper = new ShelfProcessSweeper(
            () => wdac.Plan,
            new WindowsProcessTable(),
            () => ChildSessions.Enumerate().Select(s => s.SessionId).ToHashSet());
        // Process-start events catch a launcher's brief grandchild between the 5 s
        // sweeps; creation-hooked jobs adopt every process a session creates.
        try { startWatcher = new ProcessStartWatcher(OnProcessStarted); }
        catch (Exception ex) { RemoteLog.Error("guard", "process start watcher unavailable — poll only", ("error", ex.Message)); }
        // Each session gets a fresh JobObject, registered with the start watcher when one exists.
        Sessions = new StarSessionManager(wdac, new FileStarSessionStore(Path.Combine(stateRoot, "star-sessions.json")),
            () => startWatcher?.Watch(new JobObject()) ?? new JobObject(),
            sweeper);
        // The inventory cache lives under the agent's ProgramData base — the same
        // place the rest of the machine-local state does.
        var inventoryDir = Path.Combine(stateRoot, "inventory");

        inventory = new InventoryService(inventoryDir, new WindowsInventorySource(), LoadCatalog())
        {
            // Parent intent the child's inventory must carry.
            ServerPolicy = ServerAppPolicyStore.Default.Load,
        };

        var actions = Actions = new WindowsDeviceActions(
            cfg, tracker, executablePathOf: ExecutablePathOf, RebuildPlan, forceUpdate);

        Executor = new CommandExecutor(
            deviceId: () => cfg().DeviceId,
            policy: Policy,
            sessions: Sessions,
            actions: actions,
            clock: () => DateTimeOffset.UtcNow,
            enforcing: Enforcing,
            // An acked command must survive a restart. The updates feature can also
            // defer a force-update until a quiet hour.
            ackStore: new FileCommandAckStore(FileCommandAckStore.DefaultPath),
            updates: updates);

        guard = new ChildSessionGuard(Policy, actions, Enforcing);
        // This is null when no account is classified as child, so the guard and closer have no
        // inventory to judge by.
        Func<InventorySnapshot?> localInventory = () => ChildSid() is { } sid ? inventory.LoadCached(sid) : null;
        // The policy decides at the current time, told whether any active session's shelf holds
        // the app.
        Func<InventoryApp, bool> policyAllows = app =>
            Policy.Evaluate(app, Sessions.Active.Any(s => wdac.ShelfContains(s.ShelfId, app.AppId)),
                DateTimeOffset.UtcNow).Allowed;
        var childProcesses = new WindowsProcessTable();
        Func<IReadOnlySet<int>> childSessionIds = () => ChildSessions.Enumerate().Select(s => s.SessionId).ToHashSet();
        processGuard = new UnprotectedSessionGuard(
            localInventory, policyAllows, childProcesses, childSessionIds,
            unprotected: () => ProtectionState.Unprotected,
            kioskActive: () => ShellBootstrap.KioskEnabled(),
            // A process the shell recently activated stays.
            agentShellActivation: ShellActivations.IsRecent,
            // The spawn hook fires before Windows applies restricted attributes — the
            // one moment to stop a shell-spawned process from ever becoming restricted.
            adopt: startWatcher is { } w ? w.Adopt : null);
        // A loss of protection triggers a guard run at once instead of waiting up to a second for
        // the loop. It runs off the event's thread and is still serialized by guardSync.
        ProtectionState.BecameUnprotected += () =>
        {
            if (Enforcing())
                _ = Task.Run(RunGuard);
        };
        Pipe = new ChildPipeHandlers(Policy, Sessions, wdac, inventory, inventoryDir, tracker, wakePoller, RebuildPlan,
            clock: () => DateTimeOffset.UtcNow,
            // The service adopts (restricts) shell-spawned processes, which the session's
            // own narrow token cannot open.
            watchLaunch: startWatcher is { } starter ? starter.Adopt : null)
        {
            Updates = updates,
        };
        closer = new ClosedAppCloser(localInventory, Policy.ClosedByParent,
            appId => Sessions.Active.Any(s => wdac.ShelfContains(s.ShelfId, appId)),
            new WindowsProcessTable(),
            () => ChildSessions.Enumerate().Select(s => s.SessionId).ToHashSet());
        // The "your program will close soon" notices, computed on the child.
        Pipe.Notices = now => Enforcing()
            ? closer.Notices(now)
            : [];
    }

    public ChildPolicy Policy { get; }
    /// <summary>The device actions of the commands and the clock's guard; they stop the apps the pipe launched.</summary>
    public WindowsDeviceActions Actions { get; }
    public StarSessionManager Sessions { get; }
    public CommandExecutor Executor { get; }
    public ChildPipeHandlers Pipe { get; }

    private void RunGuard()
    {
        // One asynchronous event can overlap the timer; policy and the per-process
        // protected check must observe the same process table.
        lock (guardSync)
            processGuard.Tick();
    }

    private void OnProcessStarted(int processId)
    {
        if (!Enforcing())
            return;
        lock (guardSync)
            processGuard.CheckStarted(processId);
    }

    /// <summary>
    /// Called once the first policy has been built. A process-start event can land in
    /// the startup window before that build, which the guard must not act on. This
    /// closes that window with a sweep that IS fail-closed: a process that started
    /// before the policy existed has had no chance to be protected.
    /// </summary>
    public void SweepAfterPolicyArrived()
    {
        if (!Enforcing())
            return;
        bool ended;
        lock (guardSync)
            ended = processGuard.SweepFailClosed();
        if (ended)
            RemoteLog.Warn("guard", "programs started before the policy were ended", null);
    }

    /// <summary>
    /// Any other mode, including null, turns off session ticks, the guard, the closer and reapply.
    /// Policy ticks and plan builds still run.
    /// </summary>
    private bool Enforcing() => string.Equals(cfg().Mode, "enforce", StringComparison.OrdinalIgnoreCase);

    public void Start()
    {
        SessionLaunch.TryEnableSeTcb("sessions");
        // The plan is built before sessions are restored, so Restore runs after a plan has been
        // set whenever one could be built.
        BuildPlan();
        if (Enforcing())
            Sessions.Restore(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Waits for the initial inventory→plan build. Bounded so a wedged build cannot
    /// run past the deadline. True only when the build finished, whatever its outcome.
    /// </summary>
    public bool WaitForPlanBuild(TimeSpan timeout)
    {
        Task building;
        lock (planSync)
            building = planBuild;
        // Catching AggregateException turns a faulted or cancelled build into true. The wait
        // reports completion, not success.
        try { return building.Wait(timeout); }
        catch (AggregateException) { return true; }
    }

    /// <summary>The second, independent enforcement mechanism: once a second it goes
    /// through the child's process table and ends any non-child process not approved
    /// for execution, then lets the closed-app closer run. Deliberately not inside
    /// RunClockAsync's 5-second loop — a whole session can live and die inside 5 seconds.</summary>
    private async Task RunGuardLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A connected child session proves this device is in child use.
                if (Enforcing() && ChildSessions.Enumerate().Count > 0)
                    RunGuard();
            }
            catch (Exception ex)
            {
                RemoteLog.Error("guard", "process check failed", ("error", ex.Message));
            }

            try
            {
                if (Enforcing())
                    closer.Tick(DateTimeOffset.UtcNow);
            }
            catch (Exception ex)
            {
                RemoteLog.Error("closer", "closed program check failed", ("error", ex.Message));
            }

            try { await Task.Delay(GuardPeriod, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    public async Task RunClockAsync(CancellationToken ct)
    {
        // The guard loop is not awaited and shares the token, so it stops together with the clock
        // loop. It catches its own failures step by step.
        _ = RunGuardLoopAsync(ct);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                if (Enforcing())
                    Sessions.Tick(now);
                // Session presence is read once per tick, so the policy, the block guard and
                // ProtectionState all see the same value.
                var active = ChildSessions.Enumerate().Count > 0;
                // A true return triggers a shelf rebuild, and a reapply when enforcing.
                if (Policy.Tick(now, active))
                    RebuildPlan();
                guard.Tick(now, active);
                // ProtectionState feeds the heartbeat's report; the quiet-hour gate
                // releases held installs.
                ProtectionState.ObserveChildSessions(active);
                updates?.Tick();
            }
            catch (Exception ex)
            {
                RemoteLog.Error("policy", "child clock tick failed", ("error", ex.Message));
            }
            // Cancellation during the delay ends the loop quietly instead of throwing out of the
            // hosted task.
            try { await Task.Delay(ClockPeriod, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Rebuilds the shelf plan and, when enforcing, re-applies every active star
    /// session against it.</summary>
    public void RebuildPlan()
    {
        // When no plan is built (no child account, empty inventory or a failure), active sessions
        // stay as they were applied.
        if (!BuildPlan())
            return;
        if (Enforcing())
            _ = Task.Run(() => Sessions.Reapply(DateTimeOffset.UtcNow));
    }

    private bool BuildPlan()
    {
        // The initial boot build and a later rebuild can run concurrently. Under
        // a lock, each build snapshots its own plan and signs it itself.
        lock (planSync)
        {
            try
            {
                var sid = ChildSid();
                // Without a designated child there is no plan, and the false return skips any
                // reapply.
                if (sid is null) return false;
                var snapshot = inventory.LoadCached(sid);
                // An empty inventory keeps the existing plan instead of replacing it with one that
                // holds nothing.
                if (snapshot.Apps.Count == 0) return false;
                // Overrides are resolved against the time of this build, so a later rebuild can
                // give a different result.
                snapshot = ChildPolicy.ApplyOverrides(snapshot, Policy.Overrides, DateTimeOffset.UtcNow);
                // planBuild is replaced under planSync, so WaitForPlanBuild waits on the newest
                // build.
                planBuild = wdac.SetPlan(WdacPlanner.Plan(snapshot, []));
                return true;
            }
            catch (Exception ex)
            {
                RemoteLog.Error("wdac", "shelf plan build failed", ("error", ex.Message));
                return false;
            }
        }
    }

    private string? ExecutablePathOf(string appId)
    {
        var sid = ChildSid();
        // This is null when no child is designated or the app is absent from the cached inventory.
        // On duplicate app IDs the first match wins.
        return sid is null ? null : inventory.LoadCached(sid).Apps.FirstOrDefault(a => a.AppId == appId)?.ExecutablePath;
    }

    public string? ActiveChildSid => ChildSid();

    // The child whose shelf we enforce is the account the trusted classification
    // store designates as child.
    private static string? ChildSid() =>
        AccountManager.LoadTrustedClassifications()?.FirstOrDefault(a => a.Role == AccountRole.Child)?.Sid;

    private static InventoryCatalog LoadCatalog() => LoadCatalog(
        Path.Combine(AppContext.BaseDirectory, "policy", "default-catalog.json"),
        ServerContact.Default.Since);

    /// <summary>
    /// Builds the child's effective catalog. If the shipped file cannot be read the
    /// child must keep blocking everything rather than dying — an empty catalog parses
    /// as default-blocked with no rules.
    /// </summary>
    internal static InventoryCatalog LoadCatalog(string path, Func<DateTimeOffset?>? serverContact = null)
    {
        try
        {
            return InventoryCatalog.Load(path, serverContact);
        }
        catch (Exception ex)
        {
            RemoteLog.Error("inventory", "catalog unavailable — every app blocked", ("path", path), ("error", ex.Message));
            // The fallback has a "blocked" default and no rules, so every app is blocked instead
            // of the agent failing at startup.
            return new InventoryCatalog(new CatalogDocument(1, "blocked", []), serverContact: null);
        }
    }
}
