namespace ValbeLor.Pairing;

/// <summary>How one HTTP call to the cloud ended — transport-shaped, never message text.</summary>
public enum PairingCallResult
{
    /// <summary>Success, or an authoritative cloud answer the caller acts on (409 rate, 422, 401).</summary>
    Ok,
    /// <summary>410 (poll, signal) or 404 (signal): the code/session is gone.</summary>
    Gone,
    /// <summary>429 — the cloud answered within its own policy; never counted as transport failure.</summary>
    RateLimited,
    /// <summary>No usable HTTP exchange (TCP/DNS/TLS/timeout, other 5xx).</summary>
    Unavailable,
    /// <summary>Reached, but not a conforming cloud — an explicit refusal, never secret replay.</summary>
    Refused,
}
