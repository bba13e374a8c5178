using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ProcessPipes;
using ValbeLor.Commands;
using ValbeLor.Inventory;
using ValbeLor.Pairing;
using ValbeLor.Sessions;
using ValbeLor.Wdac;

namespace ValbeLor.Tests;

/// <summary>The backend part as the start joins it, against a fake HTTP handler.</summary>
public class BackendTests
{
    private const string ChildSid = "S-1-5-21-100-200-300-1002";
    private const string Backend = "http://127.0.0.1:5080";

    /// <summary>Answers each request from the test's routes and records what came.</summary>
    private sealed class FakeBackend(Func<string, JsonNode?, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<(string Route, JsonNode? Body, string? Device)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            var route = request.Method + " " + request.RequestUri!.PathAndQuery;
            Requests.Add((route, body, request.Headers.TryGetValues(BackendClient.DeviceHeader, out var v) ? v.Single() : null));
            return answer(route, body);
        }

        public JsonNode?[] Bodies(string route) => Requests.Where(r => r.Route == route).Select(r => r.Body).ToArray();
    }

    private static AgentConfig Unpaired => new() { DeviceId = "pc-1", BackendUrls = [Backend] };
    private static AgentConfig Paired => new() { DeviceId = "pc-1", BackendUrls = [Backend], DeviceAgentId = "agent-1", DeviceSecret = "secret-1" };

    private static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    [Fact]
    public async Task A_pairing_approved_by_the_backend_saves_the_credential_and_classifies_the_child()
    {
        using var dir = new TempDir();
        using var settings = new ConfigFile(dir, Unpaired);
        using var accounts = new MachineFile(Path.Combine(AgentConfig.Dir, "state", "accounts.json"), "[]");
        using var shadow = new MachineFile(Path.Combine(ProtectedStore.StateRoot, "accounts.json"), null);
        var fake = new FakeBackend((route, _) => route switch
        {
            "POST /family/mdm/pc-pairing" => Json(new { pairing_id = "p-1", pairing_secret = "ps", code = "123456", expires_at = DateTimeOffset.UtcNow.AddMinutes(10) }),
            "GET /family/mdm/pc-pairing/p-1" => Json(new
            {
                state = "approved", code = "123456", device_agent_id = "agent-9", device_secret = "s-9", family_id = "f-1",
                assignment = new { sid = ChildSid, child_user_id = "child-1" },
            }),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        Func<AgentConfig> cfg = () => AgentConfig.Current;
        PcPairingService? pairing = null;
        pairing = new PcPairingService(new HttpPairingTransport(fake), new PairingStore(dir.File("pairing.json")), cfg,
            () => !cfg().HasDeviceCredential, () => [], () => DateTimeOffset.UtcNow, () => BackendPulse.TakeApproval(pairing!, cfg));

        pairing.PipeState(refresh: false, privileged: true);
        await pairing.TickAsync(CancellationToken.None);
        Assert.Equal("waiting", JsonSerializer.SerializeToElement(pairing.PipeState(false, true)).GetProperty("pairingState").GetString());
        await pairing.TickAsync(CancellationToken.None);

        Assert.Equal(("agent-9", "s-9", "pc-1"), (cfg().DeviceAgentId, cfg().DeviceSecret, cfg().DeviceId));
        Assert.Equal(AccountRole.Child, AccountManager.LoadClassifications().Single(a => a.Sid == ChildSid).Role);
        Assert.Null(pairing.TakeApproved());
        Assert.False(File.Exists(dir.File("pairing.json")));
        Assert.Equal("pc-1", fake.Bodies("POST /family/mdm/pc-pairing")[0]!["device_id"]!.ToString());
    }

    [Fact]
    public void Classifying_the_child_leaves_an_unreadable_classification_record_as_it_is()
    {
        const string torn = """[{"sid":"S-1-5-21-100-200-300-500","name":"dad","role":"Adult"}""";
        var path = Path.Combine(AgentConfig.Dir, "state", "accounts.json");
        using var accounts = new MachineFile(path, torn);

        Assert.Throws<IOException>(() => AccountManager.SetClassification(ChildSid, "kid", AccountRole.Child));
        Assert.Equal(torn, File.ReadAllText(path));
    }

    /// <summary>The pulse with the pieces the start hands it, over the test's folder.</summary>
    private sealed class PulseRig : IDisposable
    {
        public readonly TempDir Dir = new();
        private readonly ConfigFile settings;
        public readonly FakeBackend Fake;
        public readonly RecordingActions Actions = new();
        public readonly ChildPolicy Policy;
        public readonly StarSessionManager Sessions;
        public readonly UpdateGate Updates;
        public readonly BackendPulse Pulse;
        public readonly string InventoryDir;
        public int Installs, Rebuilds;
        public JsonArray Commands = [];
        public object AppPolicy = new { apps = new { chess = "free" } };

        public PulseRig()
        {
            settings = new ConfigFile(Dir, Paired);
            Fake = new FakeBackend((route, _) => route switch
            {
                "POST /family/mdm/pc/heartbeat" => Json(new { commands = Commands, app_policy = AppPolicy }),
                "POST /family/mdm/pc/inventory" => Json(new { missing_icons = Array.Empty<string>(), children = 1 }),
                _ => new HttpResponseMessage(HttpStatusCode.NoContent),
            });
            Policy = new ChildPolicy(new FileDevicePolicyStore(Dir.File("policy.json")));
            Sessions = new StarSessionManager(new AllShelvesOpen(), new FileStarSessionStore(Dir.File("sessions.json")), () => new JobObject());
            Updates = new UpdateGate(new MemoryPendingStore(), () => DateTimeOffset.UtcNow, () => [], () => false, _ => { });
            Updates.InstallRequested = () => Installs++;
            var executor = new CommandExecutor(() => "pc-1", Policy, Sessions, Actions, () => DateTimeOffset.UtcNow,
                () => true, new FileCommandAckStore(Dir.File("acks.json")), Updates);
            InventoryDir = Dir.File("inventory");
            var inventory = new InventoryService(InventoryDir, new NoApps(), new InventoryCatalog(new CatalogDocument(1, "blocked", [])));
            var backend = new BackendClient(() => AgentConfig.Current, Fake, new ServerContact(Dir.File("contact.txt")));
            Pulse = new BackendPulse(() => AgentConfig.Current, backend, () => executor, () => ChildSid, () => Updates,
                () => new InventoryUploader(inventory, new BackendInventoryClient(() => backend)), () => null,
                new ServerAppPolicyStore(Dir.File("app-policy")), () => Rebuilds++);
        }

        public void Snapshot(params string[] apps)
        {
            Directory.CreateDirectory(InventoryDir);
            File.WriteAllText(Path.Combine(InventoryDir, $"inventory-{ChildSid}.json"), JsonSerializer.Serialize(
                new InventorySnapshot(1, ChildSid, DateTimeOffset.UtcNow, apps.Select(id =>
                    new InventoryApp(id, id, "/opt/games/" + id, null, null, new string('a', 64), "verified", "free", null)).ToArray()),
                InventoryJson.Options));
        }

        public void Dispose()
        {
            settings.Dispose();
            Dir.Dispose();
        }
    }

    [Fact]
    public async Task Each_parent_command_from_a_heartbeat_runs_once_and_is_acked_and_a_repeat_is_answered_from_the_ack_store()
    {
        using var rig = new PulseRig();
        var saved = TamperGuard.StateFile;
        TamperGuard.StateFile = rig.Dir.File("tamper.json");
        rig.Updates.Offer("2.0.0", false, "/releases/setup.exe", new string('f', 64));
        string[] commands =
        [
            """{"type":"kiosk_off"}""", """{"type":"lock"}""", """{"type":"unlock"}""",
            """{"type":"set_time_limit","params":{"minutes":30}}""", """{"type":"set_time_limit","params":{"minutes":"abc"}}""",
            """{"type":"allow_app","params":{"package_name":"chess"}}""", """{"type":"deny_app","params":{"package_name":"poker"}}""",
            """{"type":"extend_screen_time","params":{"minutes":15}}""", """{"type":"full_access","params":{"minutes":30}}""",
            """{"type":"pc_purchase","params":{"minutes":20}}""", """{"type":"update_app"}""",
            """{"type":"update_postpone","params":{"version":"2.0.0"}}""", """{"type":"update_now"}""",
            """{"type":"kiosk_on","params":{"device_id":"another-pc"}}""",
        ];
        for (var i = 0; i < commands.Length; i++)
        {
            var command = JsonNode.Parse(commands[i])!.AsObject();
            command["id"] = "cmd-" + i;
            rig.Commands.Add(command);
        }
        try
        {
            await rig.Pulse.PulseAsync(CancellationToken.None);
            await rig.Pulse.PulseAsync(CancellationToken.None);
        }
        finally
        {
            TamperGuard.StateFile = saved;
        }

        var acks = rig.Fake.Bodies("POST /family/mdm/pc/commands/acks");
        Assert.Equal(2, acks.Length);
        var results = acks[0]!["acks"]!.AsArray().Select(a => a!["command_id"] + ":" + (a["error_message"] ?? a["result"])).ToArray();
        Assert.Equal(Enumerable.Range(0, 13).Select(i => $"cmd-{i}:" + (i == 4 ? "invalid_minutes" : "ok")), results);
        Assert.Equal(acks[0]!.ToJsonString(), acks[1]!.ToJsonString());
        Assert.Equal(["kiosk False", "block locked", "rules", "stop poker", "rules", "update"], rig.Actions.Calls);
        Assert.False(rig.Policy.Kiosk);
        Assert.False(rig.Policy.Locked);
        Assert.Equal(30, rig.Policy.DailyLimitMinutes);
        Assert.Equal([true, false], new[] { "chess", "poker" }.Select(a => rig.Policy.Overrides[a].Allowed));
        Assert.Equal((30 + 15 + 20) * 60, rig.Policy.RemainingScreenSeconds(DateTimeOffset.UtcNow)!.Value, 0.5);
        Assert.Equal(2, rig.Sessions.Active.Count(s => s.ShelfId == WdacPlanner.FullAccessShelf));
        Assert.Equal(1, rig.Installs);
        Assert.Equal("free", new ServerAppPolicyStore(rig.Dir.File("app-policy")).Load(ChildSid)!.Apps["chess"]);
    }

    [Fact]
    public async Task A_changed_app_policy_rebuilds_the_plan_and_the_same_one_does_not()
    {
        using var rig = new PulseRig();
        await rig.Pulse.PulseAsync(CancellationToken.None);
        await rig.Pulse.PulseAsync(CancellationToken.None);
        Assert.Equal(1, rig.Rebuilds);

        rig.AppPolicy = new { apps = new { chess = "blocked" } };
        await rig.Pulse.PulseAsync(CancellationToken.None);
        Assert.Equal(2, rig.Rebuilds);
        Assert.Equal("blocked", new ServerAppPolicyStore(rig.Dir.File("app-policy")).Load(ChildSid)!.Apps["chess"]);
    }

    [Fact]
    public async Task The_heartbeat_carries_the_protection_state_and_the_log_entries()
    {
        using var rig = new PulseRig();
        ProtectionState.Reset();
        try
        {
            ProtectionState.ChildPolicyDeployed(true, ChildSid, null, inventoryBase: true);
            RemoteLog.Info("test", "carried to the backend");
            await rig.Pulse.PulseAsync(CancellationToken.None);
        }
        finally
        {
            ProtectionState.Reset();
        }

        var request = rig.Fake.Requests.First(r => r.Route == "POST /family/mdm/pc/heartbeat");
        Assert.Equal("agent-1.secret-1", request.Device);
        Assert.Equal("applied", request.Body!["protection"]!["state"]!.ToString());
        Assert.True(request.Body["enforcement_active"]!.GetValue<bool>());
        Assert.Contains(request.Body["logs"]!.AsArray(), e => e!["message"]!.ToString() == "carried to the backend");
        Assert.NotNull(new ServerContact(rig.Dir.File("contact.txt")).Since());
    }

    [Fact]
    public async Task An_inventory_tick_on_the_pulse_posts_a_full_then_a_delta_chunk()
    {
        using var rig = new PulseRig();
        rig.Snapshot("chess");
        await rig.Pulse.PulseAsync(CancellationToken.None);
        rig.Snapshot("chess", "paint");
        await rig.Pulse.PulseAsync(CancellationToken.None);

        var chunks = rig.Fake.Bodies("POST /family/mdm/pc/inventory");
        Assert.Equal(["full", "delta"], chunks.Select(c => c!["kind"]!.ToString()));
        Assert.Equal(["paint"], chunks[1]!["apps"]!.AsArray().Select(a => a!["app_id"]!.ToString()));
        Assert.Equal("pc-1", chunks[0]!["device_id"]!.ToString());
    }

    [Fact]
    public async Task A_refused_credential_becomes_the_previous_pair_and_the_device_pairs_again()
    {
        using var dir = new TempDir();
        using var settings = new ConfigFile(dir, Paired);
        var fake = new FakeBackend((route, _) => route.StartsWith("GET /family/mdm/pc/child-session", StringComparison.Ordinal)
            ? Json(new { code = "device_agent_code_required" }, HttpStatusCode.Forbidden)
            : new HttpResponseMessage(HttpStatusCode.Unauthorized));
        var backend = new BackendClient(() => AgentConfig.Current, fake, new ServerContact(dir.File("contact.txt")));
        var executor = new CommandExecutor(() => "pc-1", new ChildPolicy(new FileDevicePolicyStore(dir.File("policy.json"))),
            null, new RecordingActions(), () => DateTimeOffset.UtcNow);

        await Assert.ThrowsAsync<DeviceRegistrationNeedsCodeException>(() => backend.AssignedChildAsync(ChildSid, CancellationToken.None));
        await new BackendPulse(() => AgentConfig.Current, backend, () => executor, () => null, () => null, () => null, () => null)
            .PulseAsync(CancellationToken.None);

        var cfg = AgentConfig.Current;
        Assert.Equal((null, "agent-1", "secret-1"), (cfg.DeviceAgentId, cfg.PreviousDeviceAgentId, cfg.PreviousDeviceSecret));
        await Assert.ThrowsAsync<DeviceNotRegisteredException>(() => backend.ClaimChildAsync(ChildSid, "t", CancellationToken.None));
        Assert.Null(new ServerContact(dir.File("contact.txt")).Since());
    }
}
