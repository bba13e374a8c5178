namespace ValbeLor.Pairing;

/// <summary>
/// One pairing attempt's three calls. The HTTP seam the orchestrator takes — the
/// threshold tests inject recorded replies here; the host's own calls stay
/// <see cref="HttpPairingTransport"/>'s.
/// </summary>
public interface IPairingTransport
{
    /// <summary>POST /v1/pairings. <paramref name="existingSecret"/> null = a new session.</summary>
    Task<PairingReply<PairingCreated>> CreateAsync(
        string baseUrl, object body, string? existingSecret, string? deviceCredential, CancellationToken ct);

    /// <summary>GET /v1/pairings/{id}; 410 maps to <see cref="PairingCallResult.Gone"/>.</summary>
    Task<PairingReply<PairingStatus>> PollAsync(string baseUrl, string pairingId, string secret, CancellationToken ct);

    /// <summary>GET /v1/pairing-signal; 404 maps to <see cref="PairingCallResult.Gone"/>.</summary>
    Task<PairingReply<object>> ProbeAsync(string baseUrl, CancellationToken ct);
}
