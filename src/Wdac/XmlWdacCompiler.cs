using System.Diagnostics;
using System.Xml.Linq;

namespace ValbeLor.Wdac;

/// <summary>Builds the WDAC policy XML for a spec and converts it to a .cip file, trying each
/// available engine in turn.</summary>
public sealed class XmlWdacCompiler : IWdacCompiler
{
    private readonly IWdacFileInspector inspector;
    private readonly string installDir;
    private readonly Func<XDocument> template;
    private readonly IReadOnlyList<Func<ICipEngine>> engines;
    private readonly Func<byte[], string> readBackPolicyId;

    /// <summary>The .cip engines are tried in order. The first that converts, and whose PolicyID
    /// reads back as asked, is taken.</summary>
    public XmlWdacCompiler(IWdacFileInspector? inspector = null, string? installDir = null,
        Func<XDocument>? template = null, IReadOnlyList<Func<ICipEngine>>? engines = null,
        Func<byte[], string>? readBackPolicyId = null)
    {
        this.inspector = inspector ?? new WindowsFileInspector();
        this.installDir = (installDir ?? AppContext.BaseDirectory).TrimEnd('\\', '/');
        this.template = template ?? MicrosoftSignersTemplate.Build;
        this.engines = engines;
        this.readBackPolicyId = readBackPolicyId ?? CipFormat.ReadBackPolicyId;
    }

    /// <summary>
    /// The inbox engine is looked up once per process and may be null, in which case its factory
    /// yields null and is skipped.
    /// </summary>
    private static readonly Lazy<InboxConfigCiEngine?> Inbox =
        new(InboxConfigCiEngine.Find);

    public WdacPolicyReport? LastReport { get; private set; }

    public WdacCompileOutcome? LastOutcome { get; private set; }

    /// <summary>Raised after every compile, with what ran and what the CIP came out as.</summary>
    public static event Action<WdacCompileOutcome>? Compiled;

    public bool Compile(WdacPolicySpec spec, string outputCip)
    {
        // When support is unavailable this returns false without setting LastOutcome or raising
        // Compiled.
        if (WdacSupport.Unavailable) return false;
        var started = Stopwatch.StartNew();
        WdacCompileOutcome? outcome;
        try { outcome = CompileCore(spec, outputCip, started); }
        catch (Exception e)
        {
            outcome = new WdacCompileOutcome(false, null, null, null, "generate", Short(e.Message));
            RemoteLog.Error("wdac", "spec compile failed", new { spec.Kind, spec.ShelfId, error = e.Message });
        }
        // Any failed outcome deletes the file at outputCip, including one left by an earlier run
        // or a partial write, and delete errors are ignored.
        if (outcome is not { Ok: true }) Discard(outputCip);
        LastOutcome = outcome;
        // Compiled is static, so it fires for every instance, on failure as well as success. A
        // throwing observer is only logged and does not change the result.
        try { Compiled?.Invoke(outcome); }
        catch (Exception e) { RemoteLog.Warn("wdac", "compile observer failed", new { error = e.Message }); }
        return outcome is { Ok: true };
    }

    private WdacCompileOutcome CompileCore(WdacPolicySpec spec, string outputCip, Stopwatch started)
    {
        // Only base policies scan the install directory. Files that Inspect returns null for are
        // dropped.
        var policyDirFiles = spec.Kind == "base"
            ? inspector.PolicyFiles(installDir).Select(inspector.Inspect).OfType<WdacFileFacts>().ToArray()
            : Array.Empty<WdacFileFacts>();

        var (doc, report) = WdacPolicyXml.Build(spec, new WdacPolicyInputs(
            installDir,
            spec.Kind == "base" ? template() : null,
            policyDirFiles,
            inspector.Inspect,
            null));

        // This covers only building the XML; conversion time is in the total.
        var generated = started.Elapsed;
        byte[] source;
        // The XML is serialized once, and every engine gets the same bytes.
        using (var buffer = new MemoryStream())
        {
            doc.Save(buffer);
            source = buffer.ToArray();
        }
        var attempts = new List<string>();
        string? reason = null;
        // Injected engines replace the built-in order entirely.
        var candidates = engines ?? (CipEngineFallback.PreferInbox
            ? new Func<ICipEngine>[] { () => (ICipEngine)Inbox.Value!, () => new PackageCipEngine() }
            : new Func<ICipEngine>[] { () => new PackageCipEngine(), () => Inbox.Value! });
        foreach (var make in candidates)
        {
            ICipEngine? engine;
            try { engine = make(); }
            catch (Exception skipped)
            {
                // An engine that cannot be created is recorded and the next one is tried.
                attempts.Add("engine unavailable: " + Short(skipped.Message));
                reason ??= "engine_unavailable";
                continue;
            }
            // A null engine adds no attempt, so if every factory yields null the result is "no
            // engine on this machine".
            if (engine is null) continue;

            byte[] cip;
            try { cip = engine.Convert(source); }
            catch (Exception failed)
            {
                attempts.Add($"{engine.Name} {engine.Version}: {failed.GetType().Name}: {Short(failed.Message)}");
                // reason keeps only the first failure cause; later failures add to attempts but do
                // not replace it.
                reason ??= failed is ConfigCiApiMismatchException
                    ? "configci_api_mismatch"
                    : engine.Name + "_failed";
                RemoteLog.Warn("wdac", "policy convert failed, trying the next engine",
                    new
                    {
                        kind = spec.Kind,
                        shelfId = spec.ShelfId,
                        engine = engine.Name,
                        version = engine.Version,
                        error = Short(failed.Message)
                    });
                continue;
            }

            var format = CipFormat.Version(cip);
            var rejected = Check(spec, cip, format, engine.Name);
            if (rejected is null)
            {
                File.WriteAllBytes(outputCip, cip);
                // LastReport changes only on success, so after a failure it still holds the last
                // accepted report.
                LastReport = report;
                // Fallback is reported only when a non-package engine wins. The cause prefers
                // CipEngineFallback.Reason, then the first failure, then "package_unavailable".
                var engineReason = engine.Name == "package" ? null : CipEngineFallback.Reason ?? reason ?? "package_unavailable";
                RemoteLog.Info("wdac", "policy compiled",
                    new
                    {
                        kind = spec.Kind,
                        shelfId = spec.ShelfId,
                        ralvidorFiles = report.RalvidorFiles,
                        allow = report.AllowRules,
                        deny = report.DenyRules,
                        engine = engine.Name,
                        version = engine.Version,
                        formatVersion = format,
                        fellBack = engineReason,
                        convertMs = (int)generated.TotalMilliseconds,
                        compileMs = (int)started.Elapsed.TotalMilliseconds,
                        notes = report.Notes.Take(40).ToArray()
                    });
                // On success, Error still lists the rejected attempts that came before.
                return new WdacCompileOutcome(true, engine.Name, engine.Version, format, engineReason,
                    attempts.Count == 0 ? null : string.Join(" | ", attempts));
            }
            attempts.Add($"{engine.Name} {engine.Version}: {rejected}");
            reason ??= rejected.StartsWith("format", StringComparison.Ordinal) ? "format_unknown" : "readback_failed";
            RemoteLog.Warn("wdac", "compiled policy rejected, trying the next engine",
                new
                {
                    kind = spec.Kind,
                    shelfId = spec.ShelfId,
                    engine = engine.Name,
                    version = engine.Version,
                    formatVersion = format,
                    problem = rejected
                });
        }

        var detail = attempts.Count == 0 ? "no engine on this machine" : string.Join(" | ", attempts);
        RemoteLog.Error("wdac", "policy convert failed", new { spec.Kind, spec.ShelfId, error = detail });
        return new WdacCompileOutcome(false, null, null, null, reason ?? "no_engine", Short(detail, 2000));
    }

    /// <summary>Why a compiled CIP is rejected, or null when it is accepted.</summary>
    private string? Check(WdacPolicySpec spec, byte[] cip, uint? format, string engine)
    {
        if (cip.Length == 0) return "readback: empty output";
        // A null format or one outside 3..11 inclusive is rejected; 3 and 11 pass.
        if (format is not (>= 3 and <= 11))
            return $"format version {format?.ToString() ?? "-"} is not one CI reads (3..11)";
        string actual;
        try { actual = readBackPolicyId(cip); }
        catch (Exception e) when (e is TypeLoadException or FileLoadException or FileNotFoundException or
                                       MissingMemberException or TypeInitializationException)
        {
            // Without a decoder, only output from the package is rejected.
            return engine == "package" ? "readback: " + Short(e.Message) : null;
        }
        catch (Exception e) { return "readback: " + Short(e.Message); }
        // The read-back id is compared case-insensitively with the normalized requested id.
        if (!string.Equals(actual, CiToolOutput.NormalizeId(spec.PolicyId), StringComparison.OrdinalIgnoreCase))
            return "readback: policy id " + actual + " is not " + CiToolOutput.NormalizeId(spec.PolicyId);
        return null;
    }

    /// <summary>
    /// Truncates to max characters; a 450-character message keeps its first 300.
    /// </summary>
    private static string Short(string s, int max = 300) => s.Length <= max ? s : s[..max];

    private static void Discard(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
