using System.Text;
using ValbeLor.Wdac;
using Microsoft.Win32;

namespace ValbeLor;

/// <summary>
/// Builds the RALVIDOR WDAC policy from the actual install on disk and applies it.
/// The policy is rebuilt only when the contents of the install directory changed
/// since the last build.
/// </summary>
public static class WdacPolicyBuilder
{
    public const string PolicyName = "RALVIDOR Enforcement";

    private static readonly string StateDir = ProtectedStore.Root;
    private static readonly string OutputCip = Path.Combine(StateDir, "ralvidor-enforcement.cip");
    private static readonly string StampFile = Path.Combine(StateDir, "wdac-build-stamp.txt");
    private static readonly string PolicyIdFile = Path.Combine(StateDir, "wdac-policy-id.txt");

    /// <summary>Activates a built base policy through CiTool --update-policy.</summary>
    internal static Func<string, bool, BaseActivation> ActivateBase =
        new BaseActivator(cip => SystemUtil.RunCiTool("--update-policy \"" + cip + "\"") is not null).Activate;

    /// <summary>
    /// Builds the policy if and only if the install changed since the last build.
    /// Returns true when the on-disk policy is usable.
    /// </summary>
    public static bool EnsureCurrent(IWdacCompiler? compiler = null)
    {
        try
        {
            string installDir = AppContext.BaseDirectory.TrimEnd('\\', '/');

            // Tagged with the converter engine, so switching engines forces a rebuild.
            string stamp = "xml-5:" + CipEngineFallback.CacheTag
                         + ":" + ComputeInstallStamp(installDir);

            ProtectedStore.EnsureDirectory(StateDir);
            // A stamp file that the store does not trust reads as null, so it never matches and
            // the policy is rebuilt.
            string? builtStamp = ProtectedStore.IsTrusted(StampFile)
                ? File.ReadAllText(StampFile).Trim() : null;

            // Both checks must pass. A damaged cip is rebuilt even when the stamp still matches.
            if (WdacShelfService.IsIntact(OutputCip) && stamp == builtStamp)
                return true;

            // The support gate is checked only after the fast path, so an intact, current policy
            // still returns true on a gated system.
            if (WdacSupport.UnavailableReason is { } gated)
            {
                ProtectionState.WdacUnsupported(gated);
                return false;
            }

            RemoteLog.Info("wdac", "rebuilding policy — install contents changed or first run",
                new { installDir });

            var spec = new WdacPolicySpec(
                "base",
                WdacPlanner.BasePolicyId,
                WdacPlanner.BasePolicyId, // stable PolicyID: only the content changes
                PolicyName,
                null,
                Array.Empty<WdacRule>(),
                Array.Empty<WdacRule>());

            // The build goes to a temp file so a failed compile leaves the previous cip in place.
            string tmpFile = OutputCip + ".tmp";
            // A leftover temp file is removed first so the File.Exists check below cannot pass on
            // stale output.
            try { File.Delete(tmpFile); } catch { }

            if (!(compiler ?? new XmlWdacCompiler()).Compile(spec, tmpFile) || !File.Exists(tmpFile))
            {
                RemoteLog.Error("wdac", "policy build failed", new { installDir });
                return false;
            }

            // The old hash sidecar goes before the cip is replaced; the new one is
            // written once the new cip is in place.
            try { File.Delete(OutputCip + ".sha256"); } catch { }
            File.Move(tmpFile, OutputCip, overwrite: true);
            File.WriteAllText(OutputCip + ".sha256", WdacShelfService.HashOf(OutputCip));
            // The stamp is written last. A failure before this line leaves the old stamp, so the
            // next run rebuilds.
            File.WriteAllText(StampFile, stamp);
            // RemoveStrict falls back to this file when CiTool's list cannot be read.
            File.WriteAllText(PolicyIdFile, WdacPlanner.BasePolicyId);

            RemoteLog.Info("wdac", "policy built", new { policyId = WdacPlanner.BasePolicyId });
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including one partway through the file replacement, returns false.
            RemoteLog.Error("wdac", "EnsureCurrent failed", new { ex.Message });
            return false;
        }
    }

    /// <summary>Activates the already-built policy in Enforced mode.</summary>
    public static bool DeployStrict()
        => DeployStrict(out _, out _);

    /// <summary>
    /// Reason-carrying variant for the IPC worker. <paramref name="inventoryBase"/>
    /// tells whether the shelved active base was the policy that got activated.
    /// </summary>
    public static bool DeployStrict(out string? reason, out bool inventoryBase)
    {
        // Below the supported Windows build nothing is activated at all.
        if (!WindowsSupport.Supported)
        {
            inventoryBase = false;
            reason = "windows_unsupported";
            return false;
        }

        // The shelved active base is preferred; the policy built from this install
        // is the fallback.
        inventoryBase = WdacShelfService.IsIntact(WdacShelfService.DefaultActiveBaseCip);
        // The inventoryBase out value reports which of the two was chosen.
        string? cip = inventoryBase ? WdacShelfService.DefaultActiveBaseCip
                    : WdacShelfService.IsIntact(OutputCip) ? OutputCip : null;

        // The gate is reported only when nothing is on disk to activate.
        if (cip is null && WdacSupport.UnavailableReason is { } gated)
        {
            ProtectionState.WdacUnsupported(gated);
            reason = gated;
            return false;
        }

        if (cip is null)
        {
            RemoteLog.Warn("wdac", "DeployStrict called with no intact built policy on disk", null);
            reason = "no_policy_built";
            return false;
        }

        var activation = ActivateBase(cip, inventoryBase);

        // Let the engine fallback react, then retry with the policy built from
        // this install.
        if (activation != BaseActivation.Enforced)
        {
            // EnsureCurrent's result is ignored. The IsIntact check below decides whether the
            // retry happens.
            bool switched = CipEngineFallback.TrySwitch(cip, activation);
            if (switched) EnsureCurrent();

            // Retry when the engine switched, or when the first attempt used the shelved base.
            // inventoryBase is cleared so the caller knows the built policy was used.
            if ((switched || inventoryBase) && WdacShelfService.IsIntact(OutputCip))
            {
                inventoryBase = false;
                activation = ActivateBase(OutputCip, false);
            }
        }

        switch (activation)
        {
            case BaseActivation.Enforced:
                reason = null;
                TamperGuard.StrictDeployed();
                return true;
            // A rolled-back canary still counts as deployed, with a reason, and never reports the
            // shelved base.
            case BaseActivation.RolledBack:
                inventoryBase = false;
                reason = "canary_rolled_back";
                TamperGuard.StrictDeployed();
                return true;
            case BaseActivation.CiToolFailed:
                RemoteLog.Error("wdac", "CiTool --update-policy failed",
                    new { policy = Path.GetFileName(cip) });
                reason = "citool_failed";
                return false;
            // A canary that ran, with or without its rollback, also after the retry.
            default:
                reason = "canary_failed";
                return false;
        }
    }

    /// <summary>
    /// Removes the deployed RALVIDOR policies (uninstall path). CiTool's list of deployed
    /// policies wins over the local policy-id file whenever it can be read.
    /// </summary>
    public static bool RemoveStrict()
    {
        // Ids are deduplicated case-insensitively.
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        if (ProtectedStore.IsTrusted(PolicyIdFile))
        {
            string id = CiToolOutput.NormalizeId(File.ReadAllText(PolicyIdFile));
            // Only an id that parses as a GUID is kept.
            if (Guid.TryParse(id, out _)) ids.Add(id);
        }
        IReadOnlyList<string>? deployed = ScanDeployedRalvidorPolicyIds();
        if (deployed is not null)
        {
            // A successful scan replaces the file's id. An id that is no longer deployed is not
            // removed again.
            ids.Clear();
            foreach (var d in deployed) ids.Add(d);
        }
        if (ids.Count == 0)
        {
            // "empty" is only true when the rescan finished.
            if (deployed is not null) TamperGuard.StrictRemoved();
            return deployed is not null; // null = scan failure: empty ≠ success
        }

        bool allOk = true, removedBase = false;
        foreach (string id in ids)
        {
            bool ok = SystemUtil.RunCiTool("--remove-policy " + id) is not null;
            allOk &= ok;
            // removedBase is set only when removing the base id succeeded.
            if (ok && string.Equals(CiToolOutput.NormalizeId(id), WdacPlanner.BasePolicyId, StringComparison.OrdinalIgnoreCase)) removedBase = true;
        }

        // The removed state is recorded when everything went, the base went, or the
        // base was never among the policies.
        if (allOk || removedBase || !ids.Any(id =>
                string.Equals(CiToolOutput.NormalizeId(id), WdacPlanner.BasePolicyId, StringComparison.OrdinalIgnoreCase)))
            TamperGuard.StrictRemoved();
        return allOk;
    }

    /// <summary>True when an RALVIDOR policy is currently deployed (per CiTool).</summary>
    public static bool IsStrictDeployed()
    {
        var ids = ScanDeployedRalvidorPolicyIds();
        // A failed scan reports deployed, so a read error never looks like removal.
        return ids is null || ids.Any(); // scan failure → don't trust "removed"
    }

    /// <summary>
    /// Outcome-aware variant: null means CiTool could not be read this cycle.
    /// </summary>
    public static bool? TryIsStrictDeployed()
    {
        var ids = ScanDeployedRalvidorPolicyIds();
        return ids is null ? null : ids.Count > 0;
    }

    /// <summary>RALVIDOR CI policy IDs deployed right now per CiTool (unparseable → null).</summary>
    private static IReadOnlyList<string>? ScanDeployedRalvidorPolicyIds()
    {
        string? raw = SystemUtil.RunCiTool("--list-policies --json");
        if (raw is null) return null;
        var deployed = CiToolOutput.Parse(raw);
        if (deployed is null) return null;
        // Any deployed policy whose friendly name contains "RALVIDOR" in any case counts, including
        // "RALVIDOR Enforcement".
        return deployed.Where(p => p.FriendlyName.Contains("RALVIDOR", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.PolicyId).ToList();
    }

    /// <summary>
    /// Deterministic fingerprint of the install directory: relative path + size +
    /// last-write time for every file. Cheap to compute, changes on any reinstall.
    /// </summary>
    internal static string ComputeInstallStamp(string installDir)
    {
        var sb = new StringBuilder();
        // A missing directory yields "", giving a stamp that ends in ":" and is the same on every
        // run.
        if (!Directory.Exists(installDir)) return "";

        // Sorting makes the hash independent of enumeration order. Full paths are hashed, so
        // moving the install also changes the stamp.
        foreach (string f in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var fi = new FileInfo(f);
            // Each line reads full path|length|UTC ticks, e.g.
            // "...\agent.dll|52736|638400000000000000".
            sb.Append(f).Append('|').Append(fi.Length).Append('|').Append(fi.LastWriteTimeUtc.Ticks).Append('\n');
        }
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        // The result is 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }
}
