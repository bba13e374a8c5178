using System.Net;
using System.Text.Json.Serialization;

namespace ValbeLor.Inventory;

/// <summary>One inventory upload: a full list or a delta of changed apps and removed ids.</summary>
public sealed record UploadChunk(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("apps")] IReadOnlyList<UploadApp> Apps,
    [property: JsonPropertyName("removed")] IReadOnlyList<string> Removed);

/// <summary>The backend's answer to one chunk: the HTTP status, the icons it lacks, how many children it
/// applied the list to, how many it skipped, whether it wants a full upload, and its error code.</summary>
public sealed record UploadAnswer(
    HttpStatusCode Status,
    IReadOnlyList<string> MissingIcons,
    int? Children,
    int Skipped,
    bool NeedFull,
    string? Code);
