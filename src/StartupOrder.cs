namespace ValbeLor;

/// <summary>The agent's service startup, reduced to its ordering: the console pipe comes up first, then
/// the backend, enforcement and clock, and the protection pass runs last.</summary>
internal static class StartupOrder
{
    public static Task Run(Action startPipe, Action startBackend, Action startEnforcement,
        Action startClock, Func<Task> startProtectionPass)
    {
        startPipe();
        startBackend();
        startEnforcement();
        startClock();
        // Runs only after every other part has started; its task is returned to the caller, not
        // awaited here.
        return startProtectionPass();
    }
}
