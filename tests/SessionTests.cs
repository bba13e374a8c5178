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

    private sealed class OriginalName(string name) : IImageFacts
    {
        public void BeginTick() { }
        public ImageFacts Read(string path) => new(true, false, null, name);
    }

    [Fact]
    public void The_closer_ends_a_closed_apps_copy_but_not_a_Windows_program_or_a_permitted_app_of_the_same_original_name()
    {
        var now = DateTimeOffset.UtcNow;
        var snapshot = new InventorySnapshot(1, "S-1-5-21-1-2-3-1001", now,
            [App("game", "paid") with { CatalogNamed = true, OriginalFilename = "game.exe" }, App("notes", "free")]);
        var processes = new FakeProcessTable(
            new RunningProcess(20, 1, 2, @"C:\Users\kid\copy.exe", 0),
            new RunningProcess(21, 1, 2, @"C:\Windows\System32\helper.exe", 0),
            new RunningProcess(22, 1, 2, @"C:\Apps\notes\notes.exe", 0));
        var closer = new ClosedAppCloser(() => snapshot, (app, _) => app.AppId == "game", _ => false, processes,
            () => new HashSet<int> { 2 }, TimeSpan.Zero, new OriginalName("GAME.EXE"), _ => false, @"C:\Windows", @"C:\Program Files\RALVIDOR");

        Assert.Equal(0, closer.Tick(now));   // the first sighting only warns
        Assert.Equal(1, closer.Tick(now));
        Assert.Equal([20], processes.Ended);
    }
}
