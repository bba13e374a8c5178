namespace ValbeLor.Inventory;

/// <summary>
/// One closed-catalog rule: a publisher plus exactly one leaf, either a package
/// family or an executable filename, and the category it assigns.
/// </summary>
public sealed record CatalogRule(string? PublisherName, string? PackageFamily, string? Executable, string Category);
/// <summary>
/// The catalog constructor accepts only SchemaVersion 1, DefaultCategory "blocked" and a non-null
/// Rules list, and throws InvalidDataException otherwise. Each rule needs a publisher, one of the
/// four categories, and exactly one non-blank package family or executable. The executable must be
/// a bare filename without separators or wildcards. Rules are searched in list order and the first
/// match is used, so a later duplicate has no effect. Package rules compare only the family.
/// Executable rules compare both the path's file name and the logical filename.
/// </summary>
public sealed record CatalogDocument(int SchemaVersion, string DefaultCategory, IReadOnlyList<CatalogRule> Rules);

/// <summary>One launchable app found in Start Menu menus.</summary>
public sealed record DiscoveredApp
{
    /// <summary>Display name from the shortcut or package.</summary>
    public string DisplayName { get; init; } = "";
    /// <summary>Executable path of the target.</summary>
    public string ExecutablePath { get; init; } = "";
    /// <summary>Store package family name; null for classic programs.</summary>
    public string? PackageFamily { get; init; }
    /// <summary>Application id within the package; null for classic programs.</summary>
    public string? ApplicationId { get; init; }
    /// <summary>Package publisher id; null for classic programs.</summary>
    public string? Publisher { get; init; }
    /// <summary>Normalized signer publisher name; null when signature is absent or invalid.</summary>
    public string? PublisherName { get; init; }
    /// <summary>Verified executable product name; null when its identity is not verifiable.</summary>
    public string? ProductName { get; init; }
    /// <summary>Verified executable logical filename; null when its identity is not verifiable.</summary>
    public string? OriginalFilename { get; init; }
    /// <summary>Hex SHA-256 of the executable.</summary>
    public string Sha256 { get; init; } = "";
    /// <summary>Authenticode verification succeeded for the target.</summary>
    public bool SignatureVerified { get; init; }
    /// <summary>Target or parent chain grants standard-user write access.</summary>
    public bool UserWritable { get; init; }
    /// <summary>Base64 PNG icon, or null when the shell icon is not an image.</summary>
    public string? IconBase64 { get; init; }
    /// <summary>Custom-application override: the executable is directly under the
    /// install directory.</summary>
    public bool FromInstallDirectory { get; init; }
}

/// <summary>One application as the agent reports it on its shelf.</summary>
/// <param name="PublisherName">Normalized signer publisher name for the closed-catalog rule match.</param>
/// <param name="PackageFamily">Store package family name for the closed-catalog rule match; null for classic programs.</param>
/// <param name="OriginalFilename">Verified logical filename for the closed-catalog rule match; null when it is not available.</param>
/// <param name="AppCategory">Catalog category (`free`, `earn` or `paid`).</param>
/// <param name="FloorReason">Why this app may have been stripped by the platform floor; null when
/// nothing about it says the floor stripped it.</param>
/// <param name="CatalogNamed">True when the app's catalog entry matches this exact publisher and name.</param>
/// <param name="ClosedBy">Exact process name whose termination closes this application's
/// window; never serialized.</param>
public sealed record InventoryApp(string AppId, string DisplayName, string ExecutablePath, string? Aumid,
    string? Publisher, string Sha256, string Verification, string Category, string? Icon,
    string? LegacyAppId = null, bool DefaultShelf = false, string? VerificationReason = null,
    string? PublisherName = null, string? PackageFamily = null, string? OriginalFilename = null,
    string? AppCategory = null, string? FloorReason = null, bool CatalogNamed = false,
    [property: System.Text.Json.Serialization.JsonIgnore] string? ClosedBy = null);
