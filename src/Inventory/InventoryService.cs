/*
 * Scans a user's installed applications through the injected source and turns each result into a
 * cached inventory record. Each record carries a catalog category, verification fields, an icon
 * reference and a floor reason, and any server policy is applied before the snapshot is returned.
 * RefreshAsync holds a single-permit semaphore across the scan, deduplication, size check and
 * cache write, so refreshes on one instance run one after another. LoadCached reads the same
 * per-SID JSON file back and returns an empty snapshot for anything missing, oversized, untrusted
 * or failing validation. Icons are stored under an icons subfolder, each named by the SHA-256 of
 * its bytes.
 */
using System.Text.RegularExpressions;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace ValbeLor.Inventory;

public sealed class InventoryService
{
    private readonly string stateDirectory;
    private readonly IInventorySource source;
    private readonly InventoryCatalog catalog;
    private readonly AppCategories categories;
    /// <summary>
    /// This has a single permit, and RefreshAsync is its only user, so at most one refresh per
    /// instance is between its wait and its release at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public string WindowsDirectory { get; init; } =
        Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    public string InstallDirectory { get; init; } = AppContext.BaseDirectory;

    public InventoryService(
        string stateDirectory,
        IInventorySource source,
        InventoryCatalog catalog,
        AppCategories? categories = null)
    {
        // The path is made absolute once, so cache paths, icon paths and trust checks all share
        // the same root.
        this.stateDirectory = Path.GetFullPath(stateDirectory);
        this.source = source;
        this.catalog = catalog;
        this.categories = categories;
    }

    /// Whether a snapshot was scanned before the agent last received
    /// server contact.
    public bool NeedsReclassify(InventorySnapshot snapshot) =>
        catalog.ServerContactSince is { } since &&
        snapshot.ScannedAt != DateTimeOffset.MinValue &&
        snapshot.ScannedAt < since;

    /// The class floor as evaluated at scan time, recorded on every app.
    private string FloorAtScan(
        DiscoveredApp app,
        (string Category, bool FloorRisk) decision)
    {
        var floor = PlatformFloor.Reason(app, WindowsDirectory, InstallDirectory);
        // Only a system_tool floor can be waived, and only for an allowed app the catalog names.
        // Any other floor reason is always recorded. An empty string means no floor.
        var approved = decision.Category is "free" or "earn" or "paid" && !decision.FloorRisk;
        // For example, an app decided as "paid" without floor risk whose floor is "system_tool"
        // gets "", while the same app decided as "blocked" keeps "system_tool".
        if (floor is not null && !(approved && floor == "system_tool"))
            return floor;
        return "";
    }

    /// Install policy rendered from the stored assignment; evaluated where
    /// the snapshot is produced so polling and refresh publish one shape.
    public Func<string, ServerAppPolicy>? ServerPolicy { get; init; }

    private InventorySnapshot WithServerPolicy(string sid, InventorySnapshot snapshot)
    {
        // A null delegate, or a delegate that returns null for this SID, leaves the snapshot
        // unchanged.
        var policy = ServerPolicy?.Invoke(sid);
        return policy is null ? snapshot : ShelfResolver.Apply(snapshot, policy);
    }

    public string StateDirectory => stateDirectory;

    /// Account SIDs with a cached inventory on disk.
    public IReadOnlyList<string> CachedSids()
    {
        // A missing state directory means there are no caches yet, so an empty list is returned
        // instead of letting enumeration throw.
        if (!Directory.Exists(stateDirectory)) return [];
        // The file name without its prefix and extension is the SID. Names that fail the same
        // pattern CachePath enforces are dropped, so every returned value passes CachePath.
        // Ordinal ordering keeps the result stable.
        return Directory.EnumerateFiles(stateDirectory, "inventory-S-*.json")
            .Select(f => Path.GetFileNameWithoutExtension(f)["inventory-".Length..])
            .Where(sid => Regex.IsMatch(sid, "^S-1-(?:[0-9]+-){1,14}[0-9]+\\z", RegexOptions.CultureInvariant))
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Verified and not user-writable gives null, and verified but user-writable gives
    /// "user_writable". Unverified with a blank hash gives "no_hash"; anything else unverified
    /// gives "unsigned".
    /// </summary>
    internal static string? VerificationReasonOf(DiscoveredApp app)
    {
        if (app.SignatureVerified)
            return app.UserWritable ? "user_writable" : null;
        return string.IsNullOrWhiteSpace(app.Sha256) ? "no_hash" : "unsigned";
    }

    public InventorySnapshot LoadCached(string userSid)
    {
        var path = CachePath(userSid);
        try
        {
            // The 16 MiB cap matches the limit RefreshAsync enforces before writing, so an
            // oversized file is treated as absent instead of being read into memory.
            if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024 * 1024)
                return InventorySnapshot.Empty(userSid);
            // Both the directory and the file must pass the trust checks before any content is
            // read; failing either gives the same empty snapshot as a missing cache.
            if (!ProtectedStateDirectory.IsTrusted(stateDirectory) ||
                !ProtectedStateDirectory.IsTrustedFile(path))
                return InventorySnapshot.Empty(userSid);

            var snapshot = JsonSerializer.Deserialize<InventorySnapshot>(
                File.ReadAllText(path),
                InventoryJson.Options);
            // Any mismatch discards the whole cache rather than filtering out single apps. That
            // covers a wrong schema, a different SID, a null app, a blank id, a relative path, an
            // unknown category, or an icon reference not shaped like the ones CacheIcon returns.
            if (snapshot is null || snapshot.SchemaVersion != 1 ||
                snapshot.UserSid != userSid || snapshot.Apps is null ||
                snapshot.Apps.Any(app => app is null ||
                    string.IsNullOrWhiteSpace(app.AppId) ||
                    !Path.IsPathFullyQualified(app.ExecutablePath) ||
                    app.Category is not ("free" or "earn" or "paid" or "blocked") ||
                    app.Icon is not null &&
                        !Regex.IsMatch(app.Icon, "^icons/[a-f0-9]{64}\\.png$")))
            {
                return InventorySnapshot.Empty(userSid);
            }
            // Policy is applied on load as well as on refresh, and the cache file is written
            // before policy is applied, so it holds only scanned data.
            return WithServerPolicy(userSid, snapshot);
        }
        // A corrupt or unreadable cache is recoverable by rescanning.
        catch (Exception ex) when (
            ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            return InventorySnapshot.Empty(userSid);
        }
    }

    public async Task<InventorySnapshot> RefreshAsync(
        string userSid,
        CancellationToken cancellationToken = default)
    {
        // The SID is validated before the gate is taken, so an invalid SID throws
        // ArgumentException without waiting or scanning.
        var cachePath = CachePath(userSid);
        // The scan, catalog decisions, cache write, and publication must
        // form one linearizable unit; otherwise a startup sweep and an
        // all-process sweep could swap their results position-by-position.
        await gate.WaitAsync(cancellationToken);
        // The try begins only after WaitAsync succeeds, so a cancelled wait never reaches the
        // finally that releases a permit.
        try
        {
            var scanned = await source.ScanAsync(userSid, cancellationToken);
        // The state directory is ensured after the scan and before any icon or cache file is
        // written into it.
        ProtectedStateDirectory.Ensure(stateDirectory);
        var applications = new List<InventoryApp>();
        foreach (var app in scanned)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries with a relative path or no display name are skipped rather than failing the
            // refresh.
            if (!Path.IsPathFullyQualified(app.ExecutablePath) ||
                string.IsNullOrWhiteSpace(app.DisplayName))
            {
                continue;
            }
            var id = AppId.Create(app);
            // The package-app identity is the package family plus the
            // application id from its manifest.
            var packageApp = !string.IsNullOrWhiteSpace(app.PackageFamily) &&
                !string.IsNullOrWhiteSpace(app.ApplicationId)
                ? $"{app.PackageFamily}!{app.ApplicationId}"
                : null;
            // The decision feeds Category, CatalogNamed (the inverse of FloorRisk) and, through
            // FloorAtScan, FloorReason.
            var decision = catalog.Decide(app);
            // Publisher data is kept only when the signature is verified.
            applications.Add(new InventoryApp(
                AppId: id,
                DisplayName: app.DisplayName,
                ExecutablePath: Path.GetFullPath(app.ExecutablePath),
                Sha256: app.Sha256,
                Publisher: app.SignatureVerified ? app.Publisher : null,
                Verification: app.SignatureVerified ? "verified" : "unverifiable",
                Category: decision.Category,
                Icon: CacheIcon(app.IconBase64),
                LegacyAppId: AppId.Legacy(app),
                CatalogNamed: !decision.FloorRisk,
                VerificationReason: VerificationReasonOf(app),
                PublisherName: app.SignatureVerified ? app.PublisherName : null,
                PackageFamily: app.PackageFamily,
                OriginalFilename: app.OriginalFilename,
                AppCategory: (categories ?? AppCategories.Default).Classify(app),
                Aumid: packageApp,
                FloorReason: FloorAtScan(app, decision)));
        }
        // Apps that share an AppId collapse to one: a blocked entry wins, and after that the path
        // that sorts first case-insensitively. For example, same-id entries at C:\B\x.exe (paid)
        // and C:\A\x.exe (blocked) keep the blocked one; if both were paid, C:\A\x.exe is kept.
        var deduplicated = applications
            .GroupBy(app => app.AppId, StringComparer.Ordinal)
            .Select(group => group
                .OrderBy(app => app.Category == "blocked" ? 0 : 1)
                .ThenBy(app => app.ExecutablePath, StringComparer.OrdinalIgnoreCase)
                .First())
            .OrderBy(app => app.AppId, StringComparer.Ordinal)
            .ToArray();
        var snapshot = new InventorySnapshot(
            SchemaVersion: 1,
            UserSid: userSid,
            ScannedAt: DateTimeOffset.UtcNow,
            Apps: deduplicated);

        var json = JsonSerializer.Serialize(snapshot, InventoryJson.Options);
        // The check counts UTF-8 bytes, which is the file length LoadCached compares against, so a
        // cache written here is not rejected as oversized on load.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > 16 * 1024 * 1024)
            throw new InvalidDataException("Inventory exceeds cache size limit.");
        // A superseded sweep must fail or commit cleanly. Once this point is
        // crossed, completing the already-validated publication is safer than
        // leaving memory and its cache on different generations.
        cancellationToken.ThrowIfCancellationRequested();
        // The bytes go to a temporary file first and are then moved over the target, so the cache
        // file is replaced in one step rather than rewritten in place.
        AtomicWrite(cachePath, System.Text.Encoding.UTF8.GetBytes(json));
            return WithServerPolicy(userSid, snapshot);
        }
        finally
        {
            gate.Release();
        }
    }

    private string CachePath(string sid)
    {
        // The pattern requires S-1- followed by 1 to 15 numeric groups, and \z anchors at the true
        // end so a trailing newline fails. This keeps separators and dots out of the cache file
        // name.
        if (!Regex.IsMatch(sid, "^S-1-(?:[0-9]+-){1,14}[0-9]+\\z", RegexOptions.CultureInvariant))
            throw new ArgumentException("A Windows user SID is required.", nameof(sid));
        return Path.Combine(stateDirectory, $"inventory-{sid}.json");
    }

    private string? CacheIcon(string? base64)
    {
        // The cap on the base64 text bounds decoding work: 1,400,000 characters decode to at most
        // about 1,050,000 bytes, near the 1 MiB decoded limit checked below.
        if (base64 is null || base64.Length > 1_400_000) return null;
        byte[] png;
        try { png = Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
        ReadOnlySpan<byte> signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        // The minimum of 33 bytes covers the 8-byte signature plus a complete IHDR chunk: 4 bytes
        // of length, 4 of type, 13 of data and 4 of CRC. Bytes 12 to 15 must spell the IHDR type.
        if (png.Length is < 33 or > 1_048_576 ||
            !png.AsSpan(0, 8).SequenceEqual(signature) ||
            !png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return null;
        // Width and height are the first two big-endian 32-bit fields of the IHDR data, at offsets
        // 16 and 20. A zero or a value above 1024 in either rejects the icon.
        var width = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20, 4));
        if (width is > 1024 or 0 || height is > 1024 or 0) return null;
        // The name is the lowercase hex SHA-256 of the bytes, so apps with identical icons share
        // one file. The returned reference also matches the pattern LoadCached checks.
        var name = $"{Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant()}.png";
        var iconDir = Path.Combine(stateDirectory, "icons");
        ProtectedStateDirectory.Ensure(iconDir);
        var iconPath = Path.Combine(iconDir, name);
        // Content addressed: an existing file has exactly these bytes.
        if (!ProtectedStateDirectory.IsTrustedFile(iconPath))
            AtomicWrite(iconPath, png);
        return $"icons/{name}";
    }

    private static void AtomicWrite(string path, byte[] bytes)
    {
        // A random suffix keeps writers to the same target from sharing a temporary file, and
        // CreateNew fails rather than reusing an existing one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                stream.Write(bytes);
                // Flush(true) asks for the data to reach the disk before the move makes the file
                // visible under its final name.
                stream.Flush(true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // If anything fails before the move, the temporary file is removed; after a successful
            // move it no longer exists, so nothing is deleted.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
