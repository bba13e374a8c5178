using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ValbeLor.Wdac;

/// <summary>
/// The policy document. A base policy is the AllowMicrosoft template with our identity,
/// our options and our rules; a supplemental starts from a minimal skeleton and may only
/// ADD rules under that base.
///
/// The schema rejects Name="" (minLength 1) and IDs outside ^ID_(ALLOW|DENY)_([A-Z0-9_])+$;
/// it requires HvciOptions, a ProductSigners under each signing scenario, and FileRulesRef
/// inside it. Every option the policy must never carry is removed.
/// </summary>
public static partial class WdacPolicyXml
{
    public static readonly XNamespace Ns = "urn:schemas-microsoft-com:sipolicy";

    public const string GeneratorVersion = "xml-5";

    /// Versions this wide so a file update never needs a new hash row.
    public const string VersionCeiling = "65535.65535.65535.65535";

    private const string PlatformId = "{2E07F7E4-194C-4D20-B7C9-6F44A6C5A234}";
    private const int UserModeScenario = 12;

    public const int MaxFolderFiles = 3000;

    /// <summary>
    /// The directories an ordinary account can write (user profiles, ProgramData, temp
    /// and AppData folders) and any path that is not rooted on a drive. Such a path gets
    /// no path rule.
    /// </summary>
    public static bool IsUserWritablePath(string path)
    {
        var p = path.Replace('/', '\\');
        return Regex.IsMatch(p, @"^[A-Za-z]:\\(Users|ProgramData|Windows\\Temp)\\",
                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
               || p.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase)
               || p.Contains(@"\AppData\", StringComparison.OrdinalIgnoreCase)
               || !Regex.IsMatch(p, @"^[A-Za-z]:\\", RegexOptions.CultureInvariant);
    }

    public static (XDocument Xml, WdacPolicyReport Report) Build(
        WdacPolicySpec spec, WdacPolicyInputs inputs)
    {
        // Every policy built here must carry RALVIDOR in its name. The match ignores case, so
        // "Ralvidor Kid" passes.
        if (!spec.Name.Contains("RALVIDOR", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Policy name must contain RALVIDOR: " + spec.Name);

        // Kind is compared case-sensitively. Only "supplemental" and "base" are accepted, so
        // "Base" throws.
        var supplemental = spec.Kind == "supplemental";
        if (!supplemental && spec.Kind != "base")
            throw new ArgumentException("Unknown spec kind: " + spec.Kind);

        XDocument doc;
        if (supplemental)
            doc = SupplementalSkeleton();
        else
        {
            // Only a base policy starts from the template. A supplemental policy always starts
            // from SupplementalSkeleton, whatever the inputs hold.
            if (inputs.BaseTemplate == null)
                throw new ArgumentException("A base policy needs the AllowMicrosoft template.");
            doc = new XDocument(inputs.BaseTemplate);
        }

        var root = doc.Root ?? throw new ArgumentException("Empty policy template.");
        if (root.Name != Ns + "SiPolicy")
            throw new ArgumentException("The template is not a SiPolicy.");

        // SetIdentity runs before the options and rules are touched, so PolicyType and the IDs are
        // set even on a skeleton.
        SetIdentity(root, spec, supplemental);

        // The options we never carry are removed rather than trusted absent.
        foreach (var refused in RefusedOptions)
            RemoveOption(root, refused);
        // This runs after the refused options are removed. No required option appears in
        // RefusedOptions, so the two steps never undo each other. The skeleton already carries
        // UMCI and Unsigned System Integrity Policy, and a supplemental policy never gets Allow
        // Supplemental Policies.
        if (!supplemental)
        {
            EnsureOption(root, "Enabled:UMCI");
            EnsureOption(root, "Enabled:Allow Supplemental Policies");
            EnsureOption(root, "Enabled:Update Policy No Reboot");
            EnsureOption(root, "Enabled:Unsigned System Integrity Policy");
        }

        var w = new Writer(root);
        var notes = new List<string>();

        // Counts only the agent files that got a hash rule. A file with neither Authenticode hash
        // gets a note and no rule.
        var inserted = 0;
        if (!supplemental)
        {
            // The agent's own files, pinned BY CONTENT.
            foreach (var f in inputs.InstallFiles)
                if (w.AllowHash("RALVIDOR", f)) inserted++;
                else notes.Add("ralvidor file not hashed: " + Path.GetFileName(f.Path));
        }

        if (!supplemental)
        {
            // Recommended block rules: tools an ordinary account has no call to run.
            foreach (var name in RecommendedBlockNames) w.DenyFileName(name);
            // The note gives the list length. A name that was already written is merged away by
            // FileRule and still counts here.
            notes.Add($"recommended block rules: {RecommendedBlockNames.Count}");
            // The floor: shells and system tools (see FloorDenyNames).
            foreach (var name in FloorDenyNames) w.DenyFileName(name);
            notes.Add($"floor deny rules: {FloorDenyNames.Count}");
        }
        var allowed = 0;
        foreach (var rule in spec.Allow)
        {
            var f = inputs.Facts(rule.Path);
            if (f == null) { notes.Add("skip " + rule.AppId + ": file missing"); continue; }
            // A null Sha256 on the rule skips this check. Otherwise the whole-file hash recorded
            // at inventory must still match, ignoring case.
            if (rule.Sha256 != null &&
                !string.Equals(rule.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                notes.Add("skip " + rule.AppId + ": hash changed since inventory");
                continue;
            }

            var writable = IsUserWritablePath(rule.Path);
            // A pinned rule always ends in continue, so it never falls through to the hash rule
            // below.
            if (rule.Level == "FilePathPinned")
            {
                // The exe ITSELF is pinned by path, and the program files of its own
                // folder with it, unless that folder is shared or user-writable.
                // The rule is written for the resolved path, so that is the path checked too.
                var exePath = Path.GetFullPath(rule.Path);
                if (writable || IsUserWritablePath(exePath)) { notes.Add("skip " + rule.AppId + ": pinned path is user-writable"); continue; }
                w.AllowPath(exePath);
                allowed++;
                var folder = AppFolderOf(exePath);
                // The dummy "\x" segment lets the folder be tested as a directory. "C:\Users"
                // alone fails the regex, which needs a backslash after the root, and
                // "D:\Apps\Temp" fails the "\Temp\" test; "C:\Users\x" and "D:\Apps\Temp\x" both
                // match.
                if (folder != null && !IsUserWritablePath(folder + @"\x"))
                {
                    var siblings = inputs.ProgramFiles(folder);
                    if (siblings != null)
                    {
                        var n = 0;
                        foreach (var sib in siblings)
                            if (!string.Equals(sib, exePath, StringComparison.OrdinalIgnoreCase)
                                && !IsUserWritablePath(sib))
                            {
                                // A folder sibling that is a shell/script tool, or that
                                // cannot be read, gets no path rule either.
                                if (sib.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                                {
                                    var siblingFacts = inputs.Facts(sib);
                                    var siblingName = siblingFacts?.OriginalFileName;
                                    // The check runs on both the name on disk and the original
                                    // file name, so a renamed shell is still kept closed. Only
                                    // .exe siblings are checked this way; other program files get
                                    // a path rule without it.
                                    if (siblingFacts == null || ValbeLor.Inventory.PlatformFloor.IsTool(
                                            Path.GetFileName(sib))
                                        || (siblingName != null && ValbeLor.Inventory.PlatformFloor.IsTool(
                                            siblingName)))
                                    {
                                        notes.Add("kept closed in " + rule.AppId + ": " + Path.GetFileName(sib));
                                        continue;
                                    }
                                }
                                w.AllowPath(sib); n++;
                            }
                        notes.Add($"{rule.AppId}: {n} program files of its folder");
                    }
                }
                continue;
            }
            else if (rule.Level == "FilePublisher" && !writable)
            {
                // This file version and up, identified by signer TBS thumbprints, leaf CN
                // and the original file name, wherever the file stands. Unsigned files
                // fall through to the content hash below.
                var sourceName = f.OriginalFileName;
                if (sourceName != null && f.Signers.Count > 0)
                {
                    w.AllowPublisher(f, sourceName);
                    allowed++;
                    continue;
                }
            }
            // The fallbacks run in this order: hash, then path, and a path only where an ordinary
            // account cannot write. A file with neither a hash nor a safe path is skipped and not
            // counted.
            if (w.AllowHash("APP", f)) allowed++;
            else if (!writable) { w.AllowPath(rule.Path); allowed++; }
            else notes.Add("skip " + rule.AppId + ": no hash and a user-writable path");
        }

        var denied = 0;
        foreach (var rule in spec.Deny)
        {
            // The agent's own files and the system processes it needs are never denied.
            if (NeverDenied(rule.Path, inputs.InstallDir))
            {
                notes.Add("kept runnable for the agent: " + Path.GetFileName(rule.Path));
                continue;
            }
            var f = inputs.Facts(rule.Path);
            if (f == null)
            {
                // With no facts there is nothing to match by name or hash, so the listed path is
                // the only handle left.
                w.DenyPath(rule.Path); denied++; notes.Add("deny " + rule.AppId + " by path: file missing");
                continue;
            }
            // A renamed copy of such a file is still recognised by its original file name.
            var name = f.OriginalFileName;
            if (name != null && NeverDeniedNames.Contains(name))
            {
                notes.Add("kept runnable for the agent: " + name);
                continue;
            }
            var denyName = false;
            if (rule.Microsoft)
            {
                // A Microsoft tool is refused by what it IS, whatever its path or hash,
                // unless it may only be denied by hash.
                if (name != null && !HashOnlyDenyNames.Contains(name)
                    && !HashOnlyDenyNames.Contains(FileNameOf(rule.Path)))
                {
                    w.DenyFileName(name);
                    denyName = true;
                }
            }
            // A Microsoft tool gets its hash rule as well as its name rule. A path rule is written
            // only when neither could be.
            denyName |= w.DenyHash(f);
            if (!denyName) w.DenyPath(rule.Path);
            denied++;
        }

        // A base policy may end with no app allowed. A supplemental policy with nothing allowed is
        // refused.
        if (supplemental && allowed == 0)
            throw new InvalidOperationException("Supplemental " + spec.ShelfId + " has no usable rules");

        // Flush must come after the last rule. A rule written later would sit in FileRules with no
        // reference from the user-mode scenario.
        w.Flush();
        return (doc, new WdacPolicyReport(inserted, allowed, denied, notes));
    }

    /// <summary>
    /// The folder an app owns: null for a drive root or a shared root such as
    /// Program Files or Windows.
    /// </summary>
    internal static string? AppFolderOf(string exePath, IReadOnlyList<string>? sharedRoots = null)
    {
        var dir = Path.GetDirectoryName(exePath)?.TrimEnd('\\', '/');
        // A drive root such as "C:\" trims to "C:", length 2, and so has no app folder.
        if (string.IsNullOrEmpty(dir) || dir.Length <= 3) return null;
        // Only an exact match with a shared root is refused. "C:\Program Files\Game" is returned
        // as the app's own folder.
        foreach (var shared in sharedRoots ?? DefaultSharedRoots())
        {
            var s = shared.TrimEnd('\\', '/');
            if (s.Length != 0 && string.Equals(dir, s, StringComparison.OrdinalIgnoreCase))
                return null;
        }
        return dir;
    }

    private static IReadOnlyList<string> DefaultSharedRoots()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            programFiles,
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Path.Combine(Path.GetPathRoot(programFiles) ?? @"C:\", "Users"),
            Path.Combine(programFiles, "WindowsApps"),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
        }.Where(d => !string.IsNullOrEmpty(d)).ToArray();
    }

    /// <summary>
    /// A file inside the agent's install directory, or named like a system process the
    /// device needs, is never denied.
    /// </summary>
    public static bool NeverDenied(string path, string installDir)
    {
        var p = path.Replace('/', '\\');
        var dir = installDir.Replace('/', '\\').TrimEnd('\\') + "\\";
        // The trailing backslash stops "C:\Agent" from matching "C:\AgentX\a.exe". A path with
        // "\..\" is never treated as inside, so "C:\Agent\..\Windows\cmd.exe" is judged only by
        // its file name.
        if (!p.Contains(@"\..\", StringComparison.Ordinal)
            && p.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
            return true;
        // When the path has no backslash, LastIndexOf gives -1 and the whole string is taken as
        // the name.
        return NeverDeniedNames.Contains(p[(p.LastIndexOf('\\') + 1)..]);
    }

    private static string FileNameOf(string path)
    {
        var p = path.Replace('/', '\\');
        return p[(p.LastIndexOf('\\') + 1)..];
    }

    public static readonly IReadOnlySet<string> NeverDeniedNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "powershell.exe", "citool.exe",
            "conhost.exe", "explorer.exe", "svchost.exe", "dllhost.exe", "rundll32.exe",
            "msiexec.exe", "taskhostw.exe", "sihost.exe", "ctfmon.exe", "consent.exe",
            "runtimebroker.exe", "winlogon.exe", "lsass.exe", "csrss.exe", "services.exe",
            "wininit.exe", "userinit.exe", "logonui.exe", "smss.exe", "dwm.exe",
            "fontdrvhost.exe", "wermgr.exe", "werfault.exe", "searchhost.exe",
            "applicationframehost.exe", "shellexperiencehost.exe",
            "startmenuexperiencehost.exe", "textinputhost.exe", "backgroundtaskhost.exe",
            "shellhost.exe", "sppsvc.exe", "wuauclt.exe", "trustedinstaller.exe",
            "tiworker.exe", "spoolsv.exe", "audiodg.exe", "securityhealthservice.exe",
            "msmpeng.exe",
        };

    public static readonly IReadOnlySet<string> HashOnlyDenyNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "mmc.exe", "regsvr32.exe", "wscript.exe", "cscript.exe",
            "control.exe", "openwith.exe",
        };

    /// <summary>
    /// Recommended block rules: interpreters, debuggers and build tools an ordinary
    /// account has no call to run, denied by name in every base policy.
    /// </summary>
    public static readonly IReadOnlyList<string> RecommendedBlockNames =
    [
        "addinprocess.exe", "addinprocess32.exe", "addinutil.exe", "aspnet_compiler.exe",
        "bash.exe", "bginfo.exe", "cdb.exe", "csi.exe", "dbghost.exe", "dbgsvc.exe",
        "dnx.exe", "fsi.exe", "fsiAnyCpu.exe", "infdefaultinstall.exe", "installutil.exe",
        "kd.exe", "kill.exe", "lxrun.exe", "Microsoft.Workflow.Compiler.exe", "msbuild.exe",
        "mshta.exe", "ntkd.exe", "ntsd.exe", "powershellcustomhost.exe", "rcsi.exe",
        "runscripthelper.exe", "texttransform.exe", "visualuiaverifynative.exe", "wfc.exe",
        "windbg.exe", "wmic.exe", "wsl.exe", "wslconfig.exe", "wslhost.exe",
    ];

    /// <summary>
    /// The floor: shells, registry, task, network and download tools, denied by name in
    /// every base policy.
    /// </summary>
    public static readonly IReadOnlyList<string> FloorDenyNames =
    [
        "cmd.exe", "reg.exe", "regini.exe", "schtasks.exe", "at.exe", "net.exe", "net1.exe",
        "netsh.exe", "certutil.exe", "bitsadmin.exe", "curl.exe", "ftp.exe", "tftp.exe",
        "forfiles.exe", "pcalua.exe", "cmstp.exe", "runas.exe", "msdt.exe", "scriptrunner.exe",
    ];

    /// <summary>The options a policy built here never carries.</summary>
    public static readonly IReadOnlyList<string> RefusedOptions =
    [
        "Enabled:Intelligent Security Graph Authorization",
        "Enabled:Managed Installer",
        "Disabled:Script Enforcement",
        "Disabled:Runtime FilePath Rule Protection",
        "Enabled:Advanced Boot Options Menu",
        "Enabled:Audit Mode",
        "Enabled:Boot Audit On Failure",
        "Enabled:Developer Mode Dynamic Code Trust",
    ];

    private static void EnsureOption(XElement root, string option)
    {
        var rules = root.Element(Ns + "Rules");
        if (rules == null) root.Add(rules = new XElement(Ns + "Rules"));
        if (!rules.Elements(Ns + "Rule").Any(r => (string?)r.Element(Ns + "Option") == option))
            rules.Add(Rule(option));
    }

    /// <summary>Characters a rule ID may not carry.</summary>
    [GeneratedRegex(@"[^A-Z0-9_]")]
    private static partial Regex IdUnsafe();

    private static XDocument SupplementalSkeleton() => new(new XDeclaration("1.0", "utf-8", null),
        new XElement(Ns + "SiPolicy",
            new XElement(Ns + "VersionEx", "10.0.0.0"),
            new XElement(Ns + "PlatformID", PlatformId),
            new XElement(Ns + "Rules", Rule("Enabled:Unsigned System Integrity Policy"),
                Rule("Enabled:UMCI")),
            new XElement(Ns + "EKUs"),
            new XElement(Ns + "FileRules"),
            new XElement(Ns + "Signers"),
            new XElement(Ns + "SigningScenarios",
                new XElement(Ns + "SigningScenario",
                    new XAttribute("Value", 131),
                    new XAttribute("ID", "ID_SIGNINGSCENARIO_DRIVERS_1"),
                    new XAttribute("FriendlyName", "Kernel Mode Signing Scenario"),
                    new XElement(Ns + "ProductSigners")),
                new XElement(Ns + "SigningScenario",
                    new XAttribute("Value", UserModeScenario),
                    new XAttribute("ID", "ID_SIGNINGSCENARIO_WINDOWS"),
                    new XAttribute("FriendlyName", "User Mode Signing Scenario"),
                    new XElement(Ns + "ProductSigners"))),
            new XElement(Ns + "UpdatePolicySigners"),
            new XElement(Ns + "CiSigners"),
            new XElement(Ns + "HvciOptions", 0),
            new XElement(Ns + "Settings")));

    private static XElement Rule(string option) => new(Ns + "Rule", new XElement(Ns + "Option", option));

    private static void SetIdentity(XElement root, WdacPolicySpec spec, bool supplemental)
    {
        root.SetAttributeValue("PolicyType", supplemental ? "Supplemental Policy" : "Base Policy");
        root.Element(Ns + "PolicyTypeID")?.Remove();
        // PolicyID is set first so that BasePolicyID can be placed right after it. When the anchor
        // is absent, the element goes after VersionEx, or first of all.
        SetChild(root, "PolicyID", Braced(spec.PolicyId), "PlatformID");
        SetChild(root, "BasePolicyID", Braced(spec.BasePolicyId), "PolicyID");

        var settings = root.Element(Ns + "Settings");
        if (settings == null) root.Add(settings = new XElement(Ns + "Settings"));
        // schema minLength=1 for Name and Id
        SetPolicyInfo(settings, "Name", spec.Name);
        // Takes the first 12 characters of the fingerprint. A shorter fingerprint makes the slice
        // throw.
        SetPolicyInfo(settings, "Id", spec.Fingerprint[..UserModeScenario]);
    }

    private static void SetChild(XElement root, string name, string value, string after)
    {
        var e = root.Element(Ns + name);
        if (e != null) { e.Value = value; return; }
        var anchor = root.Element(Ns + after) ?? root.Element(Ns + "VersionEx");
        if (anchor == null) root.AddFirst(new XElement(Ns + name, value));
        else anchor.AddAfterSelf(new XElement(Ns + name, value));
    }

    private static void SetPolicyInfo(XElement settings, string valueName, string value)
    {
        // Any earlier PolicyInfo entry of this name is removed first, so the policy carries
        // exactly one Name and one Id.
        settings.Elements(Ns + "Setting")
            .Where(s => (string?)s.Attribute("Provider") == "PolicyInfo"
                        && (string?)s.Attribute("ValueName") == valueName).Remove();
        settings.Add(new XElement(Ns + "Setting",
            new XAttribute("Provider", "PolicyInfo"),
            new XAttribute("Key", "Information"),
            new XAttribute("ValueName", valueName),
            new XElement(Ns + "Value", new XElement(Ns + "String", value))));
    }

    private static string Braced(string guid) => "{" + CiToolOutput.NormalizeId(guid) + "}";

    private static void RemoveOption(XElement root, string option)
    {
        var rules = root.Element(Ns + "Rules");
        if (rules == null) return;
        rules.Elements(Ns + "Rule")
            .Where(r => (string?)r.Element(Ns + "Option") == option).Remove();
    }

    private sealed class Writer
    {
        private readonly XElement root;
        private readonly XElement fileRules;
        private readonly XElement signers;
        private int next;
        private readonly List<string> fileRefs = [];
        private readonly List<string> allowedSigners = [];
        private readonly HashSet<string> seen = new(StringComparer.Ordinal);

        public Writer(XElement root)
        {
            this.root = root;
            fileRules = Child("FileRules");
            signers = Child("Signers");
        }

        private XElement Child(string name)
        {
            var e = root.Element(Ns + name);
            if (e == null) root.Add(e = new XElement(Ns + name));
            return e;
        }

        private string Id(string prefix, string kind) =>
            $"ID_{prefix}_RALVIDOR_{IdUnsafe().Replace(kind.ToUpperInvariant(), "_")}_{++next}";

        private void FileRule(string element, string prefix, string kind, string friendly, params XAttribute[] attrs)
        {
            // The key leaves out the friendly name. Two files with the same hash share one rule,
            // named after the first, and the counter does not advance for the duplicate.
            var key = element + "|" + string.Join("|", attrs.Select(a => a.Name + "=" + a.Value));
            if (!seen.Add(key)) return;
            var id = Id(prefix, kind);
            fileRules.Add(new XElement(Ns + element,
                new[] { new XAttribute("ID", id), new XAttribute("FriendlyName", friendly) }.Concat(attrs)));
            fileRefs.Add(id);
        }

        public bool AllowHash(string kind, WdacFileFacts f)
        {
            // WDAC matches the Authenticode hash, not the whole-file hash.
            if (f.AuthenticodeSha256 == null && f.AuthenticodeSha1 == null) return false;
            var name = Path.GetFileName(f.Path);
            // Both hash rows are written when present. The result is true if either exists, even
            // when both rows were merged into earlier ones.
            if (f.AuthenticodeSha1 != null)
                FileRule("Allow", "ALLOW", kind, $"{name} Hash Sha1",
                    new XAttribute("Hash", f.AuthenticodeSha1));
            if (f.AuthenticodeSha256 != null)
                FileRule("Allow", "ALLOW", kind, $"{name} Hash Sha256",
                    new XAttribute("Hash", f.AuthenticodeSha256));
            return true;
        }

        public void AllowPath(string path) => FileRule("Allow", "ALLOW", "PATH",
            $"{Path.GetFileName(path)} FilePath",
            new XAttribute("FilePath", path));

        /// <summary>
        /// A program as itself, not as these bytes: a FileAttrib on the original file name
        /// and minimum version, and one Signer per signature = the issuing certificate's
        /// TBS thumbprint + the leaf CN.
        /// </summary>
        public void AllowPublisher(WdacFileFacts f, string originalFileName)
        {
            var key = "pub|" + originalFileName.ToLowerInvariant() + "|"
                      + (f.FileVersion ?? "0.0.0.0") + "|"
                      + string.Join(",", f.Signers.Select(s => s.IssuerTbsHash + "/" + s.LeafCommonName));
            if (!seen.Add(key)) return;
            var attributeId = $"ID_FILEATTRIB_RALVIDOR_APP_{++next}";
            fileRules.Add(new XElement(Ns + "FileAttrib",
                new XAttribute("ID", attributeId),
                new XAttribute("FriendlyName", $"{originalFileName} FileAttribute"),
                new XAttribute("FileName", originalFileName),
                new XAttribute("MinimumFileVersion", f.FileVersion ?? "0.0.0.0")));
            foreach (var s in f.Signers)
            {
                // Signer IDs take numbers from the same counter as the file rules.
                var sid = $"ID_SIGNER_RALVIDOR_APP_{++next}";
                signers.Add(new XElement(Ns + "Signer",
                    new XAttribute("ID", sid),
                    new XAttribute("Name",
                        string.IsNullOrWhiteSpace(s.IssuerName) ? s.LeafCommonName : s.IssuerName),
                    // CertRoot is the TBS thumbprint of the CERTIFICATE that issued the
                    // signing certificate; thumbprint + leaf CN together keep the trust
                    // specific.
                    new XElement(Ns + "CertRoot",
                        new XAttribute("Type", "TBS"),
                        new XAttribute("Value", s.IssuerTbsHash)),
                    new XElement(Ns + "CertPublisher",
                        new XAttribute("Value", s.LeafCommonName)),
                    new XElement(Ns + "FileAttribRef",
                        new XAttribute("RuleID", attributeId))));
                allowedSigners.Add(sid);
            }
        }

        /// A DENY names both Authenticode hash types of the file.
        public bool DenyHash(WdacFileFacts f)
        {
            if (f.AuthenticodeSha256 == null && f.AuthenticodeSha1 == null) return false;
            var name = Path.GetFileName(f.Path);
            if (f.AuthenticodeSha1 != null)
                FileRule("Deny", "DENY", "APP", $"{name} Hash Sha1",
                    new XAttribute("Hash", f.AuthenticodeSha1));
            if (f.AuthenticodeSha256 != null)
                FileRule("Deny", "DENY", "APP", $"{name} Hash Sha256",
                    new XAttribute("Hash", f.AuthenticodeSha256));
            return true;
        }

        public void DenyFileName(string originalFileName) =>
            FileRule("Deny", "DENY", "NAME", $"{originalFileName} FileName",
                new XAttribute("FileName", originalFileName),
                new XAttribute("MinimumFileVersion", VersionCeiling));

        public void DenyPath(string path) => FileRule("Deny", "DENY", "PATH",
            $"{Path.GetFileName(path)} FilePath",
            new XAttribute("FilePath", path));

        public void Flush()
        {
            // Every rule goes into the user-mode scenario; it is added when the
            // template lacks it.
            var scenarios = Child("SigningScenarios");
            var umci = scenarios.Elements(Ns + "SigningScenario")
                .FirstOrDefault(s => (int?)s.Attribute("Value") == UserModeScenario);
            if (umci == null)
                scenarios.Add(umci = new XElement(Ns + "SigningScenario",
                    new XAttribute("Value", UserModeScenario),
                    new XAttribute("ID", "ID_SIGNINGSCENARIO_RALVIDOR_UMCI"),
                    new XAttribute("FriendlyName", "User Mode Signing Scenario"),
                    new XElement(Ns + "ProductSigners")));
            var product = umci.Element(Ns + "ProductSigners");
            if (product == null)
                umci.AddFirst(product = new XElement(Ns + "ProductSigners"));
            // Nothing is added when there are no signers, so no empty AllowedSigners appears.
            if (allowedSigners.Count > 0)
            {
                var allow = product.Element(Ns + "AllowedSigners");
                if (allow == null)
                    product.AddFirst(allow = new XElement(Ns + "AllowedSigners"));
                foreach (var id in allowedSigners)
                    allow.Add(new XElement(Ns + "AllowedSigner", new XAttribute("SignerId", id)));
            }
            if (fileRefs.Count > 0)
            {
                var refs = product.Element(Ns + "FileRulesRef");
                if (refs == null)
                    product.Add(refs = new XElement(Ns + "FileRulesRef"));
                foreach (var id in fileRefs)
                    refs.Add(new XElement(Ns + "FileRuleRef", new XAttribute("RuleID", id)));
            }
        }
    }
}
