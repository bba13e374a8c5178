namespace ValbeLor.Wdac;

/// <summary>How deploy-or-verify ended for a target strict base.</summary>
public enum BaseActivation
{
    /// <summary>The base is deployed (or already was) and its canary was blocked.</summary>
    Enforced,
    /// <summary>Verification failed and the prior base was restored.</summary>
    RolledBack,
    /// <summary>ci.dll could not deploy the target and no prior base was restored — unguarded.</summary>
    CiToolFailed,
    /// <summary>The target deployed but its canary ran, with or without the rollback intact.</summary>
    CanaryFailed,
}
