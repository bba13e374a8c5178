using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ValbeLor.Wdac;

namespace ValbeLor.Inventory;

/// <summary>
/// The apps a user can start: the Start Menu shortcuts of the user (found through the user's hive)
/// and of the machine, each resolved to its target with the target's hash, version resource,
/// Authenticode signer and whether a standard user can write it. Off Windows nothing is found.
/// </summary>
public sealed class WindowsInventorySource : IInventorySource
{
    private const string ShellFolders = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";

    public Task<IReadOnlyList<DiscoveredApp>> ScanAsync(string userSid, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            var found = new Dictionary<string, DiscoveredApp>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in new[] { UserPrograms(userSid), Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms) })
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                foreach (var link in Directory.EnumerateFiles(folder, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The user's own shortcut to a program wins over the machine's.
                    if (ShortcutTarget(link) is { } target && !found.ContainsKey(target) && Describe(link, target) is { } app)
                        found[target] = app;
                }
            }
            return (IReadOnlyList<DiscoveredApp>)found.Values.ToArray();
        }, cancellationToken);

    /// <summary>The user's Start Menu programs folder as the user's loaded hive names it.</summary>
    private static string? UserPrograms(string sid)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var key = Registry.Users.OpenSubKey(sid + "\\" + ShellFolders);
        return key?.GetValue("Programs") as string;
    }

    private static DiscoveredApp? Describe(string link, string target)
    {
        try
        {
            string sha256;
            using (var stream = File.OpenRead(target))
                sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            var verified = OperatingSystem.IsWindows() && InstallerSignature.WinVerifyTrustFile(target) == 0;
            var version = verified ? FileVersionInfo.GetVersionInfo(target) : null;
            return new DiscoveredApp
            {
                DisplayName = Path.GetFileNameWithoutExtension(link),
                ExecutablePath = target,
                PublisherName = verified ? PeSignature.ReadSigners(target).FirstOrDefault()?.LeafCommonName : null,
                ProductName = Blank(version?.ProductName),
                OriginalFilename = Blank(version?.OriginalFilename),
                Sha256 = sha256,
                SignatureVerified = verified,
                UserWritable = WritableLocation.IsUserWritable(target),
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// The local target of a shell link (MS-SHLLINK): the LinkInfo's local base path and common
    /// path suffix. Null for a link to anything but an existing .exe.
    /// </summary>
    internal static string? ShortcutTarget(string link)
    {
        try
        {
            var data = File.ReadAllBytes(link);
            if (data.Length < 0x4C || BinaryPrimitives.ReadUInt32LittleEndian(data) != 0x4C) return null;
            var flags = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(0x14));
            var at = 0x4C;
            // HasLinkTargetIDList: a size-prefixed list precedes the LinkInfo.
            if ((flags & 0x1) != 0) at += 2 + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
            // HasLinkInfo, with VolumeIDAndLocalBasePath.
            if ((flags & 0x2) == 0 || at + 0x1C > data.Length) return null;
            var info = data.AsSpan(at);
            var headerSize = BinaryPrimitives.ReadInt32LittleEndian(info[4..]);
            if ((BinaryPrimitives.ReadUInt32LittleEndian(info[8..]) & 0x1) == 0) return null;
            string basePath, suffix;
            if (headerSize >= 0x24)
            {
                basePath = Unicode(info, BinaryPrimitives.ReadInt32LittleEndian(info[0x1C..]));
                suffix = Unicode(info, BinaryPrimitives.ReadInt32LittleEndian(info[0x20..]));
            }
            else
            {
                basePath = Ansi(info, BinaryPrimitives.ReadInt32LittleEndian(info[0x10..]));
                suffix = Ansi(info, BinaryPrimitives.ReadInt32LittleEndian(info[0x18..]));
            }
            var target = basePath + suffix;
            return target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(target) ? target : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static string Ansi(ReadOnlySpan<byte> info, int offset)
    {
        var text = info[offset..];
        var end = text.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? text : text[..end]);
    }

    private static string Unicode(ReadOnlySpan<byte> info, int offset)
    {
        var text = info[offset..];
        var end = 0;
        while (end + 1 < text.Length && (text[end] | text[end + 1]) != 0) end += 2;
        return Encoding.Unicode.GetString(text[..end]);
    }
}
