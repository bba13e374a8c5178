using System.IO;
using System.Text.Json;

namespace ValbeLor.Inventory;

/// <summary>
/// Closed catalog that classifies discovered applications. An application the
/// catalog does not name is blocked by default. It is <c>paid</c> once the server
/// has been contacted and the platform floor does not object to it.
/// </summary>
public sealed class InventoryCatalog
{
    private readonly CatalogDocument document;
    private readonly Func<DateTimeOffset?> serverContact;
    private readonly string windowsDir, installDir;
    public InventoryCatalog(CatalogDocument document, Func<DateTimeOffset?>? serverContact = null,
        string? windowsDir = null, string? installDir = null)
    {
        // Without a signal, contact is never seen, so unlisted apps are never paid.
        this.serverContact = serverContact ?? (() => null);
        this.windowsDir = windowsDir ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        this.installDir = installDir ?? AppContext.BaseDirectory;
        if (document.SchemaVersion != 1 || document.DefaultCategory != "blocked" || document.Rules is null)
            throw new InvalidDataException("Unsupported inventory catalog.");
        foreach (var rule in document.Rules)
            if (string.IsNullOrWhiteSpace(rule.PublisherName)
                || rule.Category is not ("free" or "earn" or "paid" or "blocked")
                // Exactly one key, and never a path: the executable is a leaf
                // filename, so separators and wildcards are an invalid catalog,
                // not a pattern.
                || string.IsNullOrWhiteSpace(rule.Executable) == string.IsNullOrWhiteSpace(rule.PackageFamily)
                || rule.Executable is not null && rule.Executable.IndexOfAny(['\\', '/', '*', '?']) >= 0)
                throw new InvalidDataException("Invalid inventory catalog rule.");
        this.document = document;
    }
    /// <summary>
    /// A JSON null document throws here. The Windows and install directories take their defaults.
    /// </summary>
    public static InventoryCatalog Load(string path, Func<DateTimeOffset?>? serverContact = null) =>
        new(JsonSerializer.Deserialize<CatalogDocument>(File.ReadAllText(path), InventoryJson.Options)
            ?? throw new InvalidDataException("Empty inventory catalog."), serverContact);
    public DateTimeOffset? ServerContactSince => serverContact();
    /// <summary>Classify one verified Start Menu application.</summary>
    public string Classify(DiscoveredApp app) => Decide(app).Category;

    /// <summary>Classify and report whether an unnamed application was allowed by
    /// the server-connection signal. Catalog rules decide first. An unmatched app
    /// that passes the platform floor is paid once the server has been contacted.
    /// Unverified or user-writable apps stay blocked.</summary>
    public (string Category, bool FloorRisk) Decide(DiscoveredApp app)
    {
        // This runs before any rule, so a catalog entry cannot unblock an unverified or
        // user-writable target.
        if (!app.SignatureVerified || app.UserWritable) return ("blocked", false);
        // Catalog matching is exact and case-insensitive: only the fixed
        // publisher plus leaf (a package family, or exactly one executable) ever
        // matches. Never path components, containment, wildcards or Store app ids.
        // A logical filename that is really a language resource is compared as the
        // real application, so the same inbox app stays the same inbox app whatever
        // its language.
        var executable = Path.GetFileName(app.ExecutablePath);
        // Only a trailing .mui suffix is removed, ignoring case, so "notepad.exe.mui" becomes
        // "notepad.exe". A null logical filename stays null and then never matches an executable
        // rule.
        var original = app.OriginalFilename is null ? null : app.OriginalFilename.EndsWith(".mui", StringComparison.OrdinalIgnoreCase)
            ? app.OriginalFilename[..^".mui".Length] : app.OriginalFilename;
        // The first matching rule wins, so when rules overlap their order in the catalog decides.
        var rule = document.Rules.FirstOrDefault(rule =>
            string.Equals(rule.PublisherName, app.PublisherName, StringComparison.OrdinalIgnoreCase)
            && (rule.PackageFamily is not null
                ? string.Equals(rule.PackageFamily, app.PackageFamily, StringComparison.OrdinalIgnoreCase)
                : string.Equals(rule.Executable, executable, StringComparison.OrdinalIgnoreCase)
                  // Both the file name and the verified logical filename must
                  // name the rule's executable.
                  && string.Equals(rule.Executable, original, StringComparison.OrdinalIgnoreCase)));
        if (rule is not null) return (rule.Category, false);
        // The contact signal is read on every call, so the same app can move from blocked to paid
        // between calls. FloorRisk is true only on this path.
        if (serverContact() is not null && PlatformFloor.Reason(app, windowsDir, installDir) is null)
            return ("paid", true);
        // This is always blocked, since the constructor accepts no other default.
        return (document.DefaultCategory, false);
    }
}
