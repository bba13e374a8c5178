using ValbeLor.Commands;

namespace ValbeLor.Tests;

public class UpdateGateTests
{
    private static readonly string Sha = new('d', 64);

    private sealed class Rig
    {
        public DateTimeOffset Now = new(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);
        public List<int> Children = [3];
        public bool StrictDeployed;
        public readonly List<int> LoggedOff = [];
        public int Installs;
        public readonly MemoryPendingStore Store = new();
        public readonly UpdateGate Gate;

        public Rig()
        {
            Gate = new UpdateGate(Store, () => Now, () => Children, () => StrictDeployed, LoggedOff.Add);
            Gate.InstallRequested = () => Installs++;
        }
    }

    [Fact]
    public void A_due_logoff_is_served_then_the_staged_update_installs_at_the_quiet_moment()
    {
        var rig = new Rig();
        rig.Gate.Offer("2.0.0", false, "/releases/setup.exe", Sha);
        rig.Gate.MarkStaged("2.0.0");
        Assert.True(rig.Gate.ParentUpdateNow()!.Ok);

        rig.Gate.Tick();
        Assert.Empty(rig.LoggedOff);
        rig.Now += UpdateGate.WarnedLogoffDelay;
        rig.Gate.Tick();
        Assert.Equal([3], rig.LoggedOff);
        Assert.Null(rig.Store.Saved!.LogoffAt);
        Assert.Equal(1, rig.Store.Saved.ForcedLogoffs);
        Assert.Equal(0, rig.Installs);

        rig.Children.Clear();
        rig.Gate.Tick();
        rig.Gate.Tick();
        Assert.Equal(1, rig.Installs);
    }

    [Fact]
    public void A_child_logoff_signs_out_only_the_callers_session()
    {
        var rig = new Rig { Children = [3, 4] };
        rig.Gate.Offer("2.0.0", false, "/releases/setup.exe", Sha);
        rig.Gate.ChildUpdateNow(4);
        rig.Now += UpdateGate.ChildLogoffDelay;
        rig.Gate.Tick();
        Assert.Equal([4], rig.LoggedOff);
    }

    [Fact]
    public void Nothing_installs_while_a_deferral_holds_the_strict_base_is_deployed_or_the_update_is_not_staged()
    {
        var rig = new Rig { Children = [] };
        rig.Gate.Offer("2.0.0", false, "/releases/setup.exe", Sha);
        rig.Gate.Tick();
        Assert.Equal(0, rig.Installs);

        rig.Gate.MarkStaged("2.0.0");
        rig.StrictDeployed = true;
        rig.Gate.Tick();
        Assert.Equal(0, rig.Installs);

        rig.StrictDeployed = false;
        rig.Gate.ParentPostpone();
        rig.Gate.Tick();
        Assert.Equal(0, rig.Installs);

        rig.Now += UpdateGate.MaxDeferral;
        rig.Gate.Tick();
        Assert.Equal(1, rig.Installs);
    }

    [Fact]
    public void Forced_logoffs_in_one_window_count_once_and_stop_after_the_limit()
    {
        var rig = new Rig();
        rig.Gate.Offer("2.0.0", false, "/releases/setup.exe", Sha);
        for (var round = 0; round < UpdateGate.MaxForcedLogoffs + 1; round++)
        {
            rig.Gate.ParentUpdateNow();
            rig.Now += UpdateGate.WarnedLogoffDelay;
            rig.Gate.Tick();
            // A second logoff inside the window is the same event.
            rig.Gate.ParentUpdateNow();
            rig.Now += UpdateGate.WarnedLogoffDelay;
            rig.Gate.Tick();
            rig.Now += UpdateGate.ForcedLogoffWindow;
        }
        Assert.Equal(2 * UpdateGate.MaxForcedLogoffs, rig.LoggedOff.Count);
        Assert.Equal(UpdateGate.MaxForcedLogoffs, rig.Store.Saved!.ForcedLogoffs);
    }
}
