using ValbeLor.Commands;
using ValbeLor.Inventory;
using ValbeLor.Pairing;
using ValbeLor.Wdac;

namespace ValbeLor;

/// <summary>
/// The device's pulse to its backend, every <see cref="Period"/> and at once when woken: the
/// heartbeat carries the protection state, the update gate, the WDAC build report and the log
/// entries waiting; the parent's commands in its answer run through the executor and their acks
/// go back; the app policy in it is kept for the child, and a changed one rebuilds the plan; then the
/// update check and the inventory uploader run. Each pulse also publishes the public status.
/// </summary>
public sealed class BackendPulse
{
    public static readonly TimeSpan Period = TimeSpan.FromSeconds(15);

    private readonly Func<AgentConfig> cfg;
    private readonly BackendClient backend;
    private readonly Func<CommandExecutor?> executor;
    private readonly Func<string?> childSid;
    private readonly Func<UpdateGate?> updates;
    private readonly Func<InventoryUploader?> uploader;
    private readonly Func<SelfUpdate?> selfUpdate;
    private readonly ServerAppPolicyStore appPolicies;
    private readonly Action rebuildPlan;
    private readonly SemaphoreSlim wake = new(0, 1);

    public BackendPulse(Func<AgentConfig> cfg, BackendClient backend, Func<CommandExecutor?> executor,
        Func<string?> childSid, Func<UpdateGate?> updates, Func<InventoryUploader?> uploader, Func<SelfUpdate?> selfUpdate,
        ServerAppPolicyStore? appPolicies = null, Action? rebuildPlan = null)
    {
        this.cfg = cfg;
        this.backend = backend;
        this.executor = executor;
        this.childSid = childSid;
        this.updates = updates;
        this.uploader = uploader;
        this.selfUpdate = selfUpdate;
        this.appPolicies = appPolicies ?? ServerAppPolicyStore.Default;
        this.rebuildPlan = rebuildPlan ?? (() => { });
    }

    /// <summary>The "wake" signal: the next pulse goes now. Wakes before it runs collapse into one.</summary>
    public void Wake()
    {
        try { wake.Release(); } catch (SemaphoreFullException) { }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await PulseAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e) { RemoteLog.Warn("backend", "pulse failed", new { error = e.Message }); }
            try { await wake.WaitAsync(Period, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One pulse; nothing is sent while the device has no credential (the pairing runs then).</summary>
    internal async Task PulseAsync(CancellationToken ct)
    {
        var config = cfg();
        PublicStatus.Publish(config);
        if (!config.HasDeviceCredential || executor() is not { } run) return;
        var logs = RemoteLog.TakePending();
        var (state, error) = ProtectionState.Telemetry;
        BackendClient.HeartbeatAnswer answer;
        try
        {
            answer = await backend.HeartbeatAsync(new
            {
                device_id = config.DeviceId,
                agent_version = AgentInfo.Version,
                protection = new { state, error },
                enforcement_active = ProtectionState.EnforcementActiveTelemetry,
                update = updates()?.Telemetry(),
                wdac = WdacBuildReport.Telemetry,
                logs,
            }, ct);
        }
        catch (DeviceCredentialRejectedException e)
        {
            Unpair(e.AgentId);
            return;
        }
        catch
        {
            RemoteLog.PutBack(logs);
            throw;
        }
        ProtectionState.TelemetrySent();

        var acks = new List<CommandAck>();
        foreach (var command in answer.Commands ?? [])
            if (await run.ExecuteAsync(command, ct) is { } ack)
                acks.Add(ack);
        if (acks.Count > 0) await backend.PostCommandAcksAsync(acks, ct);

        if (answer.AppPolicy is { } policy && childSid() is { } sid)
        {
            try
            {
                if (appPolicies.Save(sid, policy)) rebuildPlan();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                RemoteLog.Warn("app_policy", "app policy not kept", new { error = e.Message });
            }
        }

        if (selfUpdate() is { } update)
        {
            try { await update.CheckAsync(forced: false, ct); }
            catch (Exception e) when (e is HttpRequestException or IOException or UnauthorizedAccessException)
            {
                RemoteLog.Warn("update", "update check failed", new { error = e.Message });
            }
        }

        if (uploader() is { } inventory)
        {
            var result = await inventory.TickAsync(config.DeviceId, ct);
            if (result.StartsWith("sent", StringComparison.Ordinal)) RemoteLog.Info("inventory", "inventory uploaded", new { result });
        }
    }

    /// <summary>
    /// The backend refused the credential: it becomes the previous pair, which the next pairing
    /// offers, and the device pairs again.
    /// </summary>
    private void Unpair(string? agentId)
    {
        var config = cfg();
        if (agentId is not null && agentId != config.DeviceAgentId) return;
        (config.PreviousDeviceAgentId, config.PreviousDeviceSecret) = (config.DeviceAgentId, config.DeviceSecret);
        (config.DeviceAgentId, config.DeviceSecret) = (null, null);
        config.Save();
        RemoteLog.Error("backend", "device credential refused — pairing again", new { agentId });
    }

    /// <summary>
    /// The pairing's approval: the credential goes into the settings (the old pair kept as the
    /// previous one), the assigned account is classified as the child, and the pairing completes.
    /// </summary>
    public static void TakeApproval(PcPairingService pairing, Func<AgentConfig> cfg)
    {
        if (pairing.TakeApproved() is not { Approved: { } status } record) return;
        var config = cfg();
        if (config.HasDeviceCredential)
            (config.PreviousDeviceAgentId, config.PreviousDeviceSecret) = (config.DeviceAgentId, config.DeviceSecret);
        (config.DeviceAgentId, config.DeviceSecret) = (status.DeviceAgentId, status.DeviceSecret);
        if (string.IsNullOrWhiteSpace(config.DeviceId) && record.DeviceId is { } deviceId) config.DeviceId = deviceId;
        config.Save();
        if (status.Assignment is { Sid.Length: > 0 } assigned)
        {
            var name = AccountManager.TryEnumerateOrLastKnown().Accounts.FirstOrDefault(a => a.Sid == assigned.Sid)?.Name ?? assigned.Sid;
            AccountManager.SetClassification(assigned.Sid, name, AccountRole.Child);
        }
        pairing.Complete();
        RemoteLog.Info("pairing", "device paired — credential saved", new { deviceAgentId = status.DeviceAgentId, child = status.Assignment?.Sid });
    }
}
