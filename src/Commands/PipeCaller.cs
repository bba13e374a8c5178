/*
 * Decides which pipe commands a caller may run: a privileged caller may run any command, and any
 * other caller only commands in the fixed set.
 */
namespace ValbeLor.Commands;

public sealed record PipeCaller(string Sid, int SessionId, bool IsPrivileged);

public static class PipeAuthorization
{
    /// <summary>
    /// Ordinal comparison makes matching case-sensitive, so "Ping" is refused to unprivileged
    /// callers.
    /// </summary>
    public static readonly IReadOnlySet<string> ChildCommands = new HashSet<string>(StringComparer.Ordinal)
    {
        "ping", "list_apps", "launch_app",
        "session_state", "open_session", "logoff",
        "child_session", "claim_child", "pairing_state", "pairing_refresh",
        "update_now", "update_later",
    };

    public static bool IsAllowed(PipeCaller caller, string cmd)
        => caller.IsPrivileged || ChildCommands.Contains(cmd);
}
