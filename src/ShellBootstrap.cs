using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace ValbeLor;

/// <summary>
/// Puts the child shell into an account's profile before logon.
///
/// The shell is written while the session still belongs to another account.
/// A logged-on user's hive is used in place. Otherwise the profile's
/// NTUSER.DAT is loaded with RegLoadKey under HKEY_USERS and unloaded again
/// afterwards. A missing profile can be pre-created for the account.
///
/// The same file carries the breakout locks. These are per-user values that
/// are written with the shell through the same two hive paths and removed
/// with it.
/// </summary>
public static class ShellBootstrap
{
    internal const string WinlogonKey = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";
    internal const string OfflineKeyPrefix = "RALVIDOR_Offline_";
    private const string ProfileListKey =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
    private const string ExplorerProcessName = "explorer";
    private const int ProfilePathCapacity = 1024;
    private const int HRESULT_ALREADY_EXISTS = unchecked((int)0x800700B7);

    /// <summary>
    /// The cast goes through int so the value is sign-extended on 64-bit, which is how Windows
    /// defines the predefined handle.
    /// </summary>
    private static readonly nint HKEY_USERS = new IntPtr(unchecked((int)0x80000003));

    [DllImport("userenv.dll", EntryPoint = "CreateProfile", CharSet = CharSet.Unicode)]
    private static extern int CreateProfile(string pszUserSid, string pszUserName, StringBuilder pszProfilePath, uint cchProfilePath);

    [DllImport("advapi32.dll", EntryPoint = "RegLoadKeyW", CharSet = CharSet.Unicode)]
    private static extern int RegLoadKey(nint hKey, string lpSubKey, string lpFile);

    [DllImport("advapi32.dll", EntryPoint = "RegUnLoadKeyW", CharSet = CharSet.Unicode)]
    private static extern int RegUnLoadKey(nint hKey, string lpSubKey);

    /// <summary>
    /// Per-user lock values. Each one is set to 1 when the shell is written
    /// and deleted when the shell is removed.
    /// </summary>
    private static readonly (string Subkey, string Value)[] BreakoutLocks =
    [
        // Task Manager off.
        (@"Software\Microsoft\Windows\CurrentVersion\Policies\System",
            "DisableTaskMgr"),
        // Run box in the Start menu off.
        (@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
            "NoRun"),
        // Windows-key shortcuts off.
        (@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
            "NoWinKeys"),
        // VBA in Office 16.0 off.
        (@"Software\Policies\Microsoft\Office\16.0\Common",
            "VBAOff"),
    ];

    private static readonly object HiveLock = new();

    // -1 until the first kiosk state is seen; otherwise 1 (on) or 0 (off).
    private static int _reconciledKioskState = -1;

    internal static string ChildShellPath() => Path.Combine(AppContext.BaseDirectory, "ui", "ralvidor.exe");

    /// <summary>
    /// Reaction to a fresh classification. A child with the kiosk on gets the
    /// shell. Otherwise the shell is removed; for a child only when it is ours.
    /// </summary>
    public static void OnClassified(string sid, string name, AccountRole role)
    {
        try
        {
            if (IsKioskActiveFor(role)) PrepareChildProfile(sid, name);
            else ClearChildProfile(sid, role == AccountRole.Child);
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so a failed hive does not stop classification.
            RemoteLog.Error("shell-bootstrap", "could not prepare the account's hive",
                new { sid, role = role.ToString(), reason = ex.Message });
        }
    }

    /// <summary>
    /// Kiosk toggle: re-applies or removes the shell for every classified
    /// account. Nothing happens while the kiosk state is unchanged.
    /// </summary>
    public static void ReconcileIfKioskChanged(bool kioskEnabled)
    {
        if (!KioskStateChanged(kioskEnabled)) return;
        Reconcile(AccountManager.LoadClassifications(), kioskEnabled,
            PrepareChildProfile, ClearChildProfile);
    }

    /// <summary>True when the state differs from the last call (the first call included).</summary>
    internal static bool KioskStateChanged(bool kioskEnabled)
    {
        var packed = kioskEnabled ? 1 : 0;
        // The swap is atomic, so when two callers report the same new state, only one of them sees
        // a change. The first call swaps out -1, so it always reports a change.
        return Interlocked.Exchange(ref _reconciledKioskState, packed) != packed;
    }

    /// <summary>
    /// Returning to -1 makes the next KioskStateChanged call report a change whatever the state is.
    /// </summary>
    internal static void ResetReconcileState() => Interlocked.Exchange(ref _reconciledKioskState, -1);

    /// <summary>
    /// Per account — one broken hive must not stop the rest.
    /// </summary>
    internal static void Reconcile(
        IEnumerable<ManagedAccount> accounts, bool kioskEnabled,
        Action<string, string> prepare, Action<string, bool> clear)
    {
        foreach (var a in accounts)
        {
            try
            {
                if (IsKioskActive(a.Role, kioskEnabled)) prepare(a.Sid, a.Name);
                else clear(a.Sid, true);
            }
            catch (Exception ex)
            {
                RemoteLog.Warn("shell-bootstrap", "reconcile failed for an account",
                    new { a.Sid, role = a.Role.ToString(), reason = ex.Message });
            }
        }
    }

    /// <summary>
    /// Writes the child shell and the lock values into the account's hive.
    /// Does nothing while the kiosk is off or the UI binary is missing.
    /// </summary>
    public static void PrepareChildProfile(string sid, string name)
    {
        // This re-reads the state file, so when Reconcile passes kioskEnabled true but the file
        // says off, nothing is written.
        if (!KioskEnabled()) return;
        var shellPath = ChildShellPath();
        if (!File.Exists(shellPath)) return; // no UI binary yet — nothing to set
        // Calls are serialised because the offline key name depends only on the SID. Two
        // concurrent calls for one account would unload each other's hive.
        lock (HiveLock)
        {
            var source = WithHive(sid, name, createProfile: true, hive =>
            {
                using (var wl = hive.CreateSubKey(WinlogonKey, true))
                    wl?.SetValue("Shell", shellPath, RegistryValueKind.String);
                foreach (var (subkey, value) in BreakoutLocks)
                    using (var k = hive.CreateSubKey(subkey, true))
                        k?.SetValue(value, 1, RegistryValueKind.DWord);
            });
            if (source is null)
                RemoteLog.Warn("shell-bootstrap", "child hive not available — first logon relies on the watchdog",
                    new { sid, name });
            else
                RemoteLog.Info("shell-bootstrap", "child shell written before logon",
                    new { sid, name, source });
        }
    }

    /// <summary>
    /// Removes the RALVIDOR shell and the lock values from the account's profile.
    /// With <paramref name="onlyIfRalvidorShell"/>, an account whose shell is not
    /// ours is left untouched, its lock values too. The profile is never
    /// created here.
    /// </summary>
    public static void ClearChildProfile(string sid, bool onlyIfRalvidorShell)
    {
        var shellPath = ChildShellPath();
        lock (HiveLock)
        {
            var removed = false;
            WithHive(sid, null, createProfile: false, hive =>
            {
                // This opens and does not create, so clearing never adds keys to a hive.
                using var wl = hive.OpenSubKey(WinlogonKey, true);
                var ours = IsRalvidorShell(wl?.GetValue("Shell") as string, shellPath);
                if (onlyIfRalvidorShell && !ours) return; // a foreign shell — left untouched
                // A true result means the value was read from wl, so wl is not null here.
                if (ours) wl!.DeleteValue("Shell", throwOnMissingValue: false);
                foreach (var (subkey, value) in BreakoutLocks)
                {
                    using var k = hive.OpenSubKey(subkey, true);
                    k?.DeleteValue(value, throwOnMissingValue: false);
                }
                // Set whenever the skip above is not taken, even if no value was actually present.
                removed = true;
            });
            if (removed) RemoteLog.Info("shell-bootstrap", "RALVIDOR shell removed from the account's hive",
                new { sid });
        }
    }

    /// <summary>
    /// Terminates explorer.exe in the given child sessions and returns how
    /// many processes were killed.
    /// </summary>
    public static int KillExplorerInSessions(IReadOnlyCollection<int> childSessions)
    {
        if (childSessions.Count == 0) return 0;
        var explorers = new List<(int Pid, int Sid)>();
        foreach (var p in Process.GetProcessesByName(ExplorerProcessName))
        {
            using (p)
            {
                // Reading Id or SessionId throws once the process has exited.
                try { explorers.Add((p.Id, p.SessionId)); } catch { /* gone already */ }
            }
        }
        var killed = 0;
        foreach (var (pid, sid) in ExplorerToKill(explorers, childSessions))
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                // The PID may have been reused since the snapshot.
                if (p.SessionId != sid
                    || !string.Equals(p.ProcessName, ExplorerProcessName, StringComparison.OrdinalIgnoreCase))
                    continue;
                p.Kill();
                killed++;
                RemoteLog.Warn("shell-bootstrap", "explorer.exe in a child session terminated",
                    new { pid, session = sid });
            }
            catch (Exception ex) when (
                ex is ArgumentException or InvalidOperationException or Win32Exception)
            {
                RemoteLog.Warn("shell-bootstrap", "could not terminate explorer.exe",
                    new { pid, session = sid, reason = ex.Message });
            }
        }
        return killed;
    }

    /// <summary>Explorer processes that run in one of the child sessions, without duplicates.</summary>
    internal static IReadOnlyList<(int Pid, int Session)> ExplorerToKill(
        IEnumerable<(int Pid, int Session)> explorers, IReadOnlyCollection<int> childSessions) =>
        explorers.Where(e => childSessions.Contains(e.Session)).Distinct().ToList();

    internal static bool IsRalvidorShell(string? value, string shellPath)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var cmd = value.Trim().Trim('"').Trim();
        return string.Equals(cmd, shellPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Sanitised S-1 SIDs are safe key names; this is belt-and-braces.</summary>
    internal static string OfflineHiveKeyName(string sid)
    {
        var sb = new StringBuilder(sid.Length);
        foreach (var c in sid)
            if (char.IsAsciiLetterOrDigit(c) || c == '-') sb.Append(c);
        return OfflineKeyPrefix + sb;
    }

    internal static string BareUserName(string name)
    {
        var slash = name.LastIndexOf('\\');
        // "PC\kid" becomes "kid"; a name without a backslash is returned unchanged.
        return slash < 0 ? name : name[(slash + 1)..];
    }

    /// <summary>The kiosk applies to children only, and only while it is enabled.</summary>
    internal static bool IsKioskActive(AccountRole role, bool kioskEnabled) =>
        role == AccountRole.Child && kioskEnabled;

    /// <summary>Live form, kiosk state read fresh.</summary>
    public static bool IsKioskActiveFor(AccountRole role) =>
        role == AccountRole.Child && KioskEnabled();

    /// <summary>
    /// Source of the kiosk state; replaceable so tests need not touch the
    /// machine-wide state file.
    /// </summary>
    internal static Func<bool> KioskEnabled { get; set; } = () => ReadKioskEnabled(KioskStatePath);

    /// <summary>Warn only once about an untrusted state file.</summary>
    private static int _untrustedLogged;

    /// <summary>
    /// Kiosk flag from device-policy.json. A missing, untrusted or unreadable
    /// file, or one without a boolean "kiosk" value, counts as enabled; only
    /// an explicit value decides otherwise. The file's protection is checked
    /// (<see cref="KioskStateTrust"/>) before it is parsed.
    /// </summary>
    internal static bool ReadKioskEnabled(string path, Func<string, bool>? isTrusted = null)
    {
        try
        {
            // A missing file leaves the kiosk on.
            if (!File.Exists(path)) return true;
            // Check first, parse second — never parse a file we don't trust.
            if (!(isTrusted ?? KioskStateTrust.IsTrusted)(path))
            {
                // The exchange lets only the first untrusted read log, across all threads.
                if (Interlocked.Exchange(ref _untrustedLogged, 1) == 0) // first miss only
                    RemoteLog.Warn("shell-bootstrap", "kiosk state file is not protected — ignored, kiosk stays on",
                        new { path });
                return true;
            }
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            // A root that is not an object throws here, and the catch treats that as enabled.
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // The name match is case-insensitive and the first boolean wins; a non-boolean
                // value such as "false" as a string is skipped.
                if (string.Equals(prop.Name, "kiosk", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
                    return prop.Value.GetBoolean();
            }
            return true; // present but no kiosk key — nothing decided.
        }
        catch { return true; }
    }

    /// <summary>Machine-wide kiosk state file.</summary>
    internal static readonly string KioskStatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RALVIDOR-Protected", "state", "device-policy.json");

    /// <summary>
    /// Runs <paramref name="body"/> on the account's hive: the loaded hive of
    /// a logged-on user ("loaded"), or the profile's NTUSER.DAT loaded for the
    /// call ("offline"). Null when no hive is available.
    /// </summary>
    private static string? WithHive(string sid, string? name, bool createProfile, Action<RegistryKey> body)
    {
        // True means body has already run on the user's loaded hive, and the offline load is
        // skipped.
        if (SystemUtil.WithUserHive(sid, body)) return "loaded";
        var profile = ProfileDirectory(sid);
        // Only PrepareChildProfile asks for creation. Clearing never creates a profile.
        if (profile is null && createProfile && name is not null)
            profile = CreateProfileFor(sid, name);
        if (profile is null) return null;
        var datPath = Path.Combine(profile, "NTUSER.DAT");
        // The profile directory exists but has no hive file to load.
        if (!File.Exists(datPath))
        {
            RemoteLog.Warn("shell-bootstrap", "profile has no NTUSER.DAT", new { sid, profile });
            return null;
        }
        // RegLoadKey and RegUnLoadKey need both privileges enabled in the calling token.
        SessionLaunch.EnablePrivilege("SeBackupPrivilege");
        SessionLaunch.EnablePrivilege("SeRestorePrivilege");
        var keyName = OfflineHiveKeyName(sid);
        // A key left loaded under this name by an earlier run would make RegLoadKey fail, so it is
        // unloaded first; the result is ignored because normally nothing is loaded there.
        RegUnLoadKey(HKEY_USERS, keyName); // a leftover from an earlier run
        var rc = RegLoadKey(HKEY_USERS, keyName, datPath);
        // The failure propagates to the caller's try block; nothing has been loaded at this point,
        // so nothing needs unloading.
        if (rc != 0) throw new Win32Exception(rc, $"RegLoadKey failed ({rc})");
        try
        {
            using var hive = Registry.Users.OpenSubKey(keyName, true)
                ?? throw new InvalidOperationException("offline hive not found right after RegLoadKey");
            body(hive);
            // Flushes the changes to NTUSER.DAT before the hive is unloaded.
            hive.Flush();
        }
        finally
        {
            // Runs even when body throws; otherwise the key stays loaded and NTUSER.DAT stays
            // open.
            var unload = RegUnLoadKey(HKEY_USERS, keyName);
            if (unload != 0)
                RemoteLog.Error("shell-bootstrap", "RegUnLoadKey failed — hive stays loaded until reboot",
                    new { sid, error = unload });
        }
        return "offline";
    }

    private static string? ProfileDirectory(string sid)
    {
        using var key = Registry.LocalMachine.OpenSubKey(ProfileListKey + "\\" + sid);
        // An absent or empty ProfileImagePath means the account has no profile yet.
        if (key?.GetValue("ProfileImagePath") is not string raw || raw.Length == 0) return null;
        // The path may contain environment variables such as %SystemDrive%.
        var dir = Environment.ExpandEnvironmentVariables(raw);
        return Directory.Exists(dir) ? dir : null;
    }

    private static string? CreateProfileFor(string sid, string name)
    {
        var path = new StringBuilder(ProfilePathCapacity);
        var hr = CreateProfile(sid, BareUserName(name), path, (uint)path.Capacity);
        // An existing profile is not an error; its directory is read from ProfileList instead.
        if (hr == HRESULT_ALREADY_EXISTS) return ProfileDirectory(sid);
        // The low 16 bits of a Win32-facility HRESULT are the Win32 code; for example, 0x80070005
        // gives 5.
        if (hr != 0) throw new Win32Exception(hr & 0xFFFF, $"CreateProfile failed: 0x{hr:X8}");
        var created = path.ToString();
        RemoteLog.Info("shell-bootstrap", "child profile pre-created", new { sid, path = created });
        // An empty returned path falls back to the ProfileList lookup.
        return created.Length > 0 ? created : ProfileDirectory(sid);
    }
}
