/*
 * Holds one device's child-usage policy in a single DevicePolicyState, loaded from an
 * IDevicePolicyStore at construction and guarded by one lock. The policy covers the kiosk flag,
 * the lock, the daily limit, per-day bonus minutes and per-app allow or deny overrides. Setters
 * change the state first and then call Commit, which saves it. If that save fails, a loosening
 * change is undone before PolicyNotSavedException is thrown, while a tightening change stays in
 * memory. Tick adds active time between successive calls, drops expired overrides and throttles
 * saves. Every query first rolls the usage day to the current local date.
 */
using ValbeLor.Inventory;

namespace ValbeLor.Commands;

/// <summary>
/// Result of Evaluate: whether the app may run, plus a short reason such as "blocked", "time_up",
/// "allowed_by_parent" or "paid_session".
/// </summary>
public sealed record AppAccess(bool Allowed, string Reason);

/// <summary>The policy was not saved; a loosening change was rolled back before the throw.</summary>
public sealed class PolicyNotSavedException() : IOException("device policy not saved");

/// <summary>
/// RemainingSeconds is null when no daily limit is set, and TimeUp is true only when a limit exists
/// and nothing is left.
/// </summary>
public sealed record PolicyView(bool Kiosk, bool Locked, int? DailyLimitMinutes,
                                double UsedSeconds, double? RemainingSeconds, bool TimeUp);

public sealed class ChildPolicy
{
    /// <summary>
    /// One day in minutes (1440); CommandExecutor uses it as the upper bound for minute parameters.
    /// </summary>
    public const int MaxMinutes = 24 * 60;

    private readonly IDevicePolicyStore store;
    private readonly TimeZoneInfo zone;
    private readonly DevicePolicyState state;
    private readonly object sync = new();
    /// <summary>
    /// However long the pause between two ticks, at most 120 seconds of use are added for it.
    /// </summary>
    private static readonly TimeSpan MaxTickGap = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Without an expiry, Tick writes the state at most once per 60 seconds.
    /// </summary>
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Null until the first Tick, so that first call adds no usage.
    /// </summary>
    private DateTimeOffset? lastTick;
    /// <summary>
    /// Starting at MinValue makes the first Tick always save.
    /// </summary>
    private DateTimeOffset lastSave = DateTimeOffset.MinValue;

    public ChildPolicy(IDevicePolicyStore store, TimeZoneInfo? zone = null)
    {
        this.store = store;
        this.zone = zone ?? TimeZoneInfo.Local;
        state = store.Load();
        // Stored JSON may hold null collections; replacing them lets the rest of the class use
        // them without null checks.
        state.Bonuses ??= [];
        state.Overrides ??= new Dictionary<string, AppOverride>(StringComparer.Ordinal);
    }

    public bool Kiosk { get { lock (sync) return state.Kiosk; } }

    public bool Locked { get { lock (sync) return state.Locked; } }

    public int? DailyLimitMinutes { get { lock (sync) return state.DailyLimitMinutes; } }

    public IReadOnlyDictionary<string, AppOverride> Overrides
    {
        // Returns a copy, so callers such as ApplyOverrides can read it after the lock is
        // released.
        get { lock (sync) return new Dictionary<string, AppOverride>(state.Overrides, StringComparer.Ordinal); }
    }

    public void SetKiosk(bool on)
    {
        lock (sync)
        {
            var old = state.Kiosk;
            state.Kiosk = on;
            // Only turning kiosk off counts as loosening; turning it on stays applied even if the
            // save fails.
            Commit(old && !on, () => state.Kiosk = old);
        }
    }

    public void SetLocked(bool locked)
    {
        lock (sync)
        {
            var old = state.Locked;
            state.Locked = locked;
            Commit(old && !locked, () => state.Locked = old);
        }
    }

    public void SetDailyLimit(int? minutes)
    {
        lock (sync)
        {
            var old = state.DailyLimitMinutes;
            state.DailyLimitMinutes = minutes;
            // Loosening means a limit existed and is now removed or raised. For example, 60→90 or
            // 60→null loosens, 60→30 tightens, and null→30 tightens.
            Commit(old is { } o && (minutes is not { } m || m > o), () => state.DailyLimitMinutes = old);
        }
    }

    public void SetOverride(string appId, AppOverride value)
    {
        lock (sync)
        {
            var had = state.Overrides.TryGetValue(appId, out var old);
            state.Overrides[appId] = value;
            // Any allow counts as loosening; a deny stays in memory on a failed save. The undo
            // restores the previous entry or removes the new one.
            Commit(value.Allowed, () =>
            {
                if (had) state.Overrides[appId] = old!;
                else state.Overrides.Remove(appId);
            });
        }
    }

    public bool AddBonus(string commandId, int minutes, DateTimeOffset now)
    {
        lock (sync)
        {
            // Rolling first drops earlier days' grants, so the duplicate check sees only today's
            // grants and the new grant, dated today, survives.
            RollDate(now);
            // A repeated command id adds nothing and saves nothing.
            if (state.Bonuses.Any(b => b.CommandId == commandId)) return false;
            var grant = new BonusGrant(commandId, minutes, Today(now));
            state.Bonuses.Add(grant);
            Commit(true, () => state.Bonuses.Remove(grant));
            return true;
        }
    }

    public bool Revoke(string commandId)
    {
        lock (sync)
        {
            // Removes the command's bonuses and only the allowing overrides it installed; denies
            // from the same id stay. A failed Persist here is logged, not thrown, and the removal
            // stays in memory.
            var removed = state.Bonuses.RemoveAll(b => b.CommandId == commandId) > 0;
            foreach (var key in state.Overrides.Where(kv => kv.Value.Allowed && kv.Value.CommandId == commandId)
                                               .Select(kv => kv.Key).ToArray())
            {
                state.Overrides.Remove(key);
                removed = true;
            }
            if (removed) Persist();
            return removed;
        }
    }

    public bool Tick(DateTimeOffset now, bool childActive)
    {
        lock (sync)
        {
            RollDate(now);
            // Usage counts only while the child is active, after an earlier tick, and when the
            // clock moved forward. A backward jump adds nothing but still resets lastTick. For
            // example, active ticks at 10:00:00 and 10:05:00 add 120 s, not 300.
            if (childActive && lastTick is { } prev && now > prev)
            {
                var gap = now - prev;
                if (gap > MaxTickGap) gap = MaxTickGap;
                state.UsedSeconds += gap.TotalSeconds;
            }
            lastTick = now;

            // Both allow and deny overrides whose expiry is at or before now are removed; the
            // return value reports whether any were.
            var expired = state.Overrides
                .Where(kv => kv.Value.ExpiresAt is { } t && t <= now).Select(kv => kv.Key).ToArray();
            foreach (var key in expired) state.Overrides.Remove(key);
            if (expired.Length > 0 || now - lastSave >= SaveEvery)
            {
                // lastSave advances even when the save fails, so the next attempt waits another 60
                // seconds.
                lastSave = now;
                Persist();
            }
            return expired.Length > 0;
        }
    }

    /// <summary>Null when there is no daily limit; otherwise at least 0.</summary>
    public double? RemainingScreenSeconds(DateTimeOffset now)
    {
        lock (sync) return RemainingLocked(now);
    }

    public bool TimeUp(DateTimeOffset now) => RemainingScreenSeconds(now) is { } r && r <= 0;

    public string? BlockReason(DateTimeOffset now)
    {
        lock (sync)
        {
            if (state.Locked) return "locked";
            // A lock takes precedence over running out of time.
            return RemainingLocked(now) is { } r && r <= 0 ? "time_up" : null;
        }
    }

    public PolicyView View(DateTimeOffset now)
    {
        lock (sync)
        {
            var remaining = RemainingLocked(now);
            return new PolicyView(state.Kiosk, state.Locked, state.DailyLimitMinutes,
                                  state.UsedSeconds, remaining, remaining is { } r && r <= 0);
        }
    }

    /// <summary>
    /// Checks run in this order: blocked category, lock, time up, unexpired parent override, free
    /// category, paid session. An allow therefore cannot lift a lock or time-up, but it lets a
    /// non-free app run without a paid session. A deny also closes a free app.
    /// </summary>
    public AppAccess Evaluate(InventoryApp app, bool paidSession, DateTimeOffset now)
    {
        if (app.Category == "blocked") return new AppAccess(false, "blocked");

        lock (sync)
        {
            if (state.Locked) return new AppAccess(false, "locked");
            if (RemainingLocked(now) is { } remaining && remaining <= 0)
                return new AppAccess(false, "time_up");
            var ov = OverrideOf(app, state.Overrides);
            // An override that has expired but not yet been removed by Tick is ignored.
            if (ov is not null && (ov.ExpiresAt is not { } expiry || expiry > now))
                return ov.Allowed ? new AppAccess(true, "allowed_by_parent") : new AppAccess(false, "denied_by_parent");
        }
        if (app.Category == "free") return new AppAccess(true, "free");
        if (!paidSession) return new AppAccess(false, "not_paid");
        return new AppAccess(true, "paid_session");
    }

    public bool ClosedByParent(InventoryApp app, DateTimeOffset now)
    {
        // An app already closed by a parent counts as closed, while a blocked app is never
        // reported as closed by parent.
        if (app.ClosedBy == "parent") return true;
        if (app.Category == "blocked") return false;
        lock (sync)
            return OverrideOf(app, state.Overrides) is { Allowed: false } ov
                   && (ov.ExpiresAt is not { } exp || exp > now);
    }

    /// <summary>
    /// Rewrites each non-blocked app that has an unexpired override: an allow becomes "free" and a
    /// deny becomes "blocked". Apps without one are returned unchanged.
    /// </summary>
    public static InventorySnapshot ApplyOverrides(InventorySnapshot snapshot,
        IReadOnlyDictionary<string, AppOverride> overrides, DateTimeOffset now) => snapshot with
        {
            Apps = snapshot.Apps.Select(a => a.Category != "blocked"
                   && OverrideOf(a, overrides) is { } ov && (ov.ExpiresAt is not { } exp || exp > now)
                ? a with { Category = ov.Allowed ? "free" : "blocked" }
                : a).ToArray(),
        };

    /// <summary>
    /// Looks up the current AppId first and falls back to LegacyAppId, so overrides keyed by an
    /// older id still apply.
    /// </summary>
    internal static AppOverride? OverrideOf(InventoryApp app, IReadOnlyDictionary<string, AppOverride> overrides) =>
        overrides.TryGetValue(app.AppId, out var ov) ? ov
        : app.LegacyAppId is { } legacy && overrides.TryGetValue(legacy, out var old) ? old : null;

    private double? RemainingLocked(DateTimeOffset now)
    {
        RollDate(now);
        if (state.DailyLimitMinutes is not { } limit) return null;
        // Example: a 60-minute limit with bonuses of 15 and 30 gives 105 minutes, or 6300 s. With
        // 6500 s used, the result is clamped to 0.
        var totalSeconds = (limit + state.Bonuses.Sum(b => b.Minutes)) * 60.0;
        return Math.Max(0, totalSeconds - state.UsedSeconds);
    }

    /// <summary>
    /// The date is taken in the configured zone, so the day changes at that zone's midnight.
    /// </summary>
    private DateOnly Today(DateTimeOffset now) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);

    /// <summary>
    /// The reset is not saved here; it reaches the store with the next save.
    /// </summary>
    private void RollDate(DateTimeOffset now)
    {
        var today = Today(now);
        if (state.UsageDate == today) return;
        state.UsageDate = today;
        state.UsedSeconds = 0;
        state.Bonuses.RemoveAll(b => b.Date != today);
    }

    /// <summary>
    /// Swallows every save error and reports it as false, so Tick and Revoke continue after a
    /// failed write.
    /// </summary>
    private bool Persist()
    {
        try { store.Save(state); return true; }
        catch (Exception ex)
        {
            RemoteLog.Error("policy", "device policy save failed", new { message = ex.Message });
            return false;
        }
    }

    /// <summary>
    /// A tightening change stays applied in memory, but the caller still gets the exception.
    /// </summary>
    private void Commit(bool loosens, Action undo)
    {
        if (Persist()) return;
        if (loosens) undo();
        throw new PolicyNotSavedException();
    }
}
