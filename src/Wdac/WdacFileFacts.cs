using System.Text.Json.Serialization;

namespace ValbeLor.Wdac;

/// <summary>What a policy rule can name a file by: its path, its content SHA-256, its Authenticode
/// hashes, its version resource and its signers.</summary>
public sealed record WdacFileFacts(string Path, string? Sha256, string? AuthenticodeSha1, string? AuthenticodeSha256,
    string? OriginalFileName, string? FileVersion, IReadOnlyList<WdacSigner> Signers);

/// <summary>The engine and activation context the heartbeat carries.</summary>
public sealed record WdacBuildTelemetry(
    [property: JsonPropertyName("engine")] string? Engine,
    [property: JsonPropertyName("package_version")] string? PackageVersion,
    [property: JsonPropertyName("format_version")] int? FormatVersion,
    [property: JsonPropertyName("citool")] string? CiTool,
    [property: JsonPropertyName("canary")] string? Canary,
    [property: JsonPropertyName("error_class")] string? ErrorClass);

/// <summary>How a canary launch ended, with the short text the build report carries.</summary>
public sealed record CanaryResult(CanaryOutcome Outcome, string Text);
