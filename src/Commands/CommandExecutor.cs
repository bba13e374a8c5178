/*
 * Runs device commands one at a time and turns each into ChildPolicy changes, IDeviceActions
 * calls, StarSessionManager sessions or UpdateGate decisions, answering with a CommandAck. Every
 * ack, including failures, is cached by command id in a bounded first-in-first-out set, optionally
 * written to an ICommandAckStore and reloaded at construction. A repeated id therefore gets its
 * first ack back without running again. Policy writes pass through Saved, which turns
 * PolicyNotSavedException into a "state_write_failed" ack. Revoke withdraws the session, bonuses
 * and allow overrides a command id installed.
 */
using System.Text.Json;
using ValbeLor.Sessions;

namespace ValbeLor.Commands;

/// <summary>Applies device commands against the local <see cref="ChildPolicy"/> (or a full-access
/// session) and reports a distinct <see cref="CommandAck"/> per command id. Commands already executed
/// are answered from the ack store and never re-applied.</summary>
public sealed class CommandExecutor
{
    public const int MaxMinutes = ChildPolicy.MaxMinutes;
    public const string PcPurchase = "pc_purchase";
    public static readonly TimeSpan UpdateCommandTtl = TimeSpan.FromHours(24);
    /// <summary>
    /// Only the 256 most recent command ids are remembered; an older id would be executed again.
    /// </summary>
    private const int AckCacheSize = 256;

    /// <summary>
    /// One slot, so the lookup, run and Remember sequence for a command never interleaves with
    /// another command.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Dictionary<string, CommandAck> _acks = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the cached ids in insertion order; it drives both eviction of the oldest id and the
    /// order acks are saved in.
    /// </summary>
    private readonly Queue<string> _ackOrder = new();
    private readonly Func<string> _deviceId;
    private readonly ChildPolicy _policy;
    private readonly StarSessionManager? _sessions;
    private readonly IDeviceActions _actions;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Defaults to always true when no callback is given.
    /// </summary>
    private readonly Func<bool> _enforcing;
    private readonly ICommandAckStore? _ackStore;
    private readonly UpdateGate? _updates;

    public CommandExecutor(Func<string> deviceId, ChildPolicy policy, StarSessionManager? sessions,
        IDeviceActions actions, Func<DateTimeOffset> clock, Func<bool>? enforcing = null,
        ICommandAckStore? ackStore = null, UpdateGate? updates = null)
    {
        _updates = updates;
        _deviceId = deviceId;
        _policy = policy;
        _sessions = sessions;
        _actions = actions;
        _clock = clock;
        _enforcing = enforcing ?? (() => true);
        _ackStore = ackStore;
        // A restart must not forget what was already decided: a command retried after an agent restart
        // would otherwise run the policy action a second time.
        foreach (var persisted in ackStore?.Load() ?? Array.Empty<CommandAck>())
            if (!string.IsNullOrEmpty(persisted.CommandId) && !_acks.ContainsKey(persisted.CommandId))
            {
                // Empty ids and repeated ids in the stored list are skipped, and the first
                // occurrence wins.
                _acks[persisted.CommandId] = persisted;
                _ackOrder.Enqueue(persisted.CommandId);
            }
        while (_ackOrder.Count > AckCacheSize) _acks.Remove(_ackOrder.Dequeue());
    }

    /// <summary>Execute one command, idempotently (returns the original ack for a repeated id), and
    /// report the outcome distinctly. Commands addressed to *another* device are left alone (null).
    /// <c>release_management</c> is never handled here and never produces an ack.</summary>
    public async Task<CommandAck?> ExecuteAsync(DeviceCommand c, CancellationToken ct)
    {
        // Commands with no id, or addressed to another device, get no ack and are not cached.
        if (string.IsNullOrWhiteSpace(c.Id) || !IsForThisDevice(c.Params)) return null;
        if (c.Type == "release_management") return null;
        await _gate.WaitAsync(ct);
        try
        {
            // Failure acks are returned too; for example, a command rejected with
            // "invalid_minutes" is not retried under the same id.
            if (_acks.TryGetValue(c.Id, out var seen)) return seen;
            CommandAck ack;
            // Cancellation propagates without caching, so the same id may run later. Any other
            // exception becomes a cached "internal_error" ack.
            try { ack = await RunAsync(c, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                RemoteLog.Error("command", "command failed", new() { ["id"] = c.Id, ["type"] = c.Type, ["error"] = e.Message });
                ack = CommandAck.Fail(c.Id, "internal_error");
            }
            Remember(ack);
            RemoteLog.Info("command", "executed", new() { ["id"] = c.Id, ["type"] = c.Type, ["status"] = ack.Result, ["reason"] = ack.ErrorMessage });
            return ack;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>A bound session's hold has expired: the policy state it installed is withdrawn at once.</summary>
    public void Revoke(string commandId)
    {
        // Closes the session only if one with that id is still active.
        if (_sessions?.Active.Any(s => s.SessionId == commandId) == true) _sessions.Close(commandId);
        // Device rules are refreshed only when the policy actually changed.
        if (_policy.Revoke(commandId)) _actions.AppRulesChanged();
        RemoteLog.Warn("command", "hold expired — effect revoked", new() { ["command_id"] = commandId });
    }

    private async Task<CommandAck> RunAsync(DeviceCommand c, CancellationToken ct)
    {
        // One clock reading is used for every time calculation in this command.
        var now = _clock();
        switch (c.Type)
        {
            case "kiosk_on":
            case "kiosk_off":
                var on = c.Type == "kiosk_on";
                // The policy is saved before the device is touched. Turning kiosk off after a
                // failed save returns at once, because the policy was rolled back. Turning it on
                // is applied to the device anyway, yet the ack still reports "state_write_failed".
                var kioskSaved = Saved(() => _policy.SetKiosk(on));
                if (!kioskSaved && !on) return NotSaved(c.Id);
                if (!_actions.ApplyKiosk(on)) return CommandAck.Fail(c.Id, "kiosk_apply_failed");
                return kioskSaved ? CommandAck.Ok(c.Id) : NotSaved(c.Id);
            case "lock":
                var lockSaved = Saved(() => _policy.SetLocked(true));
                // The device is blocked even when the save failed, since the lock stays in memory.
                // A block failure is reported in preference to the save failure.
                var lockAck = Block(c.Id, "locked");
                return lockSaved || !lockAck.IsOk ? lockAck : NotSaved(c.Id);
            case "unlock":
                TamperGuard.Confirm("unlock_command");
                return Saved(() => _policy.SetLocked(false)) ? CommandAck.Ok(c.Id) : NotSaved(c.Id);
            case "set_time_limit":
                // A missing or null "minutes" clears the limit. A present but unusable value
                // yields a null Value, which fails the range check; 0 is accepted.
                var (hasMinutes, minutes) = ReadMinutes(c.Params);
                if (!hasMinutes) return Saved(() => _policy.SetDailyLimit(null)) ? CommandAck.Ok(c.Id) : NotSaved(c.Id);
                if (!(minutes is >= 0 and <= MaxMinutes)) return CommandAck.Fail(c.Id, "invalid_minutes");
                var timeSaved = Saved(() => _policy.SetDailyLimit(minutes));
                // If the new limit is already used up, child sessions are blocked at once. For
                // example, with 3000 s used, a 30-minute limit (1800 s) leaves nothing and
                // triggers a time_up block.
                var timeAck = _policy.TimeUp(now) ? Block(c.Id, "time_up") : CommandAck.Ok(c.Id);
                return timeSaved || !timeAck.IsOk ? timeAck : NotSaved(c.Id);
            case "allow_app":
                var app = ReadString(c.Params, "package_name");
                if (!IsValidAppId(app)) return CommandAck.Fail(c.Id, "invalid_package_name");
                // Minutes are optional here: if absent, the allow never expires; if present, they
                // must be 1–1440, and the expiry is now plus that many minutes.
                var (present, allowMinutes) = ReadMinutes(c.Params);
                if (present && !(allowMinutes is >= 1 and <= MaxMinutes)) return CommandAck.Fail(c.Id, "invalid_minutes");
                if (!Saved(() => _policy.SetOverride(app!, new AppOverride(true, present ? now.AddMinutes(allowMinutes!.Value) : null, c.Id))))
                    return NotSaved(c.Id);
                _actions.AppRulesChanged();
                return CommandAck.Ok(c.Id);
            case "deny_app":
                var denied = ReadString(c.Params, "package_name");
                if (!IsValidAppId(denied)) return CommandAck.Fail(c.Id, "invalid_package_name");
                // The app is stopped and rules refreshed even when the save failed, because a deny
                // stays in memory.
                var denySaved = Saved(() => _policy.SetOverride(denied!, new AppOverride(false, null, c.Id)));
                _actions.StopApp(denied!);
                _actions.AppRulesChanged();
                return denySaved ? CommandAck.Ok(c.Id) : NotSaved(c.Id);
            case "update_app":
                return await _actions.ForceUpdateAsync(ct) ? CommandAck.Ok(c.Id) : CommandAck.Fail(c.Id, "update_check_failed");
            case "update_now":
            case "update_postpone":
                return RunUpdateCommand(c, now);
            case "full_access":
                if (_sessions is null || !_enforcing()) return CommandAck.Fail(c.Id, "enforcement_unavailable");
                var (fullHas, fullMinutes) = ReadMinutes(c.Params);
                if (!fullHas || fullMinutes is null) return CommandAck.Fail(c.Id, "invalid_minutes");
                // The session is keyed by the command id, so Revoke with the same id can close it.
                var full = _sessions.Open(new StarSessionOpen(c.Id, "full_access", fullMinutes.Value), now);
                return full.Status == "opened" ? CommandAck.Ok(c.Id) : CommandAck.Fail(c.Id, full.Error ?? "enforcement_failed");
            case PcPurchase:
                var (buyHas, buyMinutes) = ReadMinutes(c.Params);
                if (!buyHas || !(buyMinutes is >= 1 and <= MaxMinutes)) return CommandAck.Fail(c.Id, "invalid_minutes");
                // The bonus is saved before the session opens. Both use the same minutes and
                // command id, so Revoke(commandId) withdraws both.
                if (!Saved(() => _policy.AddBonus(c.Id, buyMinutes!.Value, now))) return NotSaved(c.Id);
                if (_sessions is null || !_enforcing()) return CommandAck.Fail(c.Id, "enforcement_unavailable");
                var grant = _sessions.Open(new StarSessionOpen(c.Id, "full_access", buyMinutes!.Value), now);
                return grant.Status == "opened" ? CommandAck.Ok(c.Id) : CommandAck.Fail(c.Id, grant.Error ?? "enforcement_failed");
            case "extend_screen_time":
                var (bonusHas, bonusMinutes) = ReadMinutes(c.Params);
                if (!bonusHas || !(bonusMinutes is >= 1 and <= MaxMinutes)) return CommandAck.Fail(c.Id, "invalid_minutes");
                // Bonus minutes must be 1–1440 and are added to today's allowance only.
                return Saved(() => _policy.AddBonus(c.Id, bonusMinutes!.Value, now)) ? CommandAck.Ok(c.Id) : NotSaved(c.Id);
            default:
                return CommandAck.Fail(c.Id, "unsupported_command");
        }
    }

    /// <summary>Resolve a parent's decision on the pending update. A stale command (older than
    /// <see cref="UpdateCommandTtl"/>) or one whose version is no longer the pending one reports an
    /// outcome instead of acting.</summary>
    private CommandAck RunUpdateCommand(DeviceCommand c, DateTimeOffset now)
    {
        // A command without IssuedAt is never treated as stale; one issued 25 hours ago is.
        if (c.IssuedAt is { } issued && now - issued > UpdateCommandTtl) return CommandAck.Fail(c.Id, "stale");
        var pending = _updates?.Pending;
        if (pending is null) return CommandAck.Fail(c.Id, "not_pending");
        var version = ReadString(c.Params, "version");
        // An absent or empty version matches whatever update is pending.
        if (version is { Length: > 0 } && !string.Equals(version, pending.Version, StringComparison.Ordinal))
            return CommandAck.Fail(c.Id, "not_pending");
        var result = c.Type == "update_now" ? _updates!.ParentUpdateNow() : _updates!.ParentPostpone();
        if (result is null) return CommandAck.Fail(c.Id, "not_pending");
        // The gate's "no_update_pending" is reported as "not_pending", and a missing error text as
        // "update_failed".
        return result.Ok ? CommandAck.Ok(c.Id) : CommandAck.Fail(c.Id, result.Error == "no_update_pending" ? "not_pending" : result.Error ?? "update_failed");
    }

    /// <summary>True when the decision was committed; false when its state could not be saved. The
    /// command must then not be acknowledged as done: its outcome would not survive a restart.</summary>
    private static bool Saved(Action change)
    {
        try { change(); return true; }
        catch (PolicyNotSavedException) { return false; }
    }

    private static CommandAck NotSaved(string id) => CommandAck.Fail(id, "state_write_failed");

    private CommandAck Block(string id, string reason)
    {
        // Succeeds only when enforcement is on and the sessions were actually blocked.
        if (!_enforcing()) return CommandAck.Fail(id, "enforcement_unavailable");
        if (!_actions.BlockChildSessions(reason)) return CommandAck.Fail(id, "lock_apply_failed");
        return CommandAck.Ok(id);
    }

    private bool IsForThisDevice(JsonElement? p)
    {
        var target = ReadString(p, "device_id");
        // A missing or non-string device_id addresses every device. When this device's own id is
        // empty, no targeted command matches it.
        if (target is null) return true;
        var self = _deviceId();
        return self is { Length: > 0 } && string.Equals(target, self, StringComparison.Ordinal);
    }

    private void Remember(CommandAck ack)
    {
        _acks[ack.CommandId] = ack;
        _ackOrder.Enqueue(ack.CommandId);
        while (_ackOrder.Count > AckCacheSize) _acks.Remove(_ackOrder.Dequeue());
        if (_ackStore is null) return;
        // Saves oldest first, the same order the constructor reloads and trims in. A failed write
        // is only logged, and the in-memory cache keeps the ack.
        try { _ackStore.Save(_ackOrder.Select(id => _acks[id]).ToArray()); }
        catch (Exception e) { RemoteLog.Error("command", "ack cache not saved", new() { ["error"] = e.Message }); }
    }

    /// <summary>
    /// Accepts non-blank ids of at most 256 characters that contain no control characters.
    /// </summary>
    internal static bool IsValidAppId(string? id)
        => !string.IsNullOrWhiteSpace(id) && id.Length <= 256 && !id.Any(char.IsControl);

    /// <summary>
    /// Returns null when the params are not an object or the property is missing or not a string.
    /// </summary>
    internal static string? ReadString(JsonElement? p, string prop)
        => p is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Returns three cases. (false, null) means absent, null or no object; (true, n) covers a JSON
    /// integer or an invariant integer string, so "45" gives 45; (true, null) covers values such as
    /// 4.5 or "abc".
    /// </summary>
    internal static (bool Has, int? Value) ReadMinutes(JsonElement? p)
    {
        if (p is not { ValueKind: JsonValueKind.Object } el || !el.TryGetProperty("minutes", out var v) || v.ValueKind == JsonValueKind.Null)
            return (false, null);
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return (true, n);
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var s))
            return (true, s);
        return (true, null); // present but unusable -> the caller rejects it
    }
}
