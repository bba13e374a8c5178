using System.Text.Json;
using ValbeLor.Wdac;

namespace ValbeLor.Commands;

/// <summary>Persists executed command acks so a command retried after an agent restart is answered from
/// the store instead of running a second time. A store file the agent did not write itself is ignored.</summary>
public sealed class FileCommandAckStore : ICommandAckStore
{
    public static readonly string DefaultPath = Path.Combine(ProtectedStore.StateRoot, "command-acks.json");

    private string _path;

    public FileCommandAckStore(string path) => _path = path;

    public IReadOnlyList<CommandAck> Load()
    {
        try
        {
            // An empty list forgets every earlier command id, so a retried command would run
            // again. Untrusted and unreadable files end up here too.
            if (!File.Exists(_path)) return Array.Empty<CommandAck>();
            if (!ProtectedStore.IsTrusted(_path))
            {
                RemoteLog.Error("command", "ack cache not written by the agent — ignored", new() { ["path"] = _path });
                return Array.Empty<CommandAck>();
            }
            return JsonSerializer.Deserialize<CommandAck[]>(File.ReadAllText(_path)) ?? Array.Empty<CommandAck>();
        }
        catch (Exception e)
        {
            RemoteLog.Error("command", "ack cache unreadable — ignored", new() { ["error"] = e.Message });
            return Array.Empty<CommandAck>();
        }
    }

    public void Save(IReadOnlyList<CommandAck> acks)
    {
        ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
        // Writing a sibling temp file and then replacing the target means a crash leaves either
        // the old ack list or the new one, never a partial file.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(acks));
        File.Move(tmp, _path, true);
    }
}
