namespace ValbeLor.Commands;

/// <summary>An app-specific allow or deny that overrides the remaining time limit. Allowed=true with a
/// null ExpiresAt means allowed without expiry.</summary>
public sealed record AppOverride(bool Allowed, DateTimeOffset? ExpiresAt, string CommandId);
