using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace ValbeLor;

/// <summary>
/// The local accounts through the NetApi: users with their SIDs, and the Administrators and Users
/// groups by their well-known SIDs, so no group name depends on the language. Off Windows it finds
/// nothing and changes nothing.
/// </summary>
internal sealed class NetApiAccountStore : ILocalAccountStore
{
    public static NetApiAccountStore Instance { get; } = new();

    private const int NERR_Success = 0;
    private const int FILTER_NORMAL_ACCOUNT = 2;
    private const int MAX_PREFERRED_LENGTH = -1;
    private const int UF_ACCOUNTDISABLE = 0x2;
    private const int UF_SCRIPT = 0x1;
    private const int UF_DONT_EXPIRE_PASSWD = 0x10000;
    private const int USER_PRIV_USER = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct USER_INFO_23
    {
        public string Name, FullName, Comment;
        public int Flags;
        public nint Sid;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct USER_INFO_1
    {
        public string Name, Password;
        public int PasswordAge, Priv;
        public string? HomeDir, Comment;
        public int Flags;
        public string? ScriptPath;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LOCALGROUP_MEMBERS_INFO_0
    {
        public nint Sid;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(string? server, int level, int filter, out nint buffer, int maxLength,
        out int read, out int total, ref int resume);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(string? server, string group, int level, out nint buffer,
        int maxLength, out int read, out int total, ref nint resume);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupAddMembers(string? server, string group, int level, ref LOCALGROUP_MEMBERS_INFO_0 members, int count);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupDelMembers(string? server, string group, int level, ref LOCALGROUP_MEMBERS_INFO_0 members, int count);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserAdd(string? server, int level, ref USER_INFO_1 user, out int parameterError);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserDel(string? server, string user);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    public IReadOnlyList<LocalUserEntry> Users()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var resume = 0;
        Check(NetUserEnum(null, 23, FILTER_NORMAL_ACCOUNT, out var buffer, MAX_PREFERRED_LENGTH, out var read, out _, ref resume));
        try
        {
            var size = Marshal.SizeOf<USER_INFO_23>();
            return Enumerable.Range(0, read)
                .Select(i => Marshal.PtrToStructure<USER_INFO_23>(buffer + i * size))
                .Select(u => new LocalUserEntry(u.Name, new SecurityIdentifier(u.Sid).Value, (u.Flags & UF_ACCOUNTDISABLE) == 0))
                .ToArray();
        }
        finally { NetApiBufferFree(buffer); }
    }

    public IReadOnlyList<string> AdministratorSids()
    {
        if (!OperatingSystem.IsWindows()) return [];
        nint resume = 0;
        Check(NetLocalGroupGetMembers(null, GroupName(WellKnownSidType.BuiltinAdministratorsSid), 0, out var buffer,
            MAX_PREFERRED_LENGTH, out var read, out _, ref resume));
        try
        {
            var size = Marshal.SizeOf<LOCALGROUP_MEMBERS_INFO_0>();
            return Enumerable.Range(0, read)
                .Select(i => new SecurityIdentifier(Marshal.PtrToStructure<LOCALGROUP_MEMBERS_INFO_0>(buffer + i * size).Sid).Value)
                .ToArray();
        }
        finally { NetApiBufferFree(buffer); }
    }

    public void AddToAdministrators(string sid) => ChangeGroup(WellKnownSidType.BuiltinAdministratorsSid, sid, add: true);

    public void RemoveFromAdministrators(string sid) => ChangeGroup(WellKnownSidType.BuiltinAdministratorsSid, sid, add: false);

    public void AddToUsers(string sid) => ChangeGroup(WellKnownSidType.BuiltinUsersSid, sid, add: true);

    public string CreateUser(string name, string password, string comment)
    {
        RequireWindows();
        var user = new USER_INFO_1
        {
            Name = name, Password = password, Priv = USER_PRIV_USER, Comment = comment,
            Flags = UF_SCRIPT | UF_DONT_EXPIRE_PASSWD,
        };
        Check(NetUserAdd(null, 1, ref user, out _));
        return ((SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier))).Value;
    }

    public void DeleteUser(string name)
    {
        RequireWindows();
        Check(NetUserDel(null, name));
    }

    /// <summary>A generated password: 24 characters, each class present.</summary>
    public static string RandomPassword()
    {
        const string lower = "abcdefghijkmnopqrstuvwxyz", upper = "ABCDEFGHJKLMNPQRSTUVWXYZ", digits = "23456789", marks = "!#%+-=?@_";
        const string all = lower + upper + digits + marks;
        var chars = Enumerable.Range(0, 20).Select(_ => all[RandomNumberGenerator.GetInt32(all.Length)])
            .Append(lower[RandomNumberGenerator.GetInt32(lower.Length)])
            .Append(upper[RandomNumberGenerator.GetInt32(upper.Length)])
            .Append(digits[RandomNumberGenerator.GetInt32(digits.Length)])
            .Append(marks[RandomNumberGenerator.GetInt32(marks.Length)])
            .ToArray();
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }

    private static void ChangeGroup(WellKnownSidType group, string sid, bool add)
    {
        RequireWindows();
        var binary = new byte[SecurityIdentifier.MaxBinaryLength];
        new SecurityIdentifier(sid).GetBinaryForm(binary, 0);
        var pinned = GCHandle.Alloc(binary, GCHandleType.Pinned);
        try
        {
            var member = new LOCALGROUP_MEMBERS_INFO_0 { Sid = pinned.AddrOfPinnedObject() };
            var name = GroupName(group);
            Check(add ? NetLocalGroupAddMembers(null, name, 0, ref member, 1) : NetLocalGroupDelMembers(null, name, 0, ref member, 1));
        }
        finally { pinned.Free(); }
    }

    /// <summary>The group's local name, from its well-known SID.</summary>
    private static string GroupName(WellKnownSidType group)
    {
        var account = new SecurityIdentifier(group, null).Translate(typeof(NTAccount)).Value;
        return account[(account.LastIndexOf('\\') + 1)..];
    }

    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("local accounts are managed on Windows only");
    }

    private static void Check(int status)
    {
        if (status != NERR_Success) throw new Win32Exception(status);
    }
}
