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
        Assert.Equal("system_tool", PlatformFloor.Reason(App(@"C:\Tools\schtasks.exe"), @"C:\Windows", @"C:\Agent"));
        Assert.Null(PlatformFloor.Reason(App(@"C:\Games\game.exe"), @"C:\Windows", @"C:\Agent"));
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

    [Fact]
    public void The_app_policy_store_keeps_one_policy_per_child()
    {
        using var dir = new TempDir();
        var store = new ServerAppPolicyStore(dir.Path);
        store.Save("S-1-5-21-1-2-3-1001", new ServerAppPolicy(new Dictionary<string, string> { ["a"] = "free" }));

        Assert.Equal("free", new ServerAppPolicyStore(dir.Path).Load("S-1-5-21-1-2-3-1001")!.Apps["a"]);
        Assert.Null(store.Load("S-1-5-21-1-2-3-1002"));
        Assert.Null(store.Load("..\\evil"));
    }
}
