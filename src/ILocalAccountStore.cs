/*
 * Declares the local-account seam: listing users and administrator SIDs, creating and deleting
 * users, and changing Administrators and Users group membership.
 */
namespace ValbeLor;

/// <summary>The local user accounts and their group memberships.</summary>
internal interface ILocalAccountStore
{
    IReadOnlyList<LocalUserEntry> Users();
    IReadOnlyList<string> AdministratorSids();
    void AddToAdministrators(string sid);
    void RemoveFromAdministrators(string sid);
    string CreateUser(string name, string password, string comment);
    void AddToUsers(string sid);
    /// <summary>
    /// Unlike the group methods, which take a SID, deletion names the account.
    /// </summary>
    void DeleteUser(string name);
}
