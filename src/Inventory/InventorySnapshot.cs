/*
 * Defines the cached inventory record and the JSON settings used for both reading and writing the
 * cache: snake_case names, case-insensitive reads, indented output and enums as strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValbeLor.Inventory;

public sealed record InventorySnapshot(
    int SchemaVersion,
    string UserSid,
    DateTimeOffset ScannedAt,
    IReadOnlyList<InventoryApp> Apps)
{
    /// <summary>
    /// An empty snapshot has DateTimeOffset.MinValue as its scan time, which NeedsReclassify never
    /// flags.
    /// </summary>
    public static InventorySnapshot Empty(string userSid) =>
        new(1, userSid, DateTimeOffset.MinValue, []);
}

internal static class InventoryJson
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
