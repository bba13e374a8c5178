namespace ValbeLor.Commands;

/// <summary>
/// The child commands' common prelude: the signed-in sessions whose account resolves
/// Child right now — the session id, the account and the SID, one resolution
/// each (fail closed: an unreadable identity is not a child).
/// </summary>
public static class ChildSessions
{
    public static IReadOnlyList<(int SessionId, string Account, string Sid)> Enumerate()
    {
        var found = new List<(int, string, string)>();
        // Listed afresh on every call, so the result reflects sign-ins at this moment.
        foreach (int sessionId in SessionMonitor.EnumerateActiveSessionIds())
        {
            // A session whose identity cannot be resolved is skipped, never treated as a child.
            if (SessionLaunch.TryResolveSid(sessionId) is { } identity &&
                AccountManager.GetClassification(identity.Sid) == AccountRole.Child)
            {
                found.Add((sessionId, identity.Account, identity.Sid));
            }
        }

        return found;
    }
}
