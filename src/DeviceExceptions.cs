namespace ValbeLor;

/// <summary>The device credential is gone and only a fresh registration recovers it.</summary>
public sealed class DeviceNotRegisteredException : Exception
{
    public DeviceNotRegisteredException() : base("device credential not registered") { }
}

/// <summary>The backend refused the device credential; carries the agent id it was presented for.</summary>
public sealed class DeviceCredentialRejectedException : Exception
{
    public DeviceCredentialRejectedException(string? agentId = null) : base("device credential rejected")
    {
        // Null when the caller passes no agent id.
        AgentId = agentId;
    }

    public string? AgentId { get; }
}

/// <summary>Registration cannot proceed without an enrolment code.</summary>
public sealed class DeviceRegistrationNeedsCodeException : Exception
{
    /// <summary>
    /// The message is a code-style identifier, unlike the prose messages of the other two
    /// exceptions.
    /// </summary>
    public DeviceRegistrationNeedsCodeException() : base("device_agent_code_required") { }
}
