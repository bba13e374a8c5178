using System.Text.Json;

namespace ValbeLor.Commands;

/// <summary>A command returned inside a poll or heartbeat response.</summary>
public sealed record DeviceCommand(string Id, string Type, JsonElement? Params, DateTimeOffset? IssuedAt = null);

/// <summary>Acknowledgement the agent sends back for a completed command.</summary>
public sealed record CommandAck(string CommandId, string Result, string? ErrorMessage)
{
    /// <summary>
    /// Only the exact, case-sensitive "ok" counts as success. Fail always writes "error".
    /// </summary>
    public bool IsOk => Result == "ok";

    public static CommandAck Ok(string id) => new(id, "ok", null);

    public static CommandAck Fail(string id, string error) => new(id, "error", error);
}
