using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace ValbeLor.Wdac;

/// <summary>
/// Which Windows editions the strict protection can exist on at all. Home editions (EditionID "Core…") count as
/// unavailable unless a code integrity policy engine is present.
/// </summary>
public static class WdacSupport
{
    /// <summary>Machine-readable name for the log and the UI — never displayed itself.</summary>
    public const string HomeReason = "wdac_unavailable_home";

    private static bool probed;
    private static string? reason;

    /// <summary>One reason per process, probed once; a probe that throws reads as supported.</summary>
    public static string? UnavailableReason
    {
        get
        {
            lock (Sync)
            {
                if (probed) return reason;
                // Set before probing so a throwing probe is not retried; it stays "supported" for
                // the process.
                probed = true;
                try
                {
                    var facts = Facts();
                    reason = Decide(facts.EditionId, facts.TemplatePresent, facts.ConfigCiPresent);
                    if (reason != null) RemoteLog.Info("wdac", "strict WDAC policy unavailable on this Windows edition — launcher and process guard only", new { editionId = facts.EditionId, templatePresent = facts.TemplatePresent, configCiPresent = facts.ConfigCiPresent, reason });
                }
                catch (Exception e)
                {
                    reason = null;
                    RemoteLog.Warn("wdac", "WDAC support probe failed", new { error = e.Message });
                }
                return reason;
            }
        }
    }

    /// <summary>False on every edition other than Home.</summary>
    public static bool Unavailable => UnavailableReason != null;

    /// <summary>
    /// Example: "CoreSingleLanguage" without both facts gives HomeReason. "Professional" always
    /// gives null.
    /// </summary>
    internal static string? Decide(string? editionId, bool templatePresent, bool configCiPresent) =>
        IsHomeEdition(editionId) && !(templatePresent && configCiPresent) ? HomeReason : null;

    /// <summary>
    /// Surrounding spaces and case are ignored; null is never Home.
    /// </summary>
    internal static bool IsHomeEdition(string? editionId) =>
        editionId != null && editionId.Trim().StartsWith("Core", StringComparison.OrdinalIgnoreCase);

    /// <summary>Production probe: the registry's edition name and whether a policy engine can be loaded.</summary>
    private static (string? EditionId, bool TemplatePresent, bool ConfigCiPresent) ReadFacts()
    {
        string? editionId = null;
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            editionId = key?.GetValue("EditionID")?.ToString();
        }
        // The template fact is always true here, so on Home the decision rests on a policy engine
        // being found.
        return (editionId, true, PackageEngineLoads() || InboxConfigCiEngine.Find() != null);
    }

    /// <summary>
    /// Kept out of line so a failure to load the referenced assembly surfaces inside this try
    /// rather than when the caller is compiled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool PackageEngineLoads()
    {
        try { return LoadPackageAssembly() is not null; }
        catch (Exception) { return false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Assembly LoadPackageAssembly() => typeof(Microsoft.Security.CodeIntegrity.Policy).Assembly;

    /// <summary>Test seam: forgets the memo and optionally substitutes the facts.</summary>
    internal static void Reset(Func<(string? EditionId, bool TemplatePresent, bool ConfigCiPresent)>? facts = null)
    {
        lock (Sync)
        {
            probed = false;
            reason = null;
            // Facts is swapped under the same lock the getter reads it under, so a probe never
            // mixes old and new sources.
            Facts = facts ?? ReadFacts;
        }
    }

    internal static Func<(string? EditionId, bool TemplatePresent, bool ConfigCiPresent)> Facts = ReadFacts;

    private static readonly object Sync = new();
}
