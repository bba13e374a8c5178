using System.Security.Cryptography;
using ValbeLor.Commands;
using ValbeLor.Wdac;

namespace ValbeLor;

/// <summary>
/// The self-update: the check asks the backend for the newest release, offers a newer one to the
/// gate, downloads its installer and marks it staged only when its SHA-256 and its signature hold.
/// The install runs when the gate releases it: the child's automatic sign-in is suspended and the
/// strict base released, then the installer runs; the new agent's protection pass deploys the base
/// again and resumes the sign-in.
/// </summary>
public sealed class SelfUpdate
{
    /// <summary>How often the pulse checks; a forced check (update_app) runs at once.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);

    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);

    private readonly BackendClient backend;
    private readonly UpdateGate gate;
    private readonly string stagingDir;
    private readonly Func<string, string?> verifySignature;
    private readonly Func<bool> releaseStrict;
    private readonly Func<string, string, TimeSpan?, (int ExitCode, string Stdout, string Stderr)> run;
    private readonly Func<DateTimeOffset> clock;
    private readonly SemaphoreSlim checking = new(1, 1);
    private DateTimeOffset lastCheck = DateTimeOffset.MinValue;
    private int installing;

    public SelfUpdate(BackendClient backend, UpdateGate gate, string? stagingDir = null,
        Func<string, string?>? verifySignature = null, Func<bool>? releaseStrict = null,
        Func<string, string, TimeSpan?, (int ExitCode, string Stdout, string Stderr)>? run = null,
        Func<DateTimeOffset>? clock = null)
    {
        this.backend = backend;
        this.gate = gate;
        this.stagingDir = stagingDir ?? Path.Combine(ProtectedStore.StateRoot, "updates");
        this.verifySignature = verifySignature ?? InstallerSignature.Verify;
        this.releaseStrict = releaseStrict ?? WdacPolicyBuilder.RemoveStrict;
        this.run = run ?? SystemUtil.RunProcess;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The forced check: "installs the newest release now" once the gate lets it.</summary>
    public Task CheckNowAsync(CancellationToken ct) => CheckAsync(forced: true, ct);

    /// <summary>One check. A failed call throws, so a forced check reports it.</summary>
    public async Task CheckAsync(bool forced, CancellationToken ct)
    {
        if (!await checking.WaitAsync(0, ct)) return;
        try
        {
            var now = clock();
            if (!forced && now - lastCheck < CheckEvery) return;
            lastCheck = now;
            var release = await backend.LatestReleaseAsync(ct);
            // Nothing newer is offered: the update shipped (this agent is it) or left the cloud.
            if (release is null || !IsNewer(release.Version))
            {
                gate.Clear();
                return;
            }
            gate.Offer(release.Version, release.Mandatory, release.Path, release.Sha256);
            if (gate.Pending is { Staged: true } staged && staged.Version == release.Version) return;

            ProtectedStore.EnsureDirectory(stagingDir);
            var installer = InstallerPath(release.Version);
            await backend.DownloadAsync(release.Path, installer, ct);
            var refusal = Refusal(installer, release.Sha256);
            gate.MarkStaged(release.Version, refusal is null);
            if (refusal is null) RemoteLog.Info("update", "update staged", new { version = release.Version });
            else RemoteLog.Error("update", "downloaded update refused", new { version = release.Version, reason = refusal });
        }
        finally { checking.Release(); }
    }

    /// <summary>The gate's release; the install runs off the caller's thread, one at a time.</summary>
    public void Install() => _ = Task.Run(InstallNow);

    internal void InstallNow()
    {
        if (Interlocked.Exchange(ref installing, 1) == 1) return;
        try
        {
            if (gate.Pending is not { Staged: true } pending)
            {
                RemoteLog.Info("update", "install released with nothing staged — nothing to run");
                return;
            }
            var installer = InstallerPath(pending.Version);
            // The staged file is checked again: it must still be the one that was verified.
            if (Refusal(installer, pending.Sha256) is { } refusal)
            {
                gate.MarkStaged(pending.Version, false);
                RemoteLog.Error("update", "staged update refused at install", new { pending.Version, reason = refusal });
                return;
            }
            // A sign-in that could not be suspended, or a base that could not be released, holds the install.
            if (!AutologonSuspension.Suspend()) return;
            if (!releaseStrict())
            {
                RemoteLog.Error("update", "strict base not released — install held", new { pending.Version });
                AutologonSuspension.Resume();
                return;
            }
            RemoteLog.Info("update", "installing the update", new { pending.Version });
            var (exit, _, error) = run(installer, "/quiet", InstallTimeout);
            if (exit == 0)
            {
                gate.Clear();
                RemoteLog.Info("update", "update installed", new { pending.Version });
                return;
            }
            // The agent stays on this version: its protection goes back at once.
            RemoteLog.Error("update", "installer failed — protection restored", new { pending.Version, exit, error });
            if (WdacPolicyBuilder.DeployStrict()) AutologonSuspension.Resume();
        }
        finally { Volatile.Write(ref installing, 0); }
    }

    private string InstallerPath(string version) => Path.Combine(stagingDir, $"setup-{version}.exe");

    /// <summary>Why the installer may not run, or null: its SHA-256, then its signature.</summary>
    private string? Refusal(string installer, string sha256)
    {
        if (!File.Exists(installer)) return "installer missing";
        using (var stream = File.OpenRead(installer))
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return "sha256 mismatch";
        return verifySignature(installer);
    }

    private static bool IsNewer(string version) =>
        Version.TryParse(version, out var offered) && Version.TryParse(AgentInfo.Version, out var running) && offered > running;
}
