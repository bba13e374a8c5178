namespace ValbeLor.Inventory;

/// <summary>Reads one user's installed apps from the hive under <c>HKEY_USERS</c>.</summary>
public interface IInventorySource
{
    /// <summary>
    /// Scans only the hive of the given user SID. Callers loop over users themselves.
    /// </summary>
    Task<IReadOnlyList<DiscoveredApp>> ScanAsync(string userSid, CancellationToken cancellationToken);
}
