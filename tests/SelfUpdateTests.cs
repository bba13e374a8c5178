using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValbeLor.Commands;

namespace ValbeLor.Tests;

/// <summary>The self-update as the start joins it: the check behind update_app, the install behind the gate.</summary>
public class SelfUpdateTests
{
    private static readonly byte[] Installer = Encoding.UTF8.GetBytes("installer 99.0.0");
    private static readonly string InstallerSha = Convert.ToHexString(SHA256.HashData(Installer)).ToLowerInvariant();

    private sealed class ReleaseBackend(string version, string sha) : HttpMessageHandler
    {
        public string Version = version;
        public int Checks, Downloads;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            if (path == "/family/mdm/pc/release")
            {
                Checks++;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { version = Version, mandatory = false, path = "/releases/setup.exe", sha256 = sha })),
                });
            }
            Downloads++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) });
        }
    }

    private sealed class Rig : IDisposable
    {
        public readonly TempDir Dir = new();
        private readonly ConfigFile settings;
        public readonly ReleaseBackend Backend;
        public readonly UpdateGate Gate;
        public readonly SelfUpdate Update;
        public readonly List<string> Steps = [];
        public List<int> Children = [];
        public int InstallerExit;

        public Rig(string? sha = null, string? signatureRefusal = null)
        {
            settings = new ConfigFile(Dir, new AgentConfig { BackendUrls = ["http://127.0.0.1:5080"], DeviceAgentId = "agent-1", DeviceSecret = "s" });
            Backend = new ReleaseBackend("99.0.0", sha ?? InstallerSha);
            Gate = new UpdateGate(new MemoryPendingStore(), () => DateTimeOffset.UtcNow, () => Children, () => false, _ => { });
            Update = new SelfUpdate(new BackendClient(() => AgentConfig.Current, Backend, new ServerContact(Dir.File("contact.txt"))),
                Gate, Dir.File("updates"), _ => signatureRefusal,
                releaseStrict: () => { Steps.Add("release strict"); return true; },
                run: (file, args, _) => { Steps.Add("run " + Path.GetFileName(file)); return (InstallerExit, "", ""); });
            Gate.InstallRequested = Update.Install;
        }

        public void Dispose()
        {
            settings.Dispose();
            Dir.Dispose();
        }
    }

    [Fact]
    public async Task The_update_check_offers_a_newer_release_and_stages_it_only_when_hash_and_signature_hold()
    {
        using (var rig = new Rig())
        {
            var actions = new WindowsDeviceActions(() => AgentConfig.Current, new ChildProcessTracker(), _ => null, () => { }, rig.Update.CheckNowAsync);
            Assert.True(await actions.ForceUpdateAsync(CancellationToken.None));
            Assert.Equal(("99.0.0", "/releases/setup.exe", true), (rig.Gate.Pending!.Version, rig.Gate.Pending.ExePath, rig.Gate.Pending.Staged));
            Assert.Equal(Installer, File.ReadAllBytes(rig.Dir.File("updates/setup-99.0.0.exe")));
            // The pulse's own check waits its hour, and a staged version is not downloaded again.
            await rig.Update.CheckAsync(forced: false, CancellationToken.None);
            Assert.Equal(1, rig.Backend.Checks);
            await rig.Update.CheckNowAsync(CancellationToken.None);
            Assert.Equal((2, 1), (rig.Backend.Checks, rig.Backend.Downloads));
            // Once nothing newer is offered (the installed agent is that version), the gate lets it go.
            rig.Backend.Version = "0.9.0";
            await rig.Update.CheckNowAsync(CancellationToken.None);
            Assert.Null(rig.Gate.Pending);
            Assert.Equal(1, rig.Backend.Downloads);
        }
        using (var rig = new Rig(signatureRefusal: "not a Windows host"))
        {
            await rig.Update.CheckNowAsync(CancellationToken.None);
            Assert.False(rig.Gate.Pending!.Staged);
        }
        using (var rig = new Rig(sha: new string('0', 64)))
        {
            await rig.Update.CheckNowAsync(CancellationToken.None);
            Assert.False(rig.Gate.Pending!.Staged);
        }
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
    }

    private static (Func<(string?, string?)>, Func<string?, string?, bool>, string) Autologon() =>
        (AutologonSuspension.ReadWinlogon, AutologonSuspension.WriteWinlogon, AutologonSuspension.StatePath);

    [Fact]
    public async Task The_install_suspends_the_sign_in_and_releases_the_strict_base_before_the_installer_runs_then_clears_the_gate()
    {
        using var rig = new Rig();
        var saved = Autologon();
        AutologonSuspension.ReadWinlogon = () => ("1", null);
        AutologonSuspension.WriteWinlogon = (auto, _) => { rig.Steps.Add("autologon " + auto); return true; };
        AutologonSuspension.StatePath = rig.Dir.File("autologon-suspended.json");
        try
        {
            await rig.Update.CheckNowAsync(CancellationToken.None);
            rig.Gate.Tick();
            await Until(() => rig.Gate.Pending is null);

            Assert.Equal(["autologon 0", "release strict", "run setup-99.0.0.exe"], rig.Steps);
            Assert.Null(rig.Gate.Pending);
            // The new agent's protection pass gives the saved sign-in back.
            Assert.True(AutologonSuspension.IsSuspended());
            AutologonSuspension.Resume();
            Assert.Equal("autologon 1", rig.Steps[^1]);
        }
        finally
        {
            (AutologonSuspension.ReadWinlogon, AutologonSuspension.WriteWinlogon, AutologonSuspension.StatePath) = saved;
        }
    }

    [Fact]
    public async Task A_sign_in_that_cannot_be_suspended_holds_the_install()
    {
        using var rig = new Rig();
        var saved = Autologon();
        AutologonSuspension.ReadWinlogon = () => ("1", null);
        AutologonSuspension.WriteWinlogon = (_, _) => false;
        AutologonSuspension.StatePath = rig.Dir.File("autologon-suspended.json");
        try
        {
            await rig.Update.CheckNowAsync(CancellationToken.None);
            rig.Update.InstallNow();

            Assert.Empty(rig.Steps);
            Assert.True(rig.Gate.Pending!.Staged);
            Assert.False(AutologonSuspension.IsSuspended());
        }
        finally
        {
            (AutologonSuspension.ReadWinlogon, AutologonSuspension.WriteWinlogon, AutologonSuspension.StatePath) = saved;
        }
    }
}
