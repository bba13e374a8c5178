using System.Security.Cryptography;
using System.Text.Json.Serialization;
using ValbeLor.Inventory;
using ValbeLor.Wdac;

namespace ValbeLor.Wdac;

/// <summary>Windows file facts: the file's content SHA-256, its Authenticode hashes via CryptCATAdmin, its version
/// resource and its signers. The file-hash call is <c>CryptCATAdminCalcHashFromFileHandle2</c>; the v1 export
/// (<c>CryptCATAdminCalcHashFromFileHandle</c>) is not used. The signer walk (PeSignature) is shared with the
/// collector's publishers array, so the planner, inventory and agent cannot diverge on whose name a file carries.</summary>
[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
public sealed class WindowsFileInspector : IWdacFileInspector
{
    private readonly Dictionary<(string Path, long Length, long Ticks), WdacFileFacts> cache = new();
    private readonly object sync = new();

    [System.Runtime.InteropServices.DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext(out nint phCatAdmin, nint pgSubsystem, uint dwFlags);

    [System.Runtime.InteropServices.DllImport("wintrust.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(out nint phCatAdmin, nint pgSubsystem,
        string pwszHashAlgorithm, nint pStrongHashPolicy, uint dwFlags);

    [System.Runtime.InteropServices.DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(nint hCatAdmin, Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
        ref int pcbHash, byte[]? pbHash, uint dwFlags);

    [System.Runtime.InteropServices.DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(nint hCatAdmin, uint dwFlags);

    /// <summary>Every script or PE under the install directory. Extension match is the preferred signal; PE content is
    /// sniffed for extensionless or renamed files.</summary>
    public IReadOnlyList<string> PolicyFiles(string installDir)
    {
        var list = new List<string>();
        foreach (var f in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories))
        {
            // A listed extension is accepted without opening the file, so a listed file is never
            // checked for PE content.
            if (ScriptExtensions.Contains(Path.GetExtension(f)))
            {
                list.Add(f);
                continue;
            }
            try
            {
                // This sharing mode lets the file be opened while another process writes, renames
                // or deletes it.
                using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (PeSignature.IsPe(fs))
                    list.Add(f);
            }
            catch (IOException) { /* transient; the next debounce cycle sees it */ }
            catch (UnauthorizedAccessException) { /* permission-protected file; skipped so one file cannot abort the
                                                     whole debounce cycle */ }
        }
        // Sorting gives the same order whatever order enumeration returns.
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    /// <summary>Script extensions that count as policy files.</summary>
    private static readonly HashSet<string> ScriptExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ps1", ".psm1", ".psd1", ".ps1xml", ".psc1", ".cdxml", ".vbs", ".js", ".wsf", ".msi",
    };

    /// <summary>Hashing, version and Authenticode read of a file this box actually has. A missing or unreadable file
    /// yields null. Results are cached per path, length and last write time.</summary>
    public WdacFileFacts? Inspect(string path)
    {
        FileInfo fi;
        try { fi = new FileInfo(path); if (!fi.Exists) return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return null; }

        // Paths are lowercased so that differently cased spellings of one path share an entry. A
        // rewrite that changes the length or the last write time misses the cache and is read
        // again.
        var key = (path.ToLowerInvariant(), fi.Length, fi.LastWriteTimeUtc.Ticks);
        // The lock covers only the lookup and the store. Two callers can both miss, both inspect
        // the same file, and the later store replaces the earlier.
        lock (sync) { if (cache.TryGetValue(key, out var hit)) return hit; }

        // Content hash of the whole file; an unreadable file is not evidence.
        string? fileHash = null;
        // An unreadable file returns before anything is cached, so the next call tries again.
        try
        {
            using var fs = File.OpenRead(path);
            fileHash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }

        string? originalFilename = null, fileVersion = null;
        try
        {
            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            originalFilename = string.IsNullOrWhiteSpace(vi.OriginalFilename) ? null : vi.OriginalFilename.Trim();
            if (vi.FileMajorPart + vi.FileMinorPart + vi.FileBuildPart + vi.FilePrivatePart > 0)
                fileVersion = $"{vi.FileMajorPart}.{vi.FileMinorPart}.{vi.FileBuildPart}.{vi.FilePrivatePart}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* non-PE or protected — facts stay null */ }

        var facts = new WdacFileFacts(path, fileHash, SipHash(path, sha256: false), SipHash(path, sha256: true),
                                      originalFilename, fileVersion, PeSignature.ReadSigners(path, null));
        lock (sync) { cache[key] = facts; }
        return facts;
    }

    /// <summary>The file's Authenticode hash via CryptCatAdmin. Null when it cannot be computed here (permission-protected
    /// file, missing API). The agent writes both the SHA-1 and the SHA-256 form.</summary>
    private static string? SipHash(string path, bool sha256)
    {
        // The context starts at zero so the release in the finally block runs only for a context
        // that was acquired.
        nint ctx = nint.Zero;
        try
        {
            // The v1 acquire takes the default algorithm and serves the SHA-1 form. The SHA-256
            // form needs the v2 acquire with the algorithm named.
            bool acquired = sha256
                ? CryptCATAdminAcquireContext2(out ctx, nint.Zero, "SHA256", nint.Zero, 0)
                : CryptCATAdminAcquireContext(out ctx, nint.Zero, 0);
            if (!acquired) return null;
            using var fh = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            int size = 0;
            // First call queries the size with a null buffer.
            CryptCATAdminCalcHashFromFileHandle2(ctx, fh, ref size, null, 0);
            // A SHA-1 digest is 20 bytes and a SHA-256 digest is 32. A reported size of zero, a
            // negative size or more than 64 bytes is refused before allocating.
            if (size <= 0 || size > 64) return null;
            var buf = new byte[size];
            if (!CryptCATAdminCalcHashFromFileHandle2(ctx, fh, ref size, buf, 0)) return null;
            return Convert.ToHexString(buf, 0, size);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
        { return null; }
        finally { if (ctx != nint.Zero) CryptCATAdminReleaseContext(ctx, 0); }
    }
}
