using ValbeLor.Wdac;

namespace ValbeLor;

/// <summary>
/// When the agent first reached its backend, kept in the protected state. Null until then; the
/// backend client records it on its first answered call.
/// </summary>
public sealed class ServerContact
{
    public static ServerContact Default { get; } = new(Path.Combine(ProtectedStore.StateRoot, "server-contact.txt"));

    private readonly string path;
    private readonly object sync = new();
    private DateTimeOffset? since;
    private bool loaded;

    public ServerContact(string path) => this.path = path;

    public DateTimeOffset? Since()
    {
        lock (sync)
        {
            if (loaded) return since;
            loaded = true;
            try
            {
                // A file the agent did not write itself never counts as contact.
                if (ProtectedStore.IsTrusted(path)
                    && DateTimeOffset.TryParse(File.ReadAllText(path).Trim(), null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var at))
                    since = at;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return since;
        }
    }

    /// <summary>Records the first contact; later contacts keep the first time.</summary>
    public void Record(DateTimeOffset now)
    {
        if (Since() is not null) return;
        lock (sync)
        {
            try
            {
                ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllText(path, now.ToString("O"));
                since = now;
                RemoteLog.Info("backend", "first contact with the backend", new { at = now });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                RemoteLog.Warn("backend", "first contact not recorded", new { error = e.Message });
            }
        }
    }
}
