namespace ValbeLor;

/// <summary>
/// Single answer to "is this device currently protected?" — what the shield indicator shows
/// (ShieldIndicator.Provider) and what the backend hears in telemetry. Protected means the child
/// session holds its strict WDAC policy on the inventory base; the startup base alone is only
/// "applied_partial", never "protected". Edition limits are surfaced as "unsupported"
/// with the backend-fixed reason; the launcher and the process guard stay on.
///
/// Pure state with injected time — no services, no process handles.
/// </summary>
public static class ProtectionState
{
    /// <summary>A "pending" state older than this is reported to the backend as failed
    /// ("pending_timeout"), and telemetry then reads enforcement as inactive.</summary>
    public static readonly TimeSpan PendingGrace = TimeSpan.FromMinutes(3);

    /// <summary>
    /// One lock guards every static field below; the event is raised only after it is released.
    /// </summary>
    static readonly object Sync = new();

    public enum Deployed { None, StartupBase, InventoryBase }

    // Guarded by Sync.
    static bool childPresent;
    static DateTimeOffset? endedAt;     // last observed child sessions-end; gates re-appearance hysteresis
    static Deployed deployed;
    static string? error;
    static DateTimeOffset since;
    static bool buildFinished;
    // One-shot per pending episode; re-armed whenever the state leaves "pending".
    static bool pendingReported;
    static bool enforcementOff;
    static string? unsupportedReason;
    // An adult switch while strict is off is announced with the next report — once per
    // child session.
    static bool adultSwitchReported;     // telemetry has reported the switch as not enforced
    static bool adultSwitchAlertSent;    // ... and that report was already carried
    static string? tamper;

    /// <summary>Fired on each change into an unprotected state, so the scheduled guard re-applies
    /// without waiting for the next pulse.</summary>
    public static event Action? BecameUnprotected;

    /// <summary>The one word the shield indicator paints:
    /// "applied" | "applied_partial" | "unsupported" | "pending" | "failed" | "off", or null while
    /// there is no child session — the indicator is then silent by design.</summary>
    public static string? State { get { lock (Sync) return StateLocked(); } }

    /// <summary>Why <see cref="State"/> is failed/applied_partial/unsupported, for the dashboard.</summary>
    public static string? Error { get { lock (Sync) { return tamper ?? (StateLocked() is "applied" or null
        ? null
        : StateLocked() == "unsupported" ? unsupportedReason : error); } } }

    /// <summary>True while the state is pending, failed, applied_partial or unsupported.</summary>
    public static bool Unprotected
    {
        // "off", "applied" and the silent null all count as protected here.
        get { lock (Sync) { var s = StateLocked(); return s is "pending" or "failed" or "applied_partial" or "unsupported"; } }
    }

    /// <summary>
    /// Order decides precedence. A tamper verdict reads "failed" even with no child session, and
    /// "off" hides whatever base is deployed. A held base wins over unsupported, so a machine with
    /// an unsupported reason that holds the startup base reads "applied_partial". A failed deploy
    /// leaves Deployed.None and reads "pending" until BuildFinished is called.
    /// </summary>
    static string? StateLocked()
    {
        if (tamper is not null) return "failed";
        if (!childPresent)      return null;
        if (enforcementOff)     return "off";
        return deployed switch
        {
            Deployed.StartupBase => "applied_partial",
            Deployed.InventoryBase => "applied",
            _ when unsupportedReason is not null => "unsupported",
            _ when !buildFinished => "pending",
            _ => "failed",
        };
    }

    /// <summary><c>false</c> while the device is known to be unprotected; <c>true</c> only when
    /// enforcement is confirmed on right now; null while unknown.</summary>
    public static bool? EnforcementActiveTelemetry
    {
        get { lock (Sync)
        {
            if (tamper is not null) return false;
            // Pending reads as unknown for the first PendingGrace after entering it, then false.
            // Entered at t, a read at t+2 min gives null and a read at t+3 min gives false.
            return StateLocked() switch
            {
                "applied" => true,
                "failed" when error == "removed_for_adult_session" => AdultSwitchReport(),
                "failed" or "applied_partial" or "unsupported" => false,
                "pending" => Clock() - since >= PendingGrace ? false : (bool?)null,
                _ => (bool?)null,
            };
        } }
    }

    /// <summary>
    /// This getter has a side effect. The first read after an adult switch returns false and marks
    /// it reported. Once TelemetrySent has run, later reads give null until the child sessions end
    /// or are observed gone.
    /// </summary>
    static bool? AdultSwitchReport()
    {
        if (adultSwitchAlertSent) return null;     // that generation's report was already carried
        adultSwitchReported = true;
        return false;
    }

    /// <summary>The pulse carried the open generation's verdict — it belongs to the episode it closed
    /// even if a new session began during the pulse.</summary>
    public static void TelemetrySent()
    {
        // Only a report the getter actually returned is marked carried; a pulse without one leaves
        // the alert armed.
        lock (Sync) if (adultSwitchReported) adultSwitchAlertSent = true;
    }

    // ---- Transitions; each logs + reports once per episode ----

    /// <summary>
    /// Latest heartbeat summary — pending past the grace window is failed too, logged once per episode,
    /// and goes to the backend so a long-lived agent cannot hide it.
    /// </summary>
    public static (string? State, string? Error) Telemetry
    {
        get { lock (Sync)
        {
            var s = StateLocked();
            // Measured from since, which Update resets only on a real state change, so repeated
            // updates that stay pending do not restart the grace.
            if (s == "pending" && Clock() - since >= PendingGrace)
            {
                if (!pendingReported)
                {
                    // Logged once per pending episode; Update clears the flag whenever the state
                    // leaves pending.
                    pendingReported = true;
                    RemoteLog.Error("policy", "strict WDAC policy still not applied — device is UNPROTECTED",
                        new { minutes = (int)(Clock() - since).TotalMinutes });
                }
                return ("failed", "pending_timeout");
            }
            if (tamper is not null) return ("failed", tamper);
            // Unsupported carries the backend-fixed translation even while the agent happens to hold
            // the startup base — the operator-facing reason must not depend on which base is present.
            if (s == "unsupported") return (s, unsupportedReason);
            // A startup-base deploy without a reason still reports why it is partial. "failed"
            // with no recorded error reports a null reason.
            return (s, s is "applied" or null ? null : (error ?? (s == "applied_partial" ? "inventory_base_not_deployed" : null)));
        } }
    }

    /// <summary>A policy file failed the RSA signature check — something else wrote into the policy store.</summary>
    public static void TamperDetected(string reason)
    {
        Update(() => tamper = reason);
    }

    /// <summary>The tamper verdict is cleared.</summary>
    public static void TamperConfirmed() => Update(() => tamper = null);

    /// <summary>A strict deploy attempt finished without confirming the child session's policy.</summary>
    public static void BuildFinished() => Update(() => buildFinished = true);

    /// <summary>The machine cannot carry WDAC at all — the specific backend reason is preserved so
    /// nothing is lost in translation.</summary>
    public static void WdacUnsupported(string reason) => Update(() => unsupportedReason = reason);

    /// <summary>A strict child policy deploy finished. <c>inventoryBase</c> marks a deploy on the
    /// inventory base; otherwise the device holds the startup base.</summary>
    public static void ChildPolicyDeployed(bool ok, string? sid, string? reason = null, bool inventoryBase = false)
        => Update(() =>
        {
            // A deploy proves a child is present and cancels the EndedGrace hysteresis, so the
            // next presence reading is not dropped.
            childPresent = true;
            endedAt = null;
            deployed = ok ? (inventoryBase ? Deployed.InventoryBase : Deployed.StartupBase) : Deployed.None;
            // An inventory-base deploy clears the error. A startup-base deploy keeps the caller's
            // reason, which may be null. A failed deploy always records a reason.
            error = ok ? (inventoryBase ? null : reason) : (reason ?? "deploy_failed");
        }, sid: sid);

    /// <summary>The post-deploy canary failed — the safety base is back (or never left).</summary>
    public static void BaseCheckFailed(bool rolledBack)
        => Update(() => { deployed = rolledBack ? Deployed.StartupBase : Deployed.None; error = rolledBack ? "canary_rolled_back" : "canary_failed"; });

    /// <summary>The preferred inventory base is deployed and confirmed.</summary>
    public static void InventoryBaseDeployed()
        => Update(() => { deployed = Deployed.InventoryBase; error = null; });

    /// <summary>The child's strict policy was removed (adult session) — fail-safe.</summary>
    public static void StrictRemoved(string reason)
        => Update(() => { deployed = Deployed.None; error = reason; });

    public static void ChildSessionsEnded()
        => Update(() =>
        {
            // Starts the EndedGrace window that ObserveChildSessions checks.
            endedAt = Clock();
            childPresent = false;
            adultSwitchReported = false;
            adultSwitchAlertSent = false;
            deployed = Deployed.None;
            // Kept after the state turns null. If a later reading brings a child back before any
            // deploy, this is the reason Error and Telemetry give.
            error = "no_child_session";
        });

    /// <summary>
    /// Window after ChildSessionsEnded during which a presence reading is ignored.
    /// </summary>
    internal static readonly TimeSpan EndedGrace = TimeSpan.FromSeconds(30);

    /// <summary>Per-pulse child-presence observation: detects both disappearance and appearance.
    /// A child observed within <see cref="EndedGrace"/> after the sessions actively ended is ignored,
    /// so only a reading past that window marks the child present again.</summary>
    public static void ObserveChildSessions(bool present) => Update(() =>
    {
        // A presence reading strictly less than EndedGrace after an active end is dropped. Ended
        // at t, a reading at t+20 s is ignored and one at t+30 s is accepted.
        if (present && !childPresent && endedAt is { } at && Clock() - at < EndedGrace) return;
        childPresent = present;
        if (!present)
        {
            // Absence clears only the adult-switch flags. Deployed and error are kept, so a child
            // that reappears without an active end returns to the same state.
            adultSwitchReported = false;
            adultSwitchAlertSent = false;
        }
    });

    /// <summary>Enforcement was switched off deliberately (the operator's switch) — strict is not
    /// deployed and the state reads "off" rather than unprotected.</summary>
    public static void EnforcementOff()
        => Update(() => { enforcementOff = true; deployed = Deployed.None; error = null; });

    /// <summary>Enforcement is back — strict builds for the next child session as usual.</summary>
    public static void EnforcementOn() => Update(() => enforcementOff = false);

    /// <summary>The child now on the device is NOT a child session on the backend —
    /// no strict WDAC policy exists or may be deployed, so the device correctly holds only the base.
    /// "failed" here is severe: it means unenforced exposure, localized + reported like adult_account.</summary>
    public static void NotAChildSession() => StrictRemoved("removed_for_adult_session");

    static void Update(Action change, string? sid = null)
    {
        bool becameUnprotected;
        lock (Sync)
        {
            // Logging, the since reset and the event all key off the derived word, not the fields,
            // so a change that leaves the word the same is silent.
            var before = StateLocked();
            change();
            var after = StateLocked();
            if (after == before) return;
            // Marks the start of this state; PendingGrace counts from here.
            since = Clock();
            if (after != "pending") pendingReported = false;     // re-arm for the next episode
            switch (after)
            {
                case "failed":
                    RemoteLog.Error("policy", "child session without its strict WDAC policy — device is UNPROTECTED",
                        new { sid, reason = error });
                    break;
                case "unsupported":
                    RemoteLog.Info("policy", "child session on an edition without WDAC — launcher and process guard on",
                        new { sid, reason = unsupportedReason });
                    break;
                case "applied_partial":
                    RemoteLog.Warn("policy", "child session under the startup base only — process guard on", new { sid });
                    break;
                case "pending":
                    RemoteLog.Warn("policy", "child session before the strict WDAC policy is built — process guard on", new { sid });
                    break;
                case "applied":
                    RemoteLog.Info("policy", "strict WDAC policy applied for the child session", new { sid });
                    break;
            }
            // Fires on every change into an unprotected state, including from one unprotected
            // state to another, such as pending to failed. "off" and the silent null never fire.
            becameUnprotected = after is "pending" or "failed" or "applied_partial" or "unsupported";
        }
        if (becameUnprotected)
        {
            // Raised outside the lock so a slow guard run does not block other state updates. A
            // throwing handler is logged and the transition still stands.
            try { BecameUnprotected?.Invoke(); }
            catch (Exception ex) { RemoteLog.Error("guard", "immediate guard run failed", new { error = ex.Message }); }
        }
    }

    /// <summary>Test seam: back to a clean in-memory episode. Not for service use.</summary>
    internal static void Reset()
    {
        lock (Sync)
        {
            childPresent = false;
            endedAt = null;
            deployed = Deployed.None;
            error = null;
            buildFinished = false;
            tamper = null;
            pendingReported = false;
            enforcementOff = false;
            unsupportedReason = null;
            adultSwitchReported = false;
            adultSwitchAlertSent = false;
            since = default;
        }
        // Drops every subscriber so one test's handler cannot fire in the next.
        BecameUnprotected = null;
    }

    /// <summary>
    /// Every timing read goes through this, so tests can move time across PendingGrace and
    /// EndedGrace.
    /// </summary>
    internal static Func<DateTimeOffset> Clock = () => DateTimeOffset.UtcNow;
}
