using ValbeLor.Wdac;

namespace ValbeLor.Commands;
/// <summary>An extra-screen-time grant, keyed by the command id so re-delivery cannot grant twice.</summary>
public sealed record BonusGrant(string CommandId, int Minutes, DateOnly Date);

public sealed class DevicePolicyState
{
    // Kiosk defaults to on.
    public bool Locked { get; set; }
    public bool Kiosk { get; set; } = true;
    public int? DailyLimitMinutes { get; set; }
    // Day for which UsedSeconds has been accumulated.
    public DateOnly UsageDate { get; set; }
    public double UsedSeconds { get; set; }
    public List<BonusGrant> Bonuses { get; set; } = new();
    public Dictionary<string, AppOverride> Overrides { get; set; } = new(StringComparer.Ordinal);
}

public sealed class FileDevicePolicyStore : IDevicePolicyStore
{
    public static readonly string DefaultPath = Path.Combine(ProtectedStore.StateRoot, "device-policy.json");
    private string _path;

    public FileDevicePolicyStore(string path) => _path = path;

    public DevicePolicyState Load()
    {
        try
        {
            // A policy file the agent did not write itself fails closed (locked).
            if (File.Exists(_path) && !ProtectedStore.IsTrusted(_path))
            {
                RemoteLog.Error("policy", "device policy not written by the agent — locking until the parent sets it", new() { ["path"] = _path });
                // Only the lock is forced; every other field keeps its default. A later Save
                // replaces the untrusted file.
                return new DevicePolicyState { Locked = true };
            }
            // A missing file yields the defaults, which are unlocked with kiosk on. A file holding
            // JSON null yields the defaults too, rather than locking.
            return File.Exists(_path)
                ? System.Text.Json.JsonSerializer.Deserialize<DevicePolicyState>(File.ReadAllText(_path), Inventory.InventoryJson.Options) ?? new DevicePolicyState()
                : new DevicePolicyState();
        }
        catch (Exception e)
        {
            // fail closed: a corrupted local policy must never unlock a managed device
            RemoteLog.Error("policy", "device policy unreadable — locking until the parent sets it", new() { ["error"] = e.Message });
            return new DevicePolicyState { Locked = true };
        }
    }

    public void Save(DevicePolicyState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Writing a temp file and then replacing the target means an interrupted write never
        // leaves a half-written policy. Load would treat such a file as unreadable and lock the
        // device.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(state, Inventory.InventoryJson.Options));
        File.Move(tmp, _path, true);
    }
}
