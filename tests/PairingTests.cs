using ValbeLor.Pairing;

namespace ValbeLor.Tests;

public class PairingTests
{
    [Fact]
    public void A_stored_pairing_survives_a_reload_and_is_gone_after_delete()
    {
        using var dir = new TempDir();
        var store = new PairingStore(dir.File("pairing.json"));
        var expires = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        store.Save(new PairingRecord
        {
            BaseUrl = "http://127.0.0.1:5080", DeviceId = "dev-1", PairingId = "p-1", PairingSecret = "secret",
            Code = "123456", ExpiresAt = expires,
            Approved = new PairingStatus("approved", "123456", expires, null, "agent-1", "agent-secret", "fam-1",
                new PairingAssignment("S-1-5-21-1-2-3-1001", "child-1")),
        });

        var loaded = new PairingStore(dir.File("pairing.json")).Load()!;
        Assert.Equal(("http://127.0.0.1:5080", "dev-1", "p-1", "secret", "123456", expires),
            (loaded.BaseUrl, loaded.DeviceId, loaded.PairingId, loaded.PairingSecret, loaded.Code, loaded.ExpiresAt));
        Assert.Equal("agent-1", loaded.Approved!.DeviceAgentId);
        Assert.Equal("S-1-5-21-1-2-3-1001", loaded.Approved.Assignment!.Sid);

        store.Delete();
        Assert.Null(store.Load());
    }

    [Fact]
    public void A_damaged_pairing_file_reads_as_none()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("pairing.json"), "{\"PairingId\":");
        Assert.Null(new PairingStore(dir.File("pairing.json")).Load());
    }

    [Fact]
    public void Routes_are_the_configured_pinnable_entry_points_with_the_given_one_first()
    {
        using var dir = new TempDir();
        using var settings = new ConfigFile(dir, new AgentConfig { BackendUrls = ["http://127.0.0.1:5080/", "http://plain.example", "http://127.0.0.2:5080"] });
        Assert.Equal(["http://127.0.0.1:5080", "http://127.0.0.2:5080"], PairingRoutes.For(AgentConfig.Current));
        Assert.Equal(["http://127.0.0.2:5080", "http://127.0.0.1:5080"], PairingRoutes.Siblings("http://127.0.0.2:5080"));
        Assert.Equal(["https://elsewhere.example"], PairingRoutes.Siblings("https://elsewhere.example"));
    }
}
