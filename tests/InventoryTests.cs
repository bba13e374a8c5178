using ValbeLor.Inventory;

namespace ValbeLor.Tests;

public class InventoryTests
{
    private static DiscoveredApp App(string path, string? original = null) => new()
    {
        DisplayName = Path.GetFileNameWithoutExtension(path),
        ExecutablePath = path,
        OriginalFilename = original,
        PublisherName = "Some Publisher",
        Sha256 = new string('a', 64),
        SignatureVerified = true,
    };

    [Fact]
    public void The_platform_floor_keeps_shells_and_tools_blocked_after_server_contact()
    {
        var catalog = new InventoryCatalog(new CatalogDocument(1, "blocked", []), () => DateTimeOffset.UtcNow,
            windowsDir: @"C:\Windows", installDir: @"C:\Program Files\RALVIDOR");

        Assert.Equal(("paid", true), catalog.Decide(App(@"C:\Games\game.exe", "game.exe")));
        Assert.Equal(("blocked", false), catalog.Decide(App(@"C:\Windows\System32\cmd.exe", "Cmd.Exe")));
        // A renamed copy is known by its original name, and a .mui name by the program it belongs to.
        Assert.Equal(("blocked", false), catalog.Decide(App(@"C:\Games\helper.exe", "powershell.exe")));
        Assert.Equal(("blocked", false), catalog.Decide(App(@"C:\Games\helper.exe", "regedit.exe.mui")));
    }

    private sealed class Found(params DiscoveredApp[] apps) : IInventorySource
    {
        public Task<IReadOnlyList<DiscoveredApp>> ScanAsync(string userSid, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<DiscoveredApp>>(apps);
    }

    [Fact]
    public async Task A_program_under_the_Windows_or_the_agents_folder_stays_blocked_with_its_floor_reason()
    {
        using var dir = new TempDir();
        var (windows, agent) = (dir.File("Windows"), dir.File("Agent"));
        var found = new Found(new[] { windows + "/System32/calc.exe", agent + "/ValbeLor.exe", windows + "/../Games/game.exe", agent + "/cmd.exe" }
            .Select((path, i) => App(path) with { Sha256 = new string((char)('a' + i), 64) }).ToArray());
        var inventory = new InventoryService(dir.File("inventory"), found,
            new InventoryCatalog(new CatalogDocument(1, "blocked", []), () => DateTimeOffset.UtcNow, windows, agent))
        {
            WindowsDirectory = windows,
            InstallDirectory = agent,
        };

        var apps = (await inventory.RefreshAsync("S-1-5-21-1-2-3-1001")).Apps.OrderBy(a => a.ExecutablePath, StringComparer.Ordinal);

        Assert.Equal([("ValbeLor", "blocked", "agent_component"), ("cmd", "blocked", "system_tool"), ("game", "paid", ""),
            ("calc", "blocked", "windows_component")], apps.Select(a => (a.DisplayName, a.Category, a.FloorReason)));
    }

    [Fact]
    public void Without_server_contact_an_unlisted_app_stays_blocked()
    {
        var catalog = new InventoryCatalog(new CatalogDocument(1, "blocked", []), () => null);
        Assert.Equal(("blocked", false), catalog.Decide(App(@"C:\Games\game.exe", "game.exe")));
    }

    [Theory]
    [InlineData(@"C:\Windows\notepad.exe", @"C:\Windows", true)]
    [InlineData(@"C:\WindowsApps\x.exe", @"C:\Windows", false)]
    [InlineData(@"c:\windows\system32\x.exe", @"C:\Windows\", true)]
    [InlineData(@"C:\x.exe", "", false)]
    public void IsUnder_needs_a_separator_after_the_directory(string path, string dir, bool under) =>
        Assert.Equal(under, PlatformFloor.IsUnder(path, dir));

    [Fact]
    public void The_parent_policy_recategorizes_apps_but_never_opens_a_blocked_one()
    {
        InventoryApp App(string id, string category) =>
            new(id, id, @"C:\Apps\" + id + ".exe", null, null, new string('b', 64), "verified", category, null);
        var snapshot = new InventorySnapshot(1, "S-1-5-21-1-2-3-1001", DateTimeOffset.UtcNow,
            [App("a", "paid"), App("b", "blocked"), App("c", "earn"), App("d", "earn")]);
        var policy = new ServerAppPolicy(new Dictionary<string, string> { ["a"] = "free", ["b"] = "free", ["c"] = "bogus" });

        var applied = ShelfResolver.Apply(snapshot, policy);

        Assert.Equal(["free", "blocked", "earn", "earn"], applied.Apps.Select(a => a.Category));
    }
}
