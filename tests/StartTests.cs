using System.Text.Json;
using ProcessPipes;
using ValbeLor.Commands;
using ValbeLor.Inventory;
using ValbeLor.Sessions;
using ValbeLor.Wdac;

namespace ValbeLor.Tests;

/// <summary>The console pipe's dispatch, the protection pass and the clock, as the start joins them.</summary>
public class StartTests
{
    private const string ChildSid = "S-1-5-21-100-200-300-1001";

    private sealed class FakeHost : IChildSessionHost
    {
        public List<string> Launched { get; } = [];
        public List<int> LoggedOff { get; } = [];
        public bool IsChild(string sid) => sid == ChildSid;

        public ChildProcessLauncher.LaunchResult Launch(int sessionId, string sid, string commandLine, Func<int, bool>? beforeResume = null)
        {
            Launched.Add(commandLine);
            return beforeResume?.Invoke(4242) == false ? new(0, "not_contained") : new(4242, null);
        }

        public void Logoff(int sessionId) => LoggedOff.Add(sessionId);
    }

    private sealed class PipeRig : IDisposable
    {
        public readonly TempDir Dir = new();
        public readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
        public readonly FakeHost Host = new();
        public readonly StarSessionManager Sessions;
        public readonly UpdateGate Updates;
        public readonly ChildPolicy Policy;
        public readonly ConsolePipe Pipe;

        public PipeRig()
        {
            var inventoryDir = Dir.File("inventory");
            Directory.CreateDirectory(inventoryDir);
            InventoryApp App(string id, string category) =>
                new(id, id, "/opt/games/" + id, null, null, new string('e', 64), "verified", category, null);
            File.WriteAllText(Path.Combine(inventoryDir, $"inventory-{ChildSid}.json"), JsonSerializer.Serialize(
                new InventorySnapshot(1, ChildSid, Now, [App("chess", "free"), App("poker", "blocked")]), InventoryJson.Options));
            var inventory = new InventoryService(inventoryDir, new NoApps(), new InventoryCatalog(new CatalogDocument(1, "blocked", [])));
            var enforcer = new AllShelvesOpen();
            Sessions = new StarSessionManager(enforcer, new FileStarSessionStore(Dir.File("sessions.json")), () => new JobObject());
            Updates = new UpdateGate(new MemoryPendingStore(), () => Now, () => [2], () => false, _ => { });
            Policy = new ChildPolicy(new FileDevicePolicyStore(Dir.File("policy.json")));
            var handlers = new ChildPipeHandlers(Policy, Sessions,
                enforcer, inventory, inventoryDir, new ChildProcessTracker(), () => { }, () => { }, () => Now, Host)
            {
                Updates = Updates,
                AssignedChild = (sid, _) => Task.FromResult<AssignedChildSession?>(new("token-1", "child-1", "pc-1")),
                ClaimChild = (sid, token, _) => Task.FromResult((token == "good", token == "good" ? "claimed" : "bad_token")),
            };
            Pipe = new ConsolePipe(() => handlers, () => null);
        }

        public async Task<JsonElement> Send(PipeCaller caller, string request) =>
            JsonSerializer.SerializeToElement(await Pipe.DispatchAsync(request, caller, CancellationToken.None));

        public void Dispose() => Dir.Dispose();
    }

    private static string Text(JsonElement e, string name) => e.GetProperty(name).ToString();

    /// <summary>The policy files the protection pass builds in the protected wdac folder, put back afterwards.</summary>
    private sealed class BuiltPolicy : IDisposable
    {
        private readonly MachineFile[] files =
            [.. new[] { "ralvidor-enforcement.cip", "ralvidor-enforcement.cip.sha256", "wdac-build-stamp.txt", "wdac-policy-id.txt" }
                .Select(name => new MachineFile(Path.Combine(ProtectedStore.Root, name), null))];

        public void Dispose()
        {
            foreach (var file in files) file.Dispose();
        }
    }

    [Fact]
    public async Task The_pipe_answers_ping_and_session_state_and_refuses_child_commands_to_an_unprivileged_caller()
    {
        using var rig = new PipeRig();
        var user = new PipeCaller(null!, 0, false);

        Assert.True((await rig.Send(user, """{"cmd":"ping"}""")).GetProperty("ok").GetBoolean());
        var state = await rig.Send(user, """{"cmd":"session_state"}""");
        Assert.Equal(("False", "user"), (Text(state, "registered_child"), Text(state, "account")));
        Assert.Equal("not_managed", Text(await rig.Send(user, """{"cmd":"list_apps"}"""), "error"));
        Assert.Equal("not_allowed", Text(await rig.Send(user, """{"cmd":"kiosk_on"}"""), "error"));
        Assert.Equal("bad_request", Text(await rig.Send(user, "ping"), "error"));
        Assert.Equal("admin", Text(await rig.Send(new PipeCaller(null!, 0, true), """{"cmd":"session_state"}"""), "account"));
        Assert.Equal("starting", Text(await rig.Send(user, """{"cmd":"pairing_state"}"""), "error"));
    }

    [Fact]
    public async Task Each_child_command_goes_through_the_pipe_to_the_child_handlers()
    {
        using var rig = new PipeRig();
        var child = new PipeCaller(ChildSid, 2, false);

        var apps = (await rig.Send(child, """{"cmd":"list_apps"}""")).GetProperty("apps");
        Assert.Equal(["chess"], apps.EnumerateArray().Select(a => Text(a, "app_id")));
        Assert.Equal("4242", Text(await rig.Send(child, """{"cmd":"launch_app","id":"chess"}"""), "pid"));
        Assert.Equal(["\"/opt/games/chess\""], rig.Host.Launched);
        Assert.Equal("blocked", Text(await rig.Send(child, """{"cmd":"launch_app","id":"poker"}"""), "error"));
        Assert.Equal("unknown_app", Text(await rig.Send(child, """{"cmd":"launch_app","id":"other"}"""), "error"));
        rig.Policy.SetOverride("chess", new AppOverride(false, null, "cmd-1"));
        Assert.Equal("closed_by_parent", Text(await rig.Send(child, """{"cmd":"launch_app","id":"chess"}"""), "error"));

        var state = await rig.Send(child, """{"cmd":"session_state"}""");
        Assert.Equal(("child", "False"), (Text(state, "account"), Text(state, "session_active")));
        rig.Sessions.Open(new StarSessionOpen("grant-1", WdacPlanner.FullAccessShelf, 30), rig.Now);
        Assert.Equal("30", Text(await rig.Send(child, """{"cmd":"open_session"}"""), "minutes_remaining"));

        Assert.Equal("token-1", Text(await rig.Send(child, """{"cmd":"child_session"}"""), "token"));
        Assert.Equal("claimed", Text(await rig.Send(child, """{"cmd":"claim_child","token":"good"}"""), "result"));
        Assert.Equal("token_required", Text(await rig.Send(child, """{"cmd":"claim_child"}"""), "error"));

        Assert.Equal("no_update", Text(await rig.Send(child, """{"cmd":"update_later"}"""), "error"));
        rig.Updates.Offer("2.0.0", false, "/releases/setup.exe", new string('f', 64));
        Assert.True((await rig.Send(child, """{"cmd":"update_later"}""")).GetProperty("ok").GetBoolean());
        Assert.True((await rig.Send(child, """{"cmd":"update_now"}""")).GetProperty("ok").GetBoolean());
        Assert.NotNull(rig.Updates.Pending!.LogoffAt);

        Assert.True((await rig.Send(child, """{"cmd":"logoff"}""")).GetProperty("ok").GetBoolean());
        Assert.Equal([2], rig.Host.LoggedOff);
    }

    [Fact]
    public void The_clock_blocks_a_signed_in_child_once_the_time_is_up()
    {
        using var dir = new TempDir();
        var policy = new ChildPolicy(new FileDevicePolicyStore(dir.File("policy.json")), TimeZoneInfo.Utc);
        policy.SetDailyLimit(1);
        var actions = new RecordingActions();
        var guard = new ChildSessionGuard(policy, actions, () => true);
        var now = new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);

        // The clock's own sequence: the policy counts the time, then the guard acts on it.
        policy.Tick(now, childActive: true);
        Assert.Null(guard.Tick(now, childActive: true));
        policy.Tick(now.AddSeconds(61), childActive: true);
        Assert.Null(guard.Tick(now.AddSeconds(61), childActive: false));
        Assert.Equal("time_up", guard.Tick(now.AddSeconds(61), childActive: true));
        Assert.Equal(["block time_up"], actions.Calls);
        Assert.Null(new ChildSessionGuard(policy, actions, () => false).Tick(now.AddSeconds(61), childActive: true));
    }

    [Fact]
    public void The_protection_pass_deploys_the_strict_base_through_CiTool_for_a_classified_child()
    {
        using var dir = new TempDir();
        using var accounts = new MachineFile(Path.Combine(AgentConfig.Dir, "state", "accounts.json"),
            $$"""[{"sid":"{{ChildSid}}","name":"PC\\kid","role":"Child"}]""");
        using var shadow = new MachineFile(Path.Combine(ProtectedStore.StateRoot, "accounts.json"), null);
        // Without a shelved active base, the base built from this install is the one deployed.
        using var activeBase = new MachineFile(WdacShelfService.DefaultActiveBaseCip + ".sha256", null);
        using var built = new BuiltPolicy();
        using var settings = new ConfigFile(dir);
        var saved = (WdacPolicyBuilder.ActivateBase, BaseActivator.Canary, TamperGuard.StateFile,
            TamperGuard.MarkerFile, RecoveryEnvironment.Reagentc, RecoveryEnvironment.IsEnabled, RecoveryEnvironment.MarkerPath);
        var runs = new List<string>();
        WdacPolicyBuilder.ActivateBase = new BaseActivator(new CiToolRunner(args =>
        {
            runs.Add(args);
            return new SystemUtil.CiToolResult(0, "", "");
        }).UpdatePolicy, dir.File("prior.cip")).Activate;
        BaseActivator.Canary = () => new CanaryResult(CanaryOutcome.Blocked, "blocked");
        (TamperGuard.StateFile, TamperGuard.MarkerFile) = (dir.File("tamper.json"), dir.File("strict-base-deployed"));
        var reagentc = new List<string>();
        RecoveryEnvironment.Reagentc = args => { reagentc.Add(args); return (0, "", ""); };
        RecoveryEnvironment.IsEnabled = () => reagentc.Count == 0;
        RecoveryEnvironment.MarkerPath = dir.File("winre-disabled");
        ProtectionState.Reset();
        try
        {
            var runtime = new ChildRuntime(() => AgentConfig.Current, _ => Task.CompletedTask, () => { });
            Assert.Equal(ChildSid, runtime.ActiveChildSid);

            AgentService.ProtectionPass(runtime, () => AgentConfig.Current);

            Assert.Single(runs, a => a.StartsWith("--update-policy \"", StringComparison.Ordinal) && a.EndsWith(".cip\"", StringComparison.Ordinal));
            Assert.Equal("applied_partial", ProtectionState.State);
            Assert.True(File.Exists(TamperGuard.MarkerFile));
            Assert.Equal(["/disable"], reagentc);
        }
        finally
        {
            (WdacPolicyBuilder.ActivateBase, BaseActivator.Canary, TamperGuard.StateFile,
                TamperGuard.MarkerFile, RecoveryEnvironment.Reagentc, RecoveryEnvironment.IsEnabled, RecoveryEnvironment.MarkerPath) = saved;
            ProtectionState.Reset();
        }
    }

    [Fact]
    public void Outside_enforce_mode_the_protection_pass_deploys_nothing_and_reads_off()
    {
        using var dir = new TempDir();
        using var accounts = new MachineFile(Path.Combine(AgentConfig.Dir, "state", "accounts.json"),
            $$"""[{"sid":"{{ChildSid}}","name":"PC\\kid","role":"Child"}]""");
        using var shadow = new MachineFile(Path.Combine(ProtectedStore.StateRoot, "accounts.json"), null);
        using var settings = new ConfigFile(dir, new AgentConfig { Mode = "record" });
        using var built = new BuiltPolicy();
        var saved = (WdacPolicyBuilder.ActivateBase, TamperGuard.StateFile, TamperGuard.MarkerFile);
        var deployed = 0;
        WdacPolicyBuilder.ActivateBase = (_, _) => { deployed++; return BaseActivation.Enforced; };
        (TamperGuard.StateFile, TamperGuard.MarkerFile) = (dir.File("tamper.json"), dir.File("strict-base-deployed"));
        ProtectionState.Reset();
        try
        {
            var runtime = new ChildRuntime(() => AgentConfig.Current, _ => Task.CompletedTask, () => { });
            ProtectionState.ObserveChildSessions(true);

            AgentService.ProtectionPass(runtime, () => AgentConfig.Current);

            Assert.Equal(0, deployed);
            Assert.Equal("off", ProtectionState.State);
        }
        finally
        {
            (WdacPolicyBuilder.ActivateBase, TamperGuard.StateFile, TamperGuard.MarkerFile) = saved;
            ProtectionState.Reset();
        }
    }
}
