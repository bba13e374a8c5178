using System.Text.Json;
using System.Text.RegularExpressions;

namespace ValbeLor.Wdac;

/// <summary>
/// What the process learned about its own WDAC compile and activation. It
/// reports what it saw: it never owns supervision, never cancels the
/// fallback, and never changes an outcome.
///
/// One payload per change: an unchanged result produces the identical
/// payload and is not sent again.
/// </summary>
public static class WdacBuildReport
{
    /// <summary>
    /// The last engine attempt seen.
    /// </summary>
    static WdacCompileOutcome? compile;
    /// <summary>The log message every report is sent under.</summary>
    public const string Message = "wdac build report";

    static readonly object Sync = new();

    static string? citool;
    static string? canary;
    static string? lastKey;
    static bool started;
    /// <summary>
    /// Kept so a later compile report still carries the current activation.
    /// </summary>
    static string? lastActivation;   // the last non-compile result, held for later compiles

    /// <summary>
    /// The package engine's reported version when it is a numeric version of
    /// two to four parts; otherwise null.
    /// </summary>
    public static string? PackageVersion { get; } = ReadPackageVersion();

    static string? ReadPackageVersion()
    {
        try
        {
            // 2 to 4 numeric segments, taken as reported.
            var v = new PackageCipEngine().Version;
            return Regex.IsMatch(v, @"^[0-9]{1,5}(\.[0-9]{1,5}){1,3}$") ? v : null;
        }
        catch
        {
            return null;   // anything unexpected (including a constructor fault) is null
        }
    }

    /// <summary>The Windows build with its update revision, or "0" when unreadable.</summary>
    internal static Func<string> WindowsBuild = ReadWindowsBuild;

    public static void Start()
    {
        lock (Sync)
        {
            // Set under the lock so the handler is subscribed at most once; Reset does not clear
            // it.
            if (started) return;
            started = true;
        }
        XmlWdacCompiler.Compiled += Compiled;
    }

    internal static void Compiled(WdacCompileOutcome outcome)
    {
        lock (Sync) compile = outcome;
        // Only a failed or fallen-back compile is reported on its own.
        if (!outcome.Ok || outcome.FellBack) Report("compile");
    }

    internal static void Activated(BaseActivation result, CanaryResult? check)
    {
        lock (Sync)
        {
            citool = result == BaseActivation.CiToolFailed ? "failed" : "ok";
            // When CiTool failed no canary ran, so any canary text is discarded.
            canary = result == BaseActivation.CiToolFailed ? null : check?.Text;  // never probed => null, not "skipped"
        }
        var activation = result switch
        {
            BaseActivation.Enforced => "enforced",
            BaseActivation.RolledBack => "rolled_back",
            BaseActivation.CiToolFailed => "citool_failed",
            _ => "canary_failed",
        };
        Report(activation);
    }

    /// <summary>
    /// The error_class for the activation currently in effect: a failed
    /// compile first, then citool_failed, canary_failed or rolled_back,
    /// else the compile's own error class. Taken under Sync.
    /// </summary>
    static string? ErrorClassLocked(string? activation)
        => compile is { Ok: false } c ? c.ErrorClass ?? "compile_failed"
           : activation is "citool_failed" or "canary_failed" or "rolled_back" ? activation
           : compile?.ErrorClass;

    static void Report(string what)
    {
        object payload;
        bool diagnosticReason;
        lock (Sync)
        {
            // Compile reports leave the held activation as it is.
            if (what != "compile") lastActivation = what;
            var errorClass = ErrorClassLocked(lastActivation);
            payload = new
            {
                engine = compile?.Engine,
                engine_version = compile?.EngineVersion,
                package_version = PackageVersion,
                format_version = compile?.FormatVersion,
                windows_build = WindowsBuild(),
                citool,                   // "ok" | "failed" | null
                canary,
                activation = lastActivation,
                error_class = errorClass,
                fell_back = compile?.FellBack ?? false,
                error = compile?.Error,
            };
            // The serialized payload is also the dedup key; a changed Windows build alone makes it
            // new.
            var key = JsonSerializer.Serialize(payload);
            if (key == lastKey) return;
            lastKey = key;
            // Null or package_unavailable goes out as info; every other class is an error.
            diagnosticReason = errorClass is not null and not "package_unavailable";
        }
        // Any error class other than a missing package is logged as an error;
        // everything else, including the normal first enforcement, as info.
        if (diagnosticReason) RemoteLog.Error("wdac", Message, payload);
        else RemoteLog.Info("wdac", Message, payload);
    }

    /// <summary>The engine and activation context learned so far.
    /// Null when nothing was learned.</summary>
    public static WdacBuildTelemetry? Telemetry
    {
        get
        {
            lock (Sync)
            {
                // Null only before any compile or activation has been seen.
                if (compile is null && citool is null) return null;
                return new WdacBuildTelemetry(
                    compile?.Engine,
                    PackageVersion,
                    compile?.FormatVersion is { } e ? (int)e : null,
                    citool,
                    canary,
                    Code(ErrorClassLocked(lastActivation)));
            }
        }
    }

    /// <summary>Lower-case ASCII error_class value (facility vocabulary).</summary>
    static string? Code(string? s)
        => s is null ? null : new string(s.ToLowerInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_').Take(64).ToArray());

    static string ReadWindowsBuild()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var major = key?.GetValue("CurrentBuild")?.ToString() ?? "0";
            // UBR is a DWORD; CurrentBuild 100 with UBR 7 gives "100.7", and without UBR just
            // "100".
            return key?.GetValue("UBR") is int ubr ? $"{major}.{ubr}" : major;
        }
        catch
        {
            return "0";
        }
    }

    /// <summary>Test hook: forget everything learned.</summary>
    internal static void Reset()
    {
        lock (Sync)
        {
            compile = null; citool = null; canary = null; lastKey = null; lastActivation = null;
        }
    }
}
