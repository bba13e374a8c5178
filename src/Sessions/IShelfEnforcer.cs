namespace ValbeLor.Sessions;

/// <summary>Applies which shelves are open on the device.</summary>
public interface IShelfEnforcer
{
    bool PlanKnown { get; }
    bool KnowsShelf(string shelfId);
    bool ShelfContains(string shelfId, string appId);
    /// <summary>
    /// Apply takes the shelves to leave open. Apply and LockDown both report success as a bool.
    /// </summary>
    bool Apply(IReadOnlyCollection<string> openShelves);
    bool LockDown();
}
