using System.Text.Json;

namespace ValbeLor.Tests;

public class LogAndConfigTests
{
    private static string DataOf(RemoteLogEntry entry) => entry.Data?.GetRawText() ?? "null";

    /// <summary>What this test logged, apart from what other parts log meanwhile.</summary>
    private static RemoteLogEntry[] Taken(string tag) => RemoteLog.TakePending().Where(e => e.Tag == tag).ToArray();

    [Fact]
    public void RemoteLog_binds_every_call_shape_to_one_entry_each()
    {
        var tag = "test-" + Guid.NewGuid().ToString("N");
        RemoteLog.Info(tag, "anonymous", new { a = 1 });
        RemoteLog.Warn(tag, "pairs", ("a", 1), ("b", "x"));
        RemoteLog.Error(tag, "dictionary", new() { ["a"] = 1 });
        RemoteLog.Info(tag, "one pair", ("a", 1));
        Action<string, string, object> warn = RemoteLog.Warn;
        warn(tag, "delegate", new { c = 2 });
        RemoteLog.Info(tag, "no data");

        var entries = Taken(tag);
        Assert.Equal(["anonymous", "pairs", "dictionary", "one pair", "delegate", "no data"], entries.Select(e => e.Message));
        Assert.Equal(["info", "warn", "error", "info", "warn", "info"], entries.Select(e => e.Level));
        Assert.Equal(["{\"a\":1}", "{\"a\":1,\"b\":\"x\"}", "{\"a\":1}", "{\"a\":1}", "{\"c\":2}", "null"], entries.Select(DataOf));
        Assert.Empty(Taken(tag));
    }

    [Fact]
    public void RemoteLog_keeps_only_the_newest_entries_for_the_backend()
    {
        var tag = "test-" + Guid.NewGuid().ToString("N");
        for (var i = 0; i < RemoteLog.MaxPending + 10; i++) RemoteLog.Info(tag, "n" + i);

        var entries = Taken(tag);
        Assert.InRange(entries.Length, RemoteLog.MaxPending - 20, RemoteLog.MaxPending);
        Assert.Equal("n" + (RemoteLog.MaxPending + 10 - entries.Length), entries[0].Message);
        Assert.Equal("n" + (RemoteLog.MaxPending + 9), entries[^1].Message);
    }

    [Theory]
    [InlineData("https://family.example/api", true)]
    [InlineData("http://127.0.0.1:5080", true)]
    [InlineData("http://family.example", false)]
    [InlineData("https://user:pw@family.example", false)]
    [InlineData("ftp://family.example", false)]
    [InlineData("not a url", false)]
    public void Only_https_or_loopback_backends_are_pinnable(string url, bool pinnable) =>
        Assert.Equal(pinnable, AgentConfig.IsPinnableBackend(url));

    [Fact]
    public void A_saved_change_is_seen_through_the_config_func()
    {
        using var dir = new TempDir();
        using var settings = new ConfigFile(dir);
        Func<AgentConfig> cfg = () => AgentConfig.Current;
        Assert.Equal("enforce", cfg().Mode);
        Assert.False(cfg().HasBackend);

        var changed = cfg();
        changed.Mode = "record";
        changed.BackendUrls = ["http://127.0.0.1:5080", "http://family.example"];
        changed.DeviceAgentId = "agent-1";
        changed.DeviceSecret = "s3cret";
        changed.Save();

        var seen = cfg();
        Assert.Equal("record", seen.Mode);
        Assert.True(seen.HasBackend);
        Assert.True(seen.HasDeviceCredential);
        Assert.Contains("\"device_agent_id\"", File.ReadAllText(AgentConfig.FilePath));
    }

    [Fact]
    public void An_unreadable_settings_file_gives_the_defaults()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("config.json"), "{ not json");
        var cfg = AgentConfig.Load(dir.File("config.json"));
        Assert.Equal("enforce", cfg.Mode);
        Assert.False(cfg.HasDeviceCredential);
    }
}
