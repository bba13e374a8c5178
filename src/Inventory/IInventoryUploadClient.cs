using System.Net;

namespace ValbeLor.Inventory;

/// <summary>
/// The inventory wire contract the uploader depends on — a seam so the retry, dedupe
/// and per-pair idempotency logic is testable without a server.
/// </summary>
public interface IInventoryUploadClient
{
    Task<UploadAnswer> PostInventoryAsync(UploadChunk chunk, CancellationToken ct);
    /// <summary>
    /// The icon is keyed by its SHA-256 and sent as base64. The caller reads the status code.
    /// </summary>
    Task<HttpStatusCode> PutIconAsync(string sha256, string base64, CancellationToken ct);
}
