using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ValbeLor.Inventory;

// The app category catalog (schema 2): the reserved package-family contract,
// then executable facts for unpackaged binaries, then the one signer rule.
public sealed class AppCategories
{
    private readonly Document document;

    public AppCategories(Document document)
    {
        // Only schema 2 is accepted, and a null rule list is rejected here so Classify can
        // enumerate Rules without a null check.
        if (document.SchemaVersion != 2 || document.Rules == null)
        {
            throw new InvalidDataException("Unsupported app category catalog.");
        }

        // A null signer category turns the signer tier off; a non-null one must be a known key.
        if (document.WindowsSignerCategory is { } category && !Known.Contains(category))
        {
            throw new InvalidDataException("Invalid windows_signer_category.");
        }

        foreach (Rule rule in document.Rules)
        {
            bool isPackaged = !string.IsNullOrWhiteSpace(rule.PackageFamily);
            bool isExecutable = !string.IsNullOrWhiteSpace(rule.Executable);
            // Each rule names exactly one of package family or executable. Executable rules also
            // need a publisher and a bare file name with no separator or wildcard, because
            // matching is plain case-insensitive equality against a file name.
            if (isPackaged == isExecutable
                || !Known.Contains(rule.Category)
                || isExecutable && (string.IsNullOrWhiteSpace(rule.PublisherName)
                                    || rule.Executable!.IndexOfAny(new[] { '\\', '/', '*', '?' }) >= 0))
            {
                throw new InvalidDataException("Invalid app category rule.");
            }
        }

        this.document = document;
    }

    /// <summary>The platform floor the signer tier is measured under.</summary>
    public string WindowsDirectory { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>The shipped catalog; validated once, on first use.</summary>
    public static AppCategories Default => Shipped.Value;

    /// <summary>Catalog: verified MSIX family, then executable facts (a ".mui"
    /// suffix of the original file name removed first), then the one signer rule,
    /// then nothing. Unverified identity never classifies.</summary>
    public string? Classify(DiscoveredApp app)
    {
        // This check comes first, so even a packaged app with a listed family stays unclassified
        // when its signature is unverified.
        if (!app.SignatureVerified)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(app.PackageFamily))
        {
            // The first matching rule wins, so catalog order decides between duplicates.
            Rule? packaged = document.Rules.FirstOrDefault(rule =>
                rule.PackageFamily != null
                && string.Equals(rule.PackageFamily, app.PackageFamily, StringComparison.OrdinalIgnoreCase));
            if (packaged is not null)
            {
                return packaged.Category;
            }
        }

        string executable = InventoryUploader.FileNameOf(app.ExecutablePath);

        string? name = app.OriginalFilename;
        // Four characters is the length of ".mui", so "tool.exe.mui" becomes "tool.exe".
        string? original = name != null && name.EndsWith(".mui", StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - 4)
            : app.OriginalFilename;

        // The on-disk name, the original name and the publisher must all agree. A renamed copy, or
        // a binary with no original name, never matches an executable rule.
        Rule? matched = document.Rules.FirstOrDefault(rule =>
            rule.Executable != null
            && string.Equals(rule.Executable, executable, StringComparison.OrdinalIgnoreCase)
            && string.Equals(rule.Executable, original, StringComparison.OrdinalIgnoreCase)
            && string.Equals(rule.PublisherName, app.PublisherName, StringComparison.OrdinalIgnoreCase));
        if (matched is not null)
        {
            return matched.Category;
        }

        // The signer tier (the single "system" product decision): the shipped
        // Microsoft Windows identity family, factually under the platform floor.
        string? category = document.WindowsSignerCategory;
        // The path is made full first, so relative segments are resolved before the floor
        // comparison.
        if (category != null
            && string.Equals(app.PublisherName, "Microsoft Windows", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(app.ExecutablePath)
            && PlatformFloor.IsUnder(Path.GetFullPath(app.ExecutablePath), WindowsDirectory))
        {
            return category;
        }

        return null;
    }

    /// <summary>The category keys the server seed declares.</summary>
    public static readonly IReadOnlySet<string> Known = new HashSet<string>(StringComparer.Ordinal)
    {
        "system",
        "game",
        "game_launcher",
        "education",
        "office",
        "reference",
        "browser",
        "social",
        "communication",
        "video",
        "audio",
        "creative",
        "utility",
        "other",
    };

    /// <summary>The catalog shipped in the binary, validated at first use.</summary>
    private static readonly Lazy<AppCategories> Shipped = new(() =>
    {
        using Stream stream = typeof(AppCategories).Assembly.GetManifestResourceStream("ValbeLor.Inventory.app-categories.json")
            ?? throw new InvalidDataException("app-categories.json is not embedded.");

        // A JSON "null" document is rejected. Lazy caches a thrown exception, so a bad catalog
        // fails every use of Default, not just the first.
        Document document = JsonSerializer.Deserialize<Document>(stream, InventoryJson.Options)
            ?? throw new InvalidDataException("Empty app category catalog.");

        return new AppCategories(document);
    });

    public sealed record Document(int SchemaVersion, string? WindowsSignerCategory, IReadOnlyList<Rule> Rules);

    public sealed record Rule(string? PackageFamily, string? Executable, string? PublisherName, string Category);
}
