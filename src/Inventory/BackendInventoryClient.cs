using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ValbeLor.Inventory;

// The real HTTP client. Resolves the backend client fresh per attempt;
// no client yet means the attempt failed with HttpRequestException.
[ExcludeFromCodeCoverage]
public sealed class BackendInventoryClient : IInventoryUploadClient
{
    /// <summary>
    /// This is invoked on every request and never cached, so a client that becomes available later
    /// is picked up.
    /// </summary>
    private readonly Func<BackendClient> backend;

    public BackendInventoryClient(Func<BackendClient> backend)
    {
        this.backend = backend;
    }

    public Task<UploadAnswer> PostInventoryAsync(UploadChunk chunk, CancellationToken ct) =>
        (backend() ?? throw new HttpRequestException("backend client not available"))
            .PostDeviceInventoryAsync(chunk, ct);

    public Task<HttpStatusCode> PutIconAsync(string sha256, string base64, CancellationToken ct) =>
        (backend() ?? throw new HttpRequestException("backend client not available"))
            .PutDeviceInventoryIconAsync(sha256, base64, ct);
}
