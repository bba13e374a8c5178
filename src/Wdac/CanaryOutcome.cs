namespace ValbeLor.Wdac;

/// <summary>How a canary launch under a deployed base ended.</summary>
public enum CanaryOutcome
{
    /// <summary>
    /// The wanted outcome: BaseActivation.Enforced requires the canary to be blocked.
    /// </summary>
    Blocked,
    Ran,
    Error,
}
