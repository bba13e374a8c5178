/*
 * Declares a per-app record whose JSON property names are fixed by attributes, so they stay the
 * same under any naming policy in the serializer options.
 */
using System.Text.Json.Serialization;

namespace ValbeLor.Inventory;

/// <summary>
/// AppCategory is the only parameter with a default, so callers can leave it out and it stays null.
/// </summary>
public sealed record UploadApp(
    [property: JsonPropertyName("app_id")] string AppId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("publisher")] string? Publisher,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("scope")] string Scope,
    [property: JsonPropertyName("verification")] string Verification,
    [property: JsonPropertyName("verification_reason")] string? VerificationReason,
    [property: JsonPropertyName("package_name")] string? PackageName,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("icon_sha256")] string? IconSha256,
    [property: JsonPropertyName("app_category")] string? AppCategory = null);
