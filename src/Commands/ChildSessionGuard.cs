namespace ValbeLor.Commands;

/// <summary>
/// Blocks the child sessions whenever the policy gives a block reason while a child
/// is signed in and the agent enforces. `Tick` repeats the blocking call for as long
/// as that holds.
/// </summary>
public sealed class ChildSessionGuard
{
    private ChildPolicy policy;
    private IDeviceActions actions;
    private Func<bool> enforcing;

    public ChildSessionGuard(ChildPolicy policy, IDeviceActions actions, Func<bool> enforcing)
    {
        this.policy = policy;
        this.actions = actions;
        this.enforcing = enforcing;
    }

    /// <summary>Returns the reason actually enforced, or null when nothing was done.</summary>
    public string? Tick(DateTimeOffset now, bool childActive)
    {
        // The policy is consulted only while a child is signed in and the agent enforces. A failed
        // block is logged and tried again on the next tick.
        var reason = childActive && enforcing() ? policy.BlockReason(now) : null;
        if (reason is null)
            return null;
        if (!actions.BlockChildSessions(reason))
            RemoteLog.Error("policy", "child session could not be blocked", ("reason", reason));
        return reason;
    }
}
