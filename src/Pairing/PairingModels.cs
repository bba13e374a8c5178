using System.Text.Json.Serialization;

namespace ValbeLor.Pairing;

/// <summary>
/// Nested under "assignment" in the poll answer. The wire names are snake_case, so the
/// JsonPropertyName attributes, not the property names, must match what the server sends.
/// </summary>
public sealed record PairingAssignment(
    [property: JsonPropertyName("sid")] string Sid,
    [property: JsonPropertyName("child_user_id")] string ChildUserId);

/// <summary>
/// Wire model for the pairing poll answer. The credential fields are filled
/// only once pairing has completed.
/// </summary>
public sealed record PairingStatus(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken,
    [property: JsonPropertyName("device_agent_id")] string? DeviceAgentId,
    [property: JsonPropertyName("device_secret")] string? DeviceSecret,
    [property: JsonPropertyName("family_id")] string? FamilyId,
    [property: JsonPropertyName("assignment")] PairingAssignment? Assignment);
