using ValbeLor.Net;

namespace ValbeLor.Pairing;

/// <summary>
/// What <see cref="HttpPairingTransport"/> actually tried on the wire. Carried on
/// <see cref="PairingReply{T}"/> rather than on the answer so a failed call's
/// reason still survives.
/// </summary>
public sealed record RouteTrace(string Host, string Outcome, long Ms, IReadOnlyList<string> Attempts)
{
    /// <summary>
    /// Attempts are listed only when there are any. For example, host "h", outcome "ok", 120 ms and
    /// no attempts gives "h: ok 120ms".
    /// </summary>
    public override string ToString() => Attempts.Count == 0
        ? $"{Host}: {Outcome} {Ms}ms"
        : $"{Host}: {Outcome} {Ms}ms [{string.Join(", ", Attempts)}]";
}

/// <summary>
/// Outcome of one pairing call. A call can fail without any HTTP status at
/// all - hence <see cref="PairingCallResult.Unavailable"/> alongside the
/// surfaced HTTP classes.
/// </summary>
public readonly record struct PairingReply<T>(
    PairingCallResult Result,
    T? Answer,
    RouteTrace? Trace = null)
    where T : class
{
    /// <summary>
    /// Set only when the transport reports that the failure happened before the request went out.
    /// </summary>
    public bool NotSent { get; init; }

    /// <summary>
    /// Lets a (result, answer) tuple stand in for a reply. Trace is always null and NotSent false.
    /// </summary>
    public static implicit operator PairingReply<T>((PairingCallResult, T?) t) =>
        new PairingReply<T>(t.Item1, t.Item2, null);

    public void Deconstruct(out PairingCallResult result, out T? answer)
    {
        result = Result;
        answer = Answer;
    }
}
