using ValbeLor.Wdac;

namespace ValbeLor.Commands;

/// <summary>
/// The persisted update-deferral state: survives an agent restart so a child's
/// deferral still holds through the version's arrival.
/// </summary>
public interface IPendingUpdateStore
{
    PendingUpdate? Load();
    /// <summary>
    /// Null records that nothing is pending. Clear relies on this.
    /// </summary>
    void Save(PendingUpdate? update);
}
