using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ValbeLor.Commands;
using ValbeLor.Inventory;
using ValbeLor.Pairing;
using ValbeLor.Wdac;

namespace ValbeLor;

/// <summary>The agent's start: the Windows service <c>ValbeLor</c>, and a console program off Windows.</summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = "ValbeLor");
        builder.Logging.AddProvider(new FileLoggerProvider());
        builder.Services.AddHostedService<AgentService>();
        using var host = builder.Build();
        RemoteLog.Logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("ValbeLor");
        RemoteLog.Info("agent", "starting", new { version = AgentInfo.Version, switches = FileLog.SwitchNames(args) });
        try { await host.RunAsync(); }
        finally { FileLog.Close(); }
    }
}

/// <summary>The hosted service: the five parts of <see cref="StartupOrder"/>, created and set going in its order.</summary>
internal sealed class AgentService : BackgroundService
{
    /// <summary>How long the protection pass waits for the first inventory→plan build.</summary>
    private static readonly TimeSpan PlanBuildWait = TimeSpan.FromMinutes(2);

    private readonly Func<AgentConfig> cfg = () => AgentConfig.Current;
    private ChildRuntime? runtime;
    private PcPairingService? pairing;
    private BackendClient? backend;
    private BackendPulse? pulse;
    private UpdateGate? updates;
    private InventoryUploader? uploader;
    private SelfUpdate? selfUpdate;

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // The host's start returns before the parts start.
        await Task.Yield();
        var pass = StartupOrder.Run(
            startPipe: () => _ = Run("pipe", new ConsolePipe(() => runtime?.Pipe, () => pairing).RunAsync(stop)),
            startBackend: () => StartBackend(stop),
            startEnforcement: StartEnforcement,
            startClock: () => _ = Run("clock", runtime!.RunClockAsync(stop)),
            startProtectionPass: () => Task.Run(() => ProtectionPass(runtime!, cfg), stop));
        await Run("protection pass", pass);
        try { await Task.Delay(Timeout.Infinite, stop); }
        catch (OperationCanceledException) { }
    }

    private void StartBackend(CancellationToken stop)
    {
        backend = new BackendClient(cfg);
        pulse = new BackendPulse(cfg, backend, () => runtime?.Executor, () => runtime?.ActiveChildSid, () => updates, () => uploader, () => selfUpdate,
            rebuildPlan: () => runtime?.RebuildPlan());
        var store = new PairingStore();
        pairing = new PcPairingService(new HttpPairingTransport(), store, cfg,
            needed: () => !cfg().HasDeviceCredential,
            accounts: () => PairingAccountList.From(AccountManager.TryEnumerateOrLastKnown().Accounts,
                AccountManager.LoadTrustedClassifications()),
            clock: () => DateTimeOffset.UtcNow,
            approved: () => BackendPulse.TakeApproval(pairing!, cfg));
        RemoteLog.Info("agent", "backend part started", new { routes = PairingRoutes.For(cfg()).Count, paired = cfg().HasDeviceCredential });
        _ = Run("pairing", pairing.RunAsync(stop));
        _ = Run("pulse", pulse.RunAsync(stop));
    }

    private void StartEnforcement()
    {
        var host = new WindowsChildSessionHost();
        updates = new UpdateGate(new FilePendingUpdateStore(FilePendingUpdateStore.DefaultPath), () => DateTimeOffset.UtcNow,
            () => ChildSessions.Enumerate().Select(s => s.SessionId).ToArray(),
            WdacPolicyBuilder.IsStrictDeployed, host.Logoff);
        selfUpdate = new SelfUpdate(backend!, updates);
        updates.InstallRequested = selfUpdate.Install;
        runtime = new ChildRuntime(cfg, forceUpdate: selfUpdate.CheckNowAsync, wakePoller: pulse!.Wake, updates);
        runtime.Pipe.AssignedChild = backend.AssignedChildAsync;
        runtime.Pipe.ClaimChild = backend.ClaimChildAsync;
        uploader = new InventoryUploader(runtime.Inventory, new BackendInventoryClient(() => backend));
        runtime.Start();
        TamperGuard.LockChild = reason => runtime.Actions.BlockChildSessions(reason);
        RemoteLog.Info("agent", "enforcement started", new { mode = cfg().Mode, child = runtime.ActiveChildSid is not null });
    }

    /// <summary>
    /// What the agent checks and deploys once everything else runs: tamper, the strict base for a
    /// classified child and the sign-in an update suspended, the first plan, the recovery and safe-boot locks, the kiosk shell and the
    /// public status.
    /// </summary>
    internal static void ProtectionPass(ChildRuntime runtime, Func<AgentConfig> cfg)
    {
        var enforcing = string.Equals(cfg().Mode, "enforce", StringComparison.OrdinalIgnoreCase);
        var child = runtime.ActiveChildSid;
        WdacBuildReport.Start();
        TamperGuard.CheckAtStart();
        var protectedNow = !enforcing || child is null;
        if (WdacPolicyBuilder.EnsureCurrent() && enforcing && child is not null)
        {
            protectedNow = WdacPolicyBuilder.DeployStrict(out var reason, out var inventoryBase);
            ProtectionState.ChildPolicyDeployed(protectedNow, child, reason, inventoryBase);
        }
        // A sign-in suspended for an update comes back once the strict base holds again.
        if (protectedNow) AutologonSuspension.Resume();
        if (runtime.WaitForPlanBuild(PlanBuildWait))
            runtime.SweepAfterPolicyArrived();
        ProtectionState.BuildFinished();
        if (enforcing && child is not null)
        {
            RecoveryEnvironment.EnsureDisabled();
            SafeBootRegistration.Ensure(true);
        }
        ShellBootstrap.ReconcileIfKioskChanged(runtime.Policy.Kiosk);
        PublicStatus.Publish(cfg());
        if (!enforcing) ProtectionState.EnforcementOff();
        RemoteLog.Info("agent", "protection pass done", new { state = ProtectionState.State, enforcing, child = child is not null });
    }

    /// <summary>A part's task: its failure is logged, never lost.</summary>
    private static async Task Run(string part, Task task)
    {
        RemoteLog.Info("agent", part + " started");
        try { await task; }
        catch (OperationCanceledException) { }
        catch (Exception e) { RemoteLog.Error("agent", part + " failed", new { error = e.Message }); }
    }
}
