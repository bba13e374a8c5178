using System.Text.Json.Serialization;

namespace ValbeLor.Inventory;

/// <summary>
/// Property names are fixed by attributes, so the serialized names do not depend on which
/// serializer options are used.
/// </summary>
public sealed record UploadApp
{
    [JsonPropertyName("app_id")] public string AppId { get; init; }
    [JsonPropertyName("display_name")] public string DisplayName { get; init; }
    [JsonPropertyName("publisher")] public string? Publisher { get; init; }
    [JsonPropertyName("kind")] public string Kind { get; init; }
    [JsonPropertyName("scope")] public string Scope { get; init; }
    [JsonPropertyName("verification")] public string Verification { get; init; }
    [JsonPropertyName("verification_reason")] public string? VerificationReason { get; init; }
    [JsonPropertyName("package_name")] public string? PackageName { get; init; }
    [JsonPropertyName("path")] public string Path { get; init; }
    [JsonPropertyName("icon_sha256")] public string? IconSha256 { get; init; }
    [JsonPropertyName("app_category")] public string? AppCategory { get; init; }

    public UploadApp(
        string AppId,
        string DisplayName,
        string? Publisher,
        string Kind,
        string Scope,
        string Verification,
        string? VerificationReason,
        string? PackageName,
        string Path,
        string? IconSha256,
        string? AppCategory = null)
    {
        this.AppId = AppId;
        this.DisplayName = DisplayName;
        this.Publisher = Publisher;
        this.Kind = Kind;
        this.Scope = Scope;
        this.Verification = Verification;
        this.VerificationReason = VerificationReason;
        this.PackageName = PackageName;
        this.Path = Path;
        this.IconSha256 = IconSha256;
        this.AppCategory = AppCategory;
    }
}
