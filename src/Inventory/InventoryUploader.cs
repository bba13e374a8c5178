/*
 * Turns the cached app lists into deduplicated upload records and posts them to a server through
 * the client, either as a full list or as a delta against per-app fingerprints stored in a local
 * state file. TickAsync drives each run: it normalizes and filters the apps, chooses full or
 * delta, posts size-limited chunks, uploads the icons the server reports missing, and then saves
 * the new state. Any failed answer sets nextAttempt, so later ticks return early until that delay
 * has passed. A one-slot semaphore stops ticks from overlapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ValbeLor;

namespace ValbeLor.Inventory;

public sealed class InventoryUploader
{
    /// <summary>
    /// Pack closes a chunk at this many apps, or earlier when MaxChunkBytes would be exceeded.
    /// </summary>
    public const int ChunkSize = 250;
    public const int MaxRemovedPerChunk = 2000;
    /// <summary>
    /// Both packers compare this against their own per-entry size estimates, not against the exact
    /// request body.
    /// </summary>
    public const int MaxChunkBytes = 80 * 1024;
    public const int MaxIconBytes = 64 * 1024;
    /// <summary>
    /// UploadIconsAsync tries at most this many icons per call and carries the rest over as
    /// pending.
    /// </summary>
    public const int MaxIconsPerTick = 50;
    internal static readonly TimeSpan FullResyncEvery = TimeSpan.FromDays(7);
    /// <summary>
    /// Normalize drops Microsoft-signed entries with these file names, compared case-insensitively,
    /// but only when a verified msedge.exe entry is present.
    /// </summary>
    internal static readonly IReadOnlySet<string> EdgeHelpers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "msedge_proxy.exe",
        "pwahelper.exe",
        "msedgewebview2.exe",
        "identity_helper.exe",
        "elevation_service.exe",
        "msedge_pwa_launcher.exe",
        "ie_to_edge_stub.exe",
    };
    private readonly InventoryService inventory;
    private readonly IInventoryUploadClient client;
    private readonly Func<DateTimeOffset> now;
    private readonly Action<string, string, object> warn;
    private readonly string statePath;
    /// <summary>
    /// Set only by Postpone; while now() is earlier, TickAsync returns "backoff" without any work.
    /// </summary>
    private DateTimeOffset nextAttempt = DateTimeOffset.MinValue;
    /// <summary>
    /// Maps each log key to the UTC day it was last written, so LogOncePerDay can skip repeats
    /// within that day.
    /// </summary>
    private readonly Dictionary<string, DateOnly> loggedReasons = new(StringComparer.Ordinal);
    /// <summary>
    /// One slot; TickAsync waits on it with a zero timeout, so a second concurrent tick gets "busy"
    /// instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public InventoryUploader(InventoryService inventory, IInventoryUploadClient client,
        Func<DateTimeOffset>? now = null, Action<string, string, object>? warn = null)
    {
        this.inventory = inventory;
        this.client = client;
        // Every backoff, resync-age and once-per-day check reads the time through this delegate.
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.warn = warn ?? RemoteLog.Warn;
        statePath = Path.Combine(inventory.StateDirectory, "inventory-upload.json");
    }

    /// <summary>
    /// Returns a short status such as "no_device", "backoff", "busy", "no_inventory", "unchanged",
    /// "icons:N", "postponed:reason" or "sent:full|delta:chunks:icons:N"; cancellation through ct
    /// is thrown, not returned.
    /// </summary>
    public async Task<string> TickAsync(string deviceId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return "no_device";
        if (now() < nextAttempt) return "backoff";
        // The early returns above and this one happen before the try, so the finally releases only
        // a slot this call actually took.
        if (!await gate.WaitAsync(0, ct)) return "busy";
        try
        {
            // Snapshots with no apps are ignored; if none remain, nothing is sent and the saved
            // state is left as it was.
            var snapshots = inventory.CachedSids().Select(inventory.LoadCached).Where(s => s.Apps.Count > 0).ToArray();
            if (snapshots.Length == 0) return "no_inventory";
            var all = Normalize(snapshots.SelectMany(s => s.Apps));
            LogKeptClosed(all);
            // an ID beyond the server's limit is not sent
            var apps = all.Select(ToUpload)
                .Where(a =>
                {
                    if (a.AppId.Length <= 512) return true;
                    // The log key uses only the first 64 characters, so overlong ids that share
                    // that prefix are logged together once per day.
                    LogOncePerDay("long_id:" + a.AppId[..64], () => warn("inventory", "program id too long, not sent",
                        new { id_prefix = a.AppId[..64], length = a.AppId.Length }));
                    return false;
                })
                .ToArray();
            // Normalize keeps one entry per AppId, which is what keeps ToDictionary from throwing
            // on a duplicate key.
            var fingerprints = apps.ToDictionary(a => a.AppId, Fingerprint, StringComparer.Ordinal);
            var state = LoadState();
            // A full upload happens with no readable state, a different device id, or a FullAt at
            // least seven days old; a FullAt of MinValue always passes the age test.
            var full = state == null || state.DeviceId != deviceId || now() - state.FullAt >= FullResyncEvery;
            List<UploadChunk> chunks;
            if (full)
            {
                // Only the first chunk is marked "full": for 600 small apps the chunks hold 250,
                // 250 and 100 apps with kinds full, delta, delta.
                chunks = Pack(apps)
                    .Select((c, i) => new UploadChunk(deviceId, "windows", i == 0 ? "full" : "delta", c, Array.Empty<string>())).ToList();
                // Even when every app was filtered out, a full run still sends one empty "full"
                // chunk.
                if (chunks.Count == 0) chunks.Add(new UploadChunk(deviceId, "windows", "full", Array.Empty<UploadApp>(), Array.Empty<string>()));
            }
            else
            {
                // An app counts as changed when it is new to the state or its fingerprint differs
                // from the one last saved.
                var changed = apps.Where(a => !state!.Sent.TryGetValue(a.AppId, out var fp) || fp != fingerprints[a.AppId]).ToArray();
                // an app that left the list is removed remotely too
                var gone = state!.Sent.Keys.Where(id => !fingerprints.ContainsKey(id)).Order(StringComparer.Ordinal).ToArray();
                // With nothing to post, only icons left pending from earlier runs are retried.
                if (changed.Length == 0 && gone.Length == 0)
                {
                    // the list itself is unchanged, but icons not yet delivered keep being offered (rate-limited)
                    var (n, stillPending) = await UploadIconsAsync(state.PendingIcons ?? new(), ct);
                    // The state is rewritten only when an icon was sent or the number of pending
                    // icons changed.
                    if (n > 0 || (state.PendingIcons?.Count ?? 0) != stillPending.Count)
                        SaveState(state with { PendingIcons = stillPending });
                    return n > 0 ? $"icons:{n}" : "unchanged";
                }
                // Changed apps are posted first, then the removed ids, in chunks that carry no
                // apps.
                chunks = Pack(changed).Select(c => new UploadChunk(deviceId, "windows", "delta", c, Array.Empty<string>())).ToList();
                chunks.AddRange(PackRemoved(gone).Select(r => new UploadChunk(deviceId, "windows", "delta", Array.Empty<UploadApp>(), r)));
            }
            // Icons still pending from the last saved state are merged in with the ones each
            // answer reports, so they are tried again after the post.
            var missing = new HashSet<string>(state?.PendingIcons ?? new(), StringComparer.Ordinal);
            int? children = null;
            int skipped = 0;
            var needFull = false;
            foreach (var chunk in chunks)
            {
                ct.ThrowIfCancellationRequested();
                UploadAnswer res;
                // A caller cancellation is rethrown; only an HTTP failure or a timeout not caused
                // by ct is turned into a 15-minute postponement.
                try { res = await client.PostInventoryAsync(chunk, ct); }
                catch (HttpRequestException e) { return Postpone("network", TimeSpan.FromMinutes(15), e.Message); }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return Postpone("timeout", TimeSpan.FromMinutes(15), null); }
                // Across accepted chunks, the last non-null Children value wins, Skipped keeps its
                // maximum and NeedFull is ORed.
                if ((int)res.Status is >= 200 and < 300)
                {
                    foreach (var sha in res.MissingIcons) missing.Add(sha);
                    children = res.Children ?? children;
                    skipped = Math.Max(skipped, res.Skipped);
                    needFull |= res.NeedFull;
                    continue;
                }
                // Any non-2xx answer ends the tick before state is saved, so chunks accepted
                // earlier in this run are recomputed and sent again on the next try.
                return res.Status switch
                {
                    HttpStatusCode.NotFound => Postpone("server_without_inventory", TimeSpan.FromHours(6), res.Code),
                    HttpStatusCode.Forbidden => Postpone("forbidden", TimeSpan.FromHours(1), res.Code),
                    HttpStatusCode.Unauthorized => Postpone("unauthorized", TimeSpan.FromHours(1), res.Code),
                    HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge => Postpone("rejected", TimeSpan.FromHours(6), res.Code),
                    _ => Postpone("server_error", TimeSpan.FromMinutes(15), res.Code),
                };
            }
            // accepted chunks with zero or skipped children: a 200 on that is not a successful upload
            if (children == 0 || skipped > 0)
                return Postpone(children == 0 ? "no_children" : "children_skipped", TimeSpan.FromHours(1), null);
            // Icons are uploaded only once every chunk was accepted and a child count was not
            // rejected.
            var (sentIcons, pending) = await UploadIconsAsync(missing, ct);
            // On a delta, a NeedFull answer or a child count different from the stored one stores
            // FullAt as MinValue, which makes the next tick a full upload.
            var changedChildren = !full && (needFull || children is { } c && state!.Children is { } old && c != old);
            // A full run stamps FullAt with now(); when no answer reported children, the stored
            // count is kept.
            SaveState(new UploadState(deviceId, full ? now() : changedChildren ? DateTimeOffset.MinValue : state!.FullAt, fingerprints, children ?? state?.Children, pending));
            return $"sent:{(full ? "full" : "delta")}:{chunks.Count}:icons:{sentIcons}";
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Greedy packing in input order: a new chunk starts when the current one is non-empty and
    /// would exceed the count or the byte estimate, so one app larger than MaxChunkBytes still goes
    /// out alone in its own chunk.
    /// </summary>
    internal static IEnumerable<UploadApp[]> Pack(IEnumerable<UploadApp> apps)
    {
        var chunk = new List<UploadApp>();
        var bytes = 0;
        foreach (var app in apps)
        {
            // The estimate is the app's serialized JSON length plus one byte.
            var size = JsonSerializer.SerializeToUtf8Bytes(app).Length + 1;
            if (chunk.Count > 0 && (chunk.Count >= ChunkSize || bytes + size > MaxChunkBytes))
            {
                yield return chunk.ToArray();
                chunk.Clear();
                bytes = 0;
            }
            chunk.Add(app);
            bytes += size;
        }
        if (chunk.Count > 0) yield return chunk.ToArray();
    }

    /// <summary>
    /// Same greedy rule as Pack for removed ids, using up to 2000 ids and each id's UTF-8 length
    /// plus four bytes.
    /// </summary>
    internal static IEnumerable<string[]> PackRemoved(IEnumerable<string> ids)
    {
        var chunk = new List<string>();
        var bytes = 0;
        foreach (var id in ids)
        {
            var size = Encoding.UTF8.GetByteCount(id) + 4;
            if (chunk.Count > 0 && (chunk.Count >= MaxRemovedPerChunk || bytes + size > MaxChunkBytes))
            {
                yield return chunk.ToArray();
                chunk.Clear();
                bytes = 0;
            }
            chunk.Add(id);
            bytes += size;
        }
        if (chunk.Count > 0) yield return chunk.ToArray();
    }

    private string Postpone(string why, TimeSpan delay, string? code)
    {
        // Delays range from 15 minutes for network, timeout and unlisted server errors up to 6
        // hours for a 404 or a rejected request.
        nextAttempt = now() + delay;
        LogOncePerDay("upload:" + why + ":" + code, () => warn("inventory", "inventory upload postponed",
            new { reason = why, http_code = code, retry_minutes = (int)delay.TotalMinutes }));
        return "postponed:" + why;
    }

    // network errors and 5xx answers stay pending; other answers are not retried
    private async Task<(int Sent, List<string> Pending)> UploadIconsAsync(IEnumerable<string> shas, CancellationToken ct)
    {
        var sent = 0;
        // Duplicates are removed first; with 120 ids, the first 50 are tried and the other 70 stay
        // pending unchanged.
        var all = shas.Distinct(StringComparer.Ordinal).ToList();
        var pending = all.Skip(MaxIconsPerTick).ToList();
        foreach (var sha in all.Take(MaxIconsPerTick))
        {
            // An id that is not 64 lowercase hex characters is dropped and not kept as pending.
            if (!Regex.IsMatch(sha, "^[a-f0-9]{64}$")) continue;
            var file = Path.Combine(inventory.StateDirectory, "icons", sha + ".png");
            try
            {
                // A missing or oversized file, a hash mismatch, or an IO or access error also
                // drops the id silently.
                if (!File.Exists(file) || new FileInfo(file).Length > MaxIconBytes) continue;
                var bytes = await File.ReadAllBytesAsync(file, ct);
                // The file content must hash to its own name before it is sent.
                if (Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != sha) continue;
                HttpStatusCode res;
                try { res = await client.PutIconAsync(sha, Convert.ToBase64String(bytes), ct); }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested) { pending.Add(sha); continue; }
                // A 2xx counts as sent, a 5xx stays pending, and any other status is dropped.
                if ((int)res is >= 200 and < 300) sent++;
                else if ((int)res >= 500) pending.Add(sha);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return (sent, pending);
    }

    /// <summary>
    /// Keeps one entry per AppId and removes Edge helper entries, then sorts by AppId with an
    /// ordinal comparison so chunk contents follow a fixed order.
    /// </summary>
    public static IReadOnlyList<InventoryApp> Normalize(IEnumerable<InventoryApp> apps)
    {
        // Entries that are verified without a reason sort last, so First keeps any other entry of
        // the group when one exists; ties are broken by path, ignoring case.
        var list = apps.GroupBy(a => a.AppId, StringComparer.Ordinal)
            .Select(g => g.OrderBy(a => a.Verification == "verified" && a.VerificationReason is null ? 1 : 0)
                .ThenBy(a => a.ExecutablePath, StringComparer.OrdinalIgnoreCase).First())
            .ToList();
        var edge = list.FirstOrDefault(IsEdgeBrowser);
        // The Edge entry itself is kept, and only Microsoft-signed entries that match a helper
        // file name, the Edge package family or the Edge MSIX id prefix are removed.
        if (edge is not null) list.RemoveAll(a => a != edge && IsMicrosoftSigned(a)
            && (EdgeHelpers.Contains(FileNameOf(a.ExecutablePath)) || string.Equals(a.PackageFamily, EdgeFamily, StringComparison.OrdinalIgnoreCase)
                || a.AppId.StartsWith("msix:microsoft.microsoftedge.stable_", StringComparison.OrdinalIgnoreCase)));
        return list.OrderBy(a => a.AppId, StringComparer.Ordinal).ToArray();
    }

    internal const string EdgeFamily = "Microsoft.MicrosoftEdge.Stable_8wekyb3d8bbwe";

    private static bool IsEdgeBrowser(InventoryApp a) =>
        a.Verification == "verified" && a.VerificationReason is null && IsMicrosoftSigned(a)
        && string.Equals(FileNameOf(a.ExecutablePath), "msedge.exe", StringComparison.OrdinalIgnoreCase);

    private static bool IsMicrosoftSigned(InventoryApp a) =>
        string.Equals(PublisherOf(a), "Microsoft Corporation", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// PublisherName wins when set; otherwise the CN part of Publisher is used, so "CN=Microsoft
    /// Corporation, O=Microsoft Corporation, C=US" yields "Microsoft Corporation".
    /// </summary>
    internal static string? PublisherOf(InventoryApp a)
    {
        if (!string.IsNullOrWhiteSpace(a.PublisherName)) return a.PublisherName;
        if (string.IsNullOrWhiteSpace(a.Publisher)) return null;
        foreach (var part in a.Publisher.Split(','))
        {
            var p = part.Trim();
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return p[3..].Trim('"', ' ');
        }
        return null;
    }

    public static UploadApp ToUpload(InventoryApp a)
    {
        // An existing reason is kept; an entry without one is unverifiable unless Verification is
        // "verified".
        var reason = a.VerificationReason ?? (a.Verification == "verified" ? null : "unverifiable");
        var path = a.ExecutablePath;
        // For an icon path "icons/<hash>.png" the hash between prefix and suffix is taken, and it
        // is sent only when it is 64 lowercase hex characters.
        var sha = a.Icon is { } icon && icon.StartsWith("icons/", StringComparison.Ordinal) && icon.EndsWith(".png", StringComparison.Ordinal)
            ? icon["icons/".Length..^".png".Length] : null;
        return new UploadApp(a.AppId, Clip(string.IsNullOrWhiteSpace(a.DisplayName) ? a.AppId : a.DisplayName, 256),
            PublisherOf(a) is { } p ? Clip(p, 256) : null,
            a.AppId.StartsWith("msix:", StringComparison.Ordinal) ? "msix" : "win32",
            IsUserPath(path) ? "user" : "machine",
            reason is null ? "verified" : "unverifiable", reason, Clip(FileNameOf(path), 255), Clip(path, 512),
            sha is not null && Regex.IsMatch(sha, "^[a-f0-9]{64}$") ? sha : null,
            reason is null ? a.AppCategory : null);
    }

    /// <summary>
    /// Accepts either separator; a string without one is returned whole.
    /// </summary>
    internal static string FileNameOf(string path)
    {
        var i = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
        return i < 0 ? path : path[(i + 1)..];
    }

    private static bool IsUserPath(string path)
    {
        // A path counts as per-user when it lies under Users on the system drive, or anywhere it
        // contains both \Users\ and \AppData\: with C: as the system drive,
        // D:\Users\x\AppData\a.exe is "user" but D:\Users\x\Tools\a.exe is "machine".
        var usersRoot = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "Users") + "\\";
        return path.StartsWith(usersRoot, StringComparison.OrdinalIgnoreCase)
            || (path.Contains("\\Users\\", StringComparison.OrdinalIgnoreCase) && path.Contains("\\AppData\\", StringComparison.OrdinalIgnoreCase));
    }

    private static string Clip(string s, int max)
    {
        if (s.Length <= max) return s;
        // Cutting after a high surrogate would leave half a character, so the result is then one
        // character shorter than max.
        var cut = char.IsHighSurrogate(s[max - 1]) ? max - 1 : max;
        return s[..cut];
    }

    // only what is sent: the local icon being rendered must not alone trigger a useless upload of the same contents
    private static string Fingerprint(UploadApp a) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(a)))).ToLowerInvariant()[..16];

    /// <summary>
    /// Calls ToUpload on every normalized app, so overlong ids that are never sent are logged here
    /// too, once per day for each app and reason.
    /// </summary>
    private void LogKeptClosed(IEnumerable<InventoryApp> apps)
    {
        foreach (var a in apps)
        {
            var upload = ToUpload(a);
            if (upload.VerificationReason is not null)
                LogOncePerDay("closed:" + upload.AppId + ":" + upload.VerificationReason, () =>
                    warn("app_policy", "kept closed", new { app = upload.AppId, reason = upload.VerificationReason, publisher = upload.Publisher, scope = upload.Scope }));
        }
    }

    private void LogOncePerDay(string key, Action log)
    {
        // Days are counted in UTC, so the same key can log again just after UTC midnight.
        var today = DateOnly.FromDateTime(now().UtcDateTime);
        if (loggedReasons.TryGetValue(key, out var loggedOn) && loggedOn == today) return;
        loggedReasons[key] = today;
        log();
    }

    // the FullAt anchor is what decides the seven-day resync
    internal sealed record UploadState(
        [property: JsonPropertyName("device_id")] string DeviceId,
        [property: JsonPropertyName("full_at")] DateTimeOffset FullAt,
        [property: JsonPropertyName("sent")] Dictionary<string, string> Sent,
        [property: JsonPropertyName("children")] int? Children = null,
        [property: JsonPropertyName("pending_icons")] List<string>? PendingIcons = null);

    /// <summary>
    /// Any missing, oversized (over 4 MiB), unreadable or incomplete state, or a failed
    /// ProtectedStateDirectory check, returns null, and TickAsync then does a full upload.
    /// </summary>
    private UploadState? LoadState()
    {
        try
        {
            if (!File.Exists(statePath) || new FileInfo(statePath).Length > 4 * 1024 * 1024) return null;
            if (!ProtectedStateDirectory.IsTrusted(inventory.StateDirectory) || !ProtectedStateDirectory.IsTrustedFile(statePath)) return null;
            var state = JsonSerializer.Deserialize<UploadState>(File.ReadAllText(statePath));
            return state?.Sent is null || string.IsNullOrWhiteSpace(state.DeviceId) ? null : state;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private void SaveState(UploadState state)
    {
        try
        {
            ProtectedStateDirectory.Ensure(inventory.StateDirectory);
            // The unique temp name plus Move with overwrite replaces the state file in one step;
            // the finally removes the temp file if the move did not happen.
            var tmp = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(state));
                File.Move(tmp, statePath, true);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed save is logged and swallowed, so the tick still reports success and the
            // next tick compares against the older state.
            LogOncePerDay("state", () => warn("inventory", "upload state not saved",
                new { error = e.Message }));
        }
    }
}
