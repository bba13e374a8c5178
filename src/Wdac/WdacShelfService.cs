namespace ValbeLor.Wdac;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sessions;

/// <summary>WDAC activation; one per agent, mutations under one lock.</summary>
public sealed class WdacShelfService : IShelfEnforcer
{
    private readonly IWdacCompiler compiler;
    private readonly ICiTool ciTool;
    private readonly string cacheDir;
    private WdacPlan? plan;
    private bool? lastLockDownOk;
    private readonly string activeBaseCip;
    private readonly Lazy<string> installStamp;
    private readonly Func<string, bool, BaseActivation> activateBase;
    private readonly Func<bool> childSignedIn;
    private readonly SemaphoreSlim buildGate = new(1, 1);
    private readonly object sync = new();
    private Task prebuild = Task.CompletedTask;

    public WdacShelfService(IWdacCompiler compiler, ICiTool ciTool, string cacheDir, string? activeBaseCip = null, Func<string>? installStamp = null, Func<bool>? childSignedIn = null, Func<string, bool, BaseActivation>? activateBase = null)
    {
        this.compiler = compiler; this.ciTool = ciTool; this.cacheDir = cacheDir;
        this.activeBaseCip = activeBaseCip ?? DefaultActiveBaseCip;
        // The default treats a successful UpdatePolicy as Enforced and ignores the locked flag. It
        // never reports RolledBack or CanaryFailed.
        this.activateBase = activateBase ?? ((cip, _) => ciTool.UpdatePolicy(cip) ? BaseActivation.Enforced : BaseActivation.CiToolFailed);
        this.childSignedIn = childSignedIn ?? (() => true);
        this.installStamp = new Lazy<string>(installStamp ?? (() => WdacPolicyBuilder.ComputeInstallStamp(AppContext.BaseDirectory)));
        ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(this.activeBaseCip)));
        ProtectedStore.EnsureDirectory(cacheDir);
    }

    /// <summary>The armed plan; null until the first share applies. Dashboard thread-safe snapshot.</summary>
    public WdacPlan? Plan { get { lock (sync) return plan; } }

    /// <summary>True once a share has delivered — whether or not enforcement could run.</summary>
    public bool PlanKnown => Plan is not null;

    public Task SetPlan(WdacPlan newPlan)
    {
        // Base + one per shelf compile off the caller's thread: hashing large binaries is slow, and the caller must only do bookkeeping.
        // This warms the caches and refreshes the remembered locked-down base; activation is left to Apply and LockDown.
        lock (sync)
        {
            plan = newPlan;
            List<WdacPolicySpec> specs = [newPlan.LockedBase, .. newPlan.ShelfApps.Keys.Select(a => newPlan.BaseFor([a])), .. newPlan.Supplementals.Values];
            prebuild = Task.Run(() =>
            {
                // The engine tag is captured before compiling. If it changes mid-build, the result
                // is not published as the active base.
                var build = CipEngineFallback.CacheTag;
                try
                {
                    foreach (var spec in specs) EnsureCompiled(spec);
                    // Already compiled in the loop above, so this is a cache hit unless that build
                    // failed.
                    var lockedCip = EnsureCompiled(newPlan.LockedBase);
                    lock (sync)
                    {
                        // A newer SetPlan has replaced this plan; that plan's own task decides the
                        // active base.
                        if (!ReferenceEquals(plan, newPlan)) return;
                        // A build that started under another engine must not be published as this plan's active base.
                        if (lockedCip is null || build != CipEngineFallback.CacheTag) InvalidateActiveBase();
                        else PublishActiveBase(lockedCip);
                    }
                }
                catch (Exception e) { RemoteLog.Error("wdac", "background policy build failed", new { error = e.Message }); }
            });
            // The task never faults: build errors are logged inside it.
            return prebuild;
        }
    }

    /// <summary>Is this shelf one the current share declared?</summary>
    public bool KnowsShelf(string shelfId) => Plan?.ShelfApps.ContainsKey(shelfId) ?? false;

    /// <summary>Is the app on that shelf of the current share?</summary>
    public bool ShelfContains(string shelfId, string appId) => Plan?.ShelfContains(shelfId, appId) ?? false;

    /// <summary>
    /// Make the armed policies match the open shelves. Returns whether they now do; never throws.
    /// </summary>
    public bool Apply(IReadOnlyCollection<string> openShelves)
    {
        // No child signed in: nothing to enforce for.
        if (!childSignedIn()) return true;
        try { return ApplyCore(openShelves); }
        catch (Exception e) { RemoteLog.Error("wdac", "apply failed", new { error = e.Message }); return false; }
    }

    /// <summary>Retries while the plan changes under an attempt.</summary>
    private bool ApplyCore(IReadOnlyCollection<string> openShelves)
    {
        // ApplySnapshot returns null when the plan changed mid-attempt. After three such changes,
        // the apply is given up.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var current = Plan;
            if (current is null) return false;

            var observed = ApplySnapshot(current, openShelves);
            if (observed is not null) return observed.Value;
        }

        RemoteLog.Error("wdac", "apply abandoned: the plan kept changing", new { shelves = openShelves.ToArray() });
        return false;
    }

    /// <summary>One build-and-activate under the plan it computed from; <c>null</c> means the plan moved and it is retried.</summary>
    private bool? ApplySnapshot(WdacPlan current, IReadOnlyCollection<string> openShelves)
    {
        // Only shelves the current plan declares may be opened.
        if (openShelves.Any(s => !current.ShelfApps.ContainsKey(s))) return false;

        // An ordinal sort means the same set of shelves yields the same base spec whatever order
        // they arrive in.
        var spec = current.BaseFor(openShelves.OrderBy(s => s, StringComparer.Ordinal).ToArray());
        // Compiling happens outside the lock. The plan is rechecked under the lock before anything
        // is activated.
        var baseCip = EnsureCompiled(spec);
        if (baseCip is null) return false;

        var withSupplementals = openShelves.Where(current.Supplementals.ContainsKey).ToArray();
        var supplementals = new List<(WdacPolicySpec Spec, string Cip)>();
        foreach (var shelf in withSupplementals)
        {
            var cip = EnsureCompiled(current.Supplementals[shelf]);
            if (cip is null) return false;
            supplementals.Add((current.Supplementals[shelf], cip));
        }

        // Inside the lock, a failed supplemental that switches the engine returns null, so the
        // attempt reruns and rebuilds under the other engine.
        lock (sync)
        {
            // The plan changed while compiling, so nothing is activated and the caller retries
            // with the new plan.
            if (!ReferenceEquals(plan, current)) return null;

            // Supplementals first, so the base never arms without what the open shelves need.
            foreach (var (_, cip) in supplementals)
                if (!ciTool.UpdatePolicy(cip))
                    return CipEngineFallback.TrySwitch(cip, BaseActivation.CiToolFailed) ? null : false;

            // With no shelves open, the base is activated as the locked-down one.
            if (!BaseEnforced(ActivateWithFallback(spec, baseCip, openShelves.Count == 0))) return false;

            // Only supplementals of open shelves are kept; every other one of ours is removed.
            var keep = withSupplementals.Select(WdacPlanner.SupplementalPolicyId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            ProtectionState.InventoryBaseDeployed();
            var removed = RemoveSupplementals(keep, current);
            RemoteLog.Info("wdac", "shelves applied", new { shelves = openShelves.ToArray(), supplementalsRemoved = removed });
            // The removal result is returned. A leftover supplemental makes Apply report false
            // even though the base is armed.
            return removed;
        }
    }

    /// <summary>
    /// Enforces the box's quiet posture: the locked-down base is armed and any shelf supplemental is removed.
    /// Idempotent. Falls back to the remembered active base when the plan's build is unavailable.
    /// </summary>
    /// <returns><c>true</c> only when the box has actually reached its locked-down posture.</returns>
    public bool LockDown()
    {
        // No child session — skip box-wide enforcement.
        if (!childSignedIn()) return true;
        string? cip = null;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            WdacPlan? current;
            lock (sync) current = plan;
            // Reset each attempt, so a path from an earlier plan is never activated under a later
            // one.
            cip = null;
            try
            {
                cip = current is not null ? EnsureCompiled(current.LockedBase) : null;
                // With no plan, or a plan whose build fails, the remembered active base is used if
                // it still reads intact.
                if (cip is null && IsIntact(activeBaseCip)) cip = activeBaseCip;
            }
            catch (Exception e) { RemoteLog.Error("wdac", "lock-down: base not built", new { error = e.Message }); }

            lock (sync)
            {
                // The plan changed during the build, so a possibly stale cip is discarded and the
                // attempt retried.
                if (!ReferenceEquals(current, plan)) continue;

                var succeeded = false;
                try
                {
                    // Without a plan there is no spec to rebuild, so the active base is activated
                    // directly with no engine fallback.
                    succeeded = cip is not null && BaseEnforced(current is null
                        ? activateBase(cip, true)
                        : ActivateWithFallback(current.LockedBase, cip, locked: true));
                    if (succeeded) ProtectionState.InventoryBaseDeployed();
                }
                catch (Exception e) { RemoteLog.Error("wdac", "lock-down: base not deployed", new { error = e.Message }); }

                // Removal runs even when the base failed to arm; &= keeps that earlier failure.
                try { succeeded &= RemoveSupplementals(NoShelves, current); }
                catch (Exception e)
                {
                    succeeded = false;
                    RemoteLog.Error("wdac", "lock-down: supplementals not removed", new { error = e.Message });
                }

                // Logged only when the outcome changes.
                if (succeeded != lastLockDownOk)
                {
                    if (succeeded) RemoteLog.Info("wdac", "lock-down", new { enforced = succeeded, fromActiveBase = current is null && cip is not null });
                    else if (WdacSupport.Unavailable) RemoteLog.Info("wdac", "lock-down: no WDAC on this Windows edition — process guard only", null);
                    else RemoteLog.Error("wdac", "lock-down failed", new { enforced = succeeded, baseAvailable = cip is not null, fromActiveBase = current is null && cip is not null });
                }
                // Recorded on every call so the next log line appears only when the outcome flips.
                lastLockDownOk = succeeded;
                return succeeded;
            }
        }

        RemoteLog.Error("wdac", "lock-down abandoned: the plan kept changing", null);
        return false;
    }

    /// <summary>
    /// Activates the base; when it is not enforced and the engine switches, the spec is rebuilt under the other engine and
    /// activated once more. A locked-down base enforced that way becomes the remembered active base.
    /// </summary>
    private BaseActivation ActivateWithFallback(WdacPolicySpec spec, string cip, bool locked)
    {
        var result = activateBase(cip, locked);
        // No retry when already enforced or when the engine does not switch.
        if (result == BaseActivation.Enforced || !CipEngineFallback.TrySwitch(cip, result)) return result;
        // CacheKey includes the engine tag, so after the switch the same spec maps to a different
        // cache file and is rebuilt.
        var fallback = EnsureCompiled(spec);
        if (fallback is null) return result;
        result = activateBase(fallback, locked);
        // Only a locked-down activation may become the remembered active base.
        if (result == BaseActivation.Enforced && locked) PublishActiveBase(fallback);
        return result;
    }

    /// <summary>Only an actual Enforced activation counts; a refused or failed canary is reported to the protection state.</summary>
    private static bool BaseEnforced(BaseActivation result)
    {
        switch (result)
        {
            case BaseActivation.Enforced:
                return true;
            case BaseActivation.RolledBack:
                ProtectionState.BaseCheckFailed(true);
                return false;
            case BaseActivation.CanaryFailed:
                ProtectionState.BaseCheckFailed(false);
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Removes every shelf supplemental not in <paramref name="keep"/>. When the armed list cannot be read, or the base is not
    /// among it, the plan's supplemental ids are removed instead and the result reports failure.
    /// </summary>
    private bool RemoveSupplementals(HashSet<string> keep, WdacPlan? current)
    {
        var live = ciTool.ListPolicies();
        // A listing that lacks our base is treated as unreadable, so the fallback path below is
        // used.
        if (live is not null && !live.Any(p => string.Equals(p.PolicyId, WdacPlanner.BasePolicyId, StringComparison.OrdinalIgnoreCase))) live = null;

        // The fallback path always reports false, even when every removal succeeds.
        var ok = live is not null;
        var candidates = live is null
            ? (current?.ShelfApps.Keys ?? Enumerable.Empty<string>()).Select(WdacPlanner.SupplementalPolicyId)
            : live.Where(IsRalvidorSupplemental).Select(p => p.PolicyId);

        // Each removal is attempted even after an earlier one fails.
        foreach (var id in candidates.Where(id => !keep.Contains(id)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray())
            ok &= ciTool.RemovePolicy(id);
        return ok;
    }

    /// <summary>A policy supplementing our base, other than the base itself.</summary>
    private static bool IsRalvidorSupplemental(DeployedPolicy p)
        => string.Equals(p.BasePolicyId, WdacPlanner.BasePolicyId, StringComparison.OrdinalIgnoreCase)
        && !string.Equals(p.PolicyId, WdacPlanner.BasePolicyId, StringComparison.OrdinalIgnoreCase);

    /// <summary>The cached build for this spec, compiled once under the build gate; null when it cannot be built intact.</summary>
    private string? EnsureCompiled(WdacPolicySpec spec)
    {
        // Only base specs carry the install stamp, so a reinstall rebuilds bases but not
        // supplementals.
        var cip = Path.Combine(cacheDir, CacheKey(spec, installStamp.Value) + ".cip");
        if (IsIntact(cip)) return cip;

        // The check is repeated under the gate because another caller may have finished this build
        // while we waited.
        buildGate.Wait();
        var tmp = cip + ".tmp";
        try
        {
            if (IsIntact(cip)) return cip;
            // A leftover temp file from an interrupted build is cleared first.
            Discard(tmp);
            // A zero-length output counts as a failed compile.
            if (!compiler.Compile(spec, tmp) || !File.Exists(tmp) || new FileInfo(tmp).Length == 0)
            {
                Discard(tmp);
                return null;
            }
            // The old record goes before the move, so an interruption leaves the cip without a
            // record. It then reads as not intact and is rebuilt.
            Discard(cip + ".sha256");
            File.Move(tmp, cip, true);
            // The record is written last. IsIntact then rechecks trust and the hash before the
            // path is returned.
            File.WriteAllText(cip + ".sha256", HashOf(cip));
            return IsIntact(cip) ? cip : null;
        }
        catch (Exception e)
        {
            RemoteLog.Error("wdac", "policy not built", new { kind = spec.Kind, shelfId = spec.ShelfId, error = e.Message });
            Discard(tmp);
            Discard(cip + ".sha256");
            return null;
        }
        finally { buildGate.Release(); }
    }

    /// <summary>Copies a verified build to the remembered active base; its record is dropped first and written last.</summary>
    private void PublishActiveBase(string locked)
    {
        ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(activeBaseCip)));
        // The record is dropped first and copied last, so a half-copied base never reads intact.
        InvalidateActiveBase();
        var tmp = activeBaseCip + ".tmp";
        File.Copy(locked, tmp, true);
        File.Move(tmp, activeBaseCip, true);
        // The bytes are identical, so the cache's record also matches the copy.
        File.Copy(locked + ".sha256", activeBaseCip + ".sha256", true);
    }

    /// <summary>Drops the active base's record so it no longer reads intact; if that fails, the base itself goes.</summary>
    private void InvalidateActiveBase()
    {
        // If the record cannot be deleted, the base file is discarded instead so the pair cannot
        // match.
        try { File.Delete(activeBaseCip + ".sha256"); }
        catch (Exception e) { RemoteLog.Error("wdac", "stale locked base record not removed", new { error = e.Message }); Discard(activeBaseCip); }
    }

    /// <summary>The bytes are present, non-empty, trusted and hash to the record beside them. A record that will not
    /// even read does not match.</summary>
    public static bool IsIntact(string cip)
    {
        try
        {
            var record = cip + ".sha256";
            if (!ProtectedStore.IsTrusted(cip) || !ProtectedStore.IsTrusted(record) || new FileInfo(cip).Length <= 0) return false;
            // HashOf yields uppercase hex; the comparison ignores case so a lowercase record still
            // matches.
            return string.Equals(File.ReadAllText(record).Trim(), HashOf(cip), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Engine tag, spec fingerprint, install stamp (base only) and each rule file's size and write time.</summary>
    internal static string CacheKey(WdacPolicySpec spec, string installStamp = "")
    {
        // Changing the "xml-5" prefix or the engine tag invalidates every cached build. Install
        // stamp is empty for non-base kinds.
        var key = new StringBuilder("xml-5").Append('|').Append(CipEngineFallback.CacheTag).Append('|').Append(spec.Fingerprint).Append('|').Append(spec.Kind == "base" ? installStamp : "");
        foreach (var rule in spec.Allow.Concat(spec.Deny))
        {
            key.Append('\n').Append(rule.Path).Append('|');
            try
            {
                var file = new FileInfo(rule.Path);
                // Any change to a rule file's size or write time changes the key. A missing file
                // adds "-", an unreadable one "?".
                if (file.Exists) key.Append(file.Length).Append('|').Append(file.LastWriteTimeUtc.Ticks);
                else key.Append('-');
            }
            catch { key.Append('?'); }
        }
        // The result is 64 lowercase hex characters, used as the cache file name.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.ToString()))).ToLowerInvariant();
    }

    internal static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static void Discard(string path)
    {
        try { File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// An empty keep set means every supplemental of ours is removed.
    /// </summary>
    private static readonly HashSet<string> NoShelves = new(StringComparer.OrdinalIgnoreCase);

    public static readonly string DefaultActiveBaseCip = Path.Combine(ProtectedStore.Root, "base-locked.cip");

    public static readonly string DefaultCacheDir = Path.Combine(ProtectedStore.Root, "cache");
}
