using ValbeLor.Wdac;

namespace ValbeLor.Tests;

public class WdacTests
{
    private static string Cip(TempDir dir, string name, string content = "policy")
    {
        var path = dir.File(name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void The_engine_switches_once_after_a_package_built_base_was_not_enforced()
    {
        using var dir = new TempDir();
        var (stateFile, activeBase, inbox, version) = (CipEngineFallback.StateFile, CipEngineFallback.ActiveBaseCip,
            CipEngineFallback.InboxAvailable, CipEngineFallback.AgentVersion);
        CipEngineFallback.StateFile = dir.File("engine-fallback.txt");
        CipEngineFallback.ActiveBaseCip = Cip(dir, "base-locked.cip");
        File.WriteAllText(CipEngineFallback.ActiveBaseCip + ".sha256", "x");
        CipEngineFallback.AgentVersion = () => "1.0.0";
        try
        {
            CipEngineFallback.InboxAvailable = () => false;
            CipEngineFallback.Reset();
            Assert.False(CipEngineFallback.TrySwitch("base.cip", BaseActivation.CanaryFailed));

            CipEngineFallback.InboxAvailable = () => true;
            Assert.False(CipEngineFallback.TrySwitch("base.cip", BaseActivation.Enforced));
            Assert.Equal("engine=package", CipEngineFallback.CacheTag);
            Assert.True(CipEngineFallback.TrySwitch("base.cip", BaseActivation.CanaryFailed));
            Assert.Equal("engine=configci", CipEngineFallback.CacheTag);
            Assert.False(CipEngineFallback.TrySwitch("base.cip", BaseActivation.RolledBack));
            Assert.False(File.Exists(CipEngineFallback.ActiveBaseCip + ".sha256"));

            // Kept across a restart of this version; a new agent version tries the package again.
            CipEngineFallback.Reset();
            Assert.Equal("package_canary_failed", CipEngineFallback.Reason);
            CipEngineFallback.AgentVersion = () => "1.1.0";
            CipEngineFallback.Reset();
            Assert.False(CipEngineFallback.PreferInbox);
        }
        finally
        {
            (CipEngineFallback.StateFile, CipEngineFallback.ActiveBaseCip, CipEngineFallback.InboxAvailable,
                CipEngineFallback.AgentVersion) = (stateFile, activeBase, inbox, version);
            CipEngineFallback.Reset();
        }
    }

    [Fact]
    public void The_activator_reports_enforced_rolled_back_canary_failed_and_citool_failed()
    {
        using var dir = new TempDir();
        var canary = BaseActivator.Canary;
        var deployed = new List<string>();
        var outcome = CanaryOutcome.Blocked;
        BaseActivator.Canary = () => new CanaryResult(outcome, outcome.ToString());
        try
        {
            var activator = new BaseActivator(cip => { deployed.Add(Path.GetFileName(cip)); return !cip.EndsWith("refused.cip"); },
                dir.File("prior.cip"));
            var first = Cip(dir, "first.cip", "first");
            var second = Cip(dir, "second.cip", "second");

            outcome = CanaryOutcome.Ran;
            Assert.Equal(BaseActivation.CanaryFailed, activator.Activate(first, true));
            outcome = CanaryOutcome.Blocked;
            Assert.Equal(BaseActivation.Enforced, activator.Activate(first, true));
            Assert.Equal("first", File.ReadAllText(dir.File("prior.cip")));

            outcome = CanaryOutcome.Error;
            Assert.Equal(BaseActivation.RolledBack, activator.Activate(second, false));
            Assert.Equal(["first.cip", "first.cip", "second.cip", "prior.cip"], deployed);

            Assert.Equal(BaseActivation.CiToolFailed, activator.Activate(Cip(dir, "refused.cip"), true));
            Assert.Equal("citool_failed", WdacBuildReport.Telemetry!.ErrorClass);
        }
        finally
        {
            BaseActivator.Canary = canary;
        }
    }

    private sealed class NoInstallFiles : IWdacFileInspector
    {
        public WdacFileFacts Inspect(string path) => null!;
        public IReadOnlyList<string> PolicyFiles(string installDir) => [];
    }

    [Fact]
    public void A_base_spec_compiles_to_a_cip_whose_policy_id_reads_back()
    {
        using var dir = new TempDir();
        var spec = new WdacPolicySpec("base", WdacPlanner.BasePolicyId, WdacPlanner.BasePolicyId, WdacPlanner.BaseName,
            null, [], []);
        var compiler = new XmlWdacCompiler(new NoInstallFiles(), dir.Path);

        Assert.True(compiler.Compile(spec, dir.File("base.cip")));
        var cip = File.ReadAllBytes(dir.File("base.cip"));
        Assert.InRange(CipFormat.Version(cip)!.Value, CipFormat.MinKnown, CipFormat.MaxKnown);
        Assert.Equal(CiToolOutput.NormalizeId(WdacPlanner.BasePolicyId), CipFormat.ReadBackPolicyId(cip));
        Assert.Equal("package", compiler.LastOutcome!.Engine);
    }

    [Fact]
    public void A_pinned_path_is_checked_where_it_resolves()
    {
        var spec = new WdacPolicySpec("supplemental", WdacPlanner.SupplementalPolicyId("games"), WdacPlanner.BasePolicyId,
            "RALVIDOR games", "games", [new WdacRule("chess", "Hash", @"C:\Games\chess.exe", null!),
                new WdacRule("game", WdacPlanner.PinnedPathLevel, @"C:\Program Files\..\Users\kid\game.exe", null!)], []);
        var (_, report) = WdacPolicyXml.Build(spec, new WdacPolicyInputs(@"C:\Program Files\RALVIDOR", null!, [],
            path => new WdacFileFacts(path, null, null, new string('a', 64), null, null, []), _ => []));

        Assert.Equal(1, report.AllowRules);
        Assert.Contains("skip game: pinned path is user-writable", report.Notes);
    }

    [Fact]
    public void CiTool_listing_an_empty_JSON_list_is_no_policy_and_other_JSON_is_no_list()
    {
        Assert.Empty(CiToolOutput.Parse("[]")!);
        Assert.Null(CiToolOutput.Parse("{}"));
    }
}
