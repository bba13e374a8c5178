using ProcessPipes;

namespace ValbeLor.Commands;

/// <summary>
/// The child sessions the command path controls (kiosk, blocking). The command path
/// depends on it behind this seam, so the command tests can inject the session.
/// </summary>
public interface IChildSessionHost
{
    /// <summary>True while the account is classified a child right now.</summary>
    bool IsChild(string sid);

    /// <summary>Starts <paramref name="commandLine"/> in that account's session.</summary>
    ChildProcessLauncher.LaunchResult Launch(int sessionId, string sid, string commandLine, Func<int, bool>? beforeResume = null);

    /// <summary>
    /// Takes only the session id. Unlike Launch, it is given no SID to check against.
    /// </summary>
    void Logoff(int sessionId);
}

/// <summary>The persisted acknowledgements of commands already handled.</summary>
public interface ICommandAckStore
{
    /// <summary>
    /// Read back after a restart, so commands already acknowledged are known.
    /// </summary>
    IReadOnlyList<CommandAck> Load();
    void Save(IReadOnlyList<CommandAck> acks);
}

/// <summary>
/// The device-shaping operations the commands drive. A failed action returns
/// <c>false</c> and says why in the app log.
/// </summary>
public interface IDeviceActions
{
    /// <summary>
    /// Applies or removes the kiosk shell in every signed-in child session.
    /// </summary>
    bool ApplyKiosk(bool on);

    /// <summary>Disconnects child sessions (not the administrator's session). False if not all were.</summary>
    bool BlockChildSessions(string reason);

    /// <summary>Ends the running instance of one of the child's restricted apps.</summary>
    void StopApp(string appId);

    /// <summary>The child's app rules changed — apply them now.</summary>
    void AppRulesChanged();

    /// <summary>Runs one update check now, as the caller does.</summary>
    Task<bool> ForceUpdateAsync(CancellationToken ct);
}

/// <summary>
/// The persisted per-child device policy intent (kiosk mode), observed at startup and
/// live.
/// </summary>
public interface IDevicePolicyStore
{
    /// <summary>
    /// Read at startup to restore the kiosk intent. Save records each change so it survives a
    /// restart.
    /// </summary>
    DevicePolicyState Load();
    void Save(DevicePolicyState state);
}
