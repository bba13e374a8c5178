using ValbeLor.Pairing;

namespace ValbeLor.Tests;

public class PairingTests
{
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
