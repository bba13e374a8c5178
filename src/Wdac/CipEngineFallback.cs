using Microsoft.Security.CodeIntegrity;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;

namespace ValbeLor.Wdac;

/// <summary>
/// Chooses between the inbox ConfigCI converter (<c>Microsoft.SecureBoot.UserConfig.XmlPolicy</c>
/// in <c>Microsoft.ConfigCI.Commands.dll</c>) and the package converter. The state is
/// loaded once per process and cached.
/// </summary>
public static partial class CipEngineFallback
{
    private static readonly string DefaultStateFile = Path.Combine(ProtectedStore.Root, "engine-fallback.txt");

    /// <summary>Per-process, relocatable for tests.</summary>
    internal static string StateFile = DefaultStateFile;

    /// <summary>
    /// Set tells "not loaded yet" apart from a loaded null Reason.
    /// </summary>
    private static (bool Set, string? Reason) state;
    private static readonly object Sync = new();

    /// <summary>
    /// Returns false both when nothing is found and when a found engine does not bind. Only the
    /// second case is logged.
    /// </summary>
    internal static Func<bool> InboxAvailable = () =>
    {
        var candidate = InboxConfigCiEngine.Find();
        if (candidate is null) return false;
        // A found engine whose converter does not bind is reported as such.
        var failure = candidate.ApiFailure();
        if (failure is null) return true;
        RemoteLog.Error("wdac", "inbox ConfigCI found, but its converter does not bind — staying on the package",
            new { reasonCode = failure is ConfigCiApiMismatchException ? "configci_api_mismatch" : "configci_failed",
                version = candidate.Version, error = failure.Message });
        return false;
    };

    internal static Func<string> AgentVersion = () => AgentInfo.Version;

    /// <summary>Shelf copy of the active base.</summary>
    internal static string ActiveBaseCip = WdacShelfService.DefaultActiveBaseCip;

    /// <summary>Cached engine-fallback state, loaded on first use.</summary>
    public static string? Reason
    {
        get
        {
            lock (Sync)
            {
                // Load runs at most once per process until Reset, under the lock.
                if (!state.Set) state = (true, Load());
                return state.Reason;
            }
        }
    }

    /// <summary>
    /// A non-null Reason means the inbox converter is preferred.
    /// </summary>
    public static bool PreferInbox => Reason is not null;

    /// <summary>Build stamps differ per engine, so a policy built with one converter is not reused under the other.</summary>
    public static string CacheTag => PreferInbox ? "engine=configci" : "engine=package";

    /// <summary>
    /// The next Reason read reloads from StateFile.
    /// </summary>
    internal static void Reset() { lock (Sync) state = default; }
}

public sealed class PackageCipEngine : ICipEngine
{
    public string Name => "package";

    /// <summary>
    /// Version is trimmed to three parts, major.minor.build.
    /// </summary>
    public string Version { get; } =
        typeof(Policy).Assembly.GetName().Version?.ToString(3) ?? "?";

    public byte[] Convert(byte[] xml)
    {
        using var input = new MemoryStream(xml, writable: false);
        using var output = new MemoryStream();
        Policy.ConvertFromCodeIntegrityPolicy(input, output);
        return output.ToArray();
    }
}

public sealed class InboxConfigCiEngine : ICipEngine
{
    public const string TypeName = "Microsoft.SecureBoot.UserConfig.XmlPolicy";

    private static readonly SecurityIdentifier TrustedInstaller =
        new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");

    internal static string WorkDir = Path.Combine(ProtectedStore.Root, "configci-work");

    private readonly string path;
    private readonly Lazy<ConfigCiApi> api;

    private InboxConfigCiEngine(string path, string version)
    {
        this.path = path;
        Version = version;
        // The assembly is loaded only on the first api.Value. Lazy caches a thrown exception, so
        // every later access rethrows the same failure.
        api = new Lazy<ConfigCiApi>(() => ConfigCiApi.Bind(
            Assembly.LoadFrom(this.path).GetType(TypeName, throwOnError: false)
            ?? throw new ConfigCiApiMismatchException($"{TypeName}: no such type in {this.path}")));
    }

    public string Name => "configci";

    /// <summary>Whether the inbox converter (type + constructor + method) still binds. NOT whether it finds a converter.</summary>
    public string? ApiError() => ApiFailure()?.Message;

    /// <summary>
    /// The reason <see cref="Convert"/> would fail, as a TYPE: a mismatch must not share
    /// a reason code with a merely damaged engine file.
    /// </summary>
    public Exception? ApiFailure()
    {
        // Binding errors are returned, not thrown, so callers can tell a mismatch apart from other
        // failures.
        try { _ = api.Value; return null; }
        catch (Exception ex) { return ex; }
    }

    public string? Version { get; }

    /// <summary>The first candidate that passes the inbox-file check, or null.</summary>
    public static InboxConfigCiEngine? Find()
    {
        if (!OperatingSystem.IsWindows()) return null;
        foreach (string candidate in Candidates())
        {
            try
            {
                // A file that fails the check is skipped. IO and access errors are skipped too,
                // and any other exception propagates.
                if (!IsInboxFile(candidate)) continue;
                var v = FileVersionInfo.GetVersionInfo(candidate);
                // Returned without checking that the converter binds. Callers use ApiFailure for
                // that.
                return new InboxConfigCiEngine(candidate, v.FileVersion ?? "?");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
        }
        return null;
    }

    /// <summary>
    /// Candidate converter DLLs: the GAC_MSIL copies newest-first by directory name,
    /// then the amd64 WinSxS components newest-first by component version.
    /// </summary>
    internal static IEnumerable<string> Candidates()
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        string gac = Path.Combine(windows, "Microsoft.NET", "assembly", "GAC_MSIL", "Microsoft.ConfigCI.Commands");
        // GAC candidates always come before WinSxS ones. They are ordered by directory name text,
        // not by parsed version.
        if (Directory.Exists(gac))
            foreach (string dir in Directory.EnumerateDirectories(gac).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
                yield return Path.Combine(dir, "Microsoft.ConfigCI.Commands.dll");

        string winSxs = Path.Combine(windows, "WinSxS");
        if (!Directory.Exists(winSxs)) yield break;

        // The list is materialised so the whole WinSxS listing is sorted before any candidate is
        // yielded.
        string[] components = Directory.EnumerateDirectories(winSxs, "amd64_microsoft.configci.commands_31bf3856ad364e35_*")
            .OrderByDescending(d => ComponentVersion(Path.GetFileName(d)))
            .ToArray();
        foreach (string component in components)
            yield return Path.Combine(component, "Microsoft.ConfigCI.Commands.dll");
    }

    /// <summary>
    /// WinSxS component directories carry their version in the fourth name segment
    /// (<c>&lt;arch&gt;_&lt;name&gt;_&lt;token&gt;_&lt;version&gt;_…</c>); unparseable names rank as 0.0.
    /// </summary>
    internal static Version ComponentVersion(string directoryName)
    {
        string[] parts = directoryName.Split('_');
        // Example: "amd64_microsoft.configci.commands_31bf3856ad364e35_10.0.22621.1_none_x" gives
        // 10.0.22621.1.
        if (parts.Length < 4 || !System.Version.TryParse(parts[3], out var v)) return new Version(0, 0);
        return v;
    }

    /// <summary>Only a PE image owned by TrustedInstaller counts as the inbox file.</summary>
    private static bool IsInboxFile(string file)
    {
        if (!File.Exists(file)) return false;
        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Span<byte> magic = stackalloc byte[2];
            // A short file or first bytes other than "MZ" is rejected before the owner is read.
            if (fs.Read(magic) != 2 || magic[0] != (byte)'M' || magic[1] != (byte)'Z') return false;
        }
        if (!OperatingSystem.IsWindows()) return false;

        // The owner must equal the TrustedInstaller SID exactly. An owner that is not a
        // SecurityIdentifier fails.
        return new FileInfo(file).GetAccessControl().GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier fileOwner
            && fileOwner == TrustedInstaller;
    }

    public byte[] Convert(byte[] xml)
    {
        // The inbox conversion works through files under WorkDir.
        return api.Value.Convert(xml, WorkDir);
    }
}

/// <summary>Thrown when a shipped ConfigCI binary no longer exposes the expected converter.</summary>
public sealed class ConfigCiApiMismatchException : Exception
{
    public ConfigCiApiMismatchException(string message) : base(message) { }
}
