using ValbeLor.Commands;
using ValbeLor.Inventory;
using ValbeLor.Sessions;
using ValbeLor.Wdac;

namespace ValbeLor.Tests;

public class SessionTests
{
    private static InventoryApp App(string id, string category) =>
        new(id, id, $@"C:\Apps\{id}\{id}.exe", null, null, new string('c', 64), "unverifiable", category, null);

    [Fact]
    public void The_sweeper_ends_only_a_closed_shelfs_images_in_child_sessions()
    {
        var snapshot = new InventorySnapshot(1, "S-1-5-21-1-2-3-1001", DateTimeOffset.UtcNow,
            [App("math", "earn"), App("game", "paid"), App("notes", "free")]);
        var plan = WdacPlanner.Plan(snapshot, [new ShelfDefinition("school", ["math"]), new ShelfDefinition("games", ["game"])]);
        var processes = new FakeProcessTable(
            new RunningProcess(10, 1, 2, @"C:\Apps\game\game.exe", 0),
            new RunningProcess(11, 1, 5, @"C:\Apps\game\game.exe", 0),   // an adult's session
            new RunningProcess(12, 1, 2, @"C:\Apps\math\math.exe", 0),
            new RunningProcess(13, 1, 2, @"C:/Apps/notes/notes.exe", 0),
            new RunningProcess(14, 1, 0, @"C:\Apps\game\game.exe", 0));  // session 0
        var sweeper = new ShelfProcessSweeper(() => plan, processes, () => new HashSet<int> { 0, 2 });

        Assert.Equal(1, sweeper.EndShelfProcesses(["games"], ["school"]));
        Assert.Equal([10], processes.Ended);
        // full_access holds math too; the school shelf that stays open keeps it running.
        Assert.Equal(0, sweeper.EndShelfProcesses([WdacPlanner.FullAccessShelf], ["school"]));
        Assert.Equal(1, sweeper.EndShelfProcesses([WdacPlanner.FullAccessShelf], []));
        Assert.Equal(0, new ShelfProcessSweeper(() => null, processes, () => new HashSet<int> { 2 }).EndShelfProcesses(["school"], []));
    }
}
