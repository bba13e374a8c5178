using System.Security.AccessControl;
using System.Security.Principal;

namespace ValbeLor;

// Decides whether the kiosk state file can be trusted. It walks from the file up
// to ProgramData, refusing at the first node that is not owned by a trusted
// principal, is a reparse point, or grants a non-trusted principal a right that
// could modify it. The walk covers the file itself.
internal static class KioskStateTrust
{
	private const string CreatorOwnerSid = "S-1-3-0";

	internal readonly record struct Ace(string Sid, bool Allow, FileSystemRights Rights, bool InheritOnly);

	// Rights that let a principal replace or rewrite the object.
	private const FileSystemRights ModifyingRights =
		FileSystemRights.CreateFiles | FileSystemRights.AppendData |
		FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
		FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions |
		FileSystemRights.TakeOwnership;

	/// <summary>
	/// Matched case-insensitively against SID strings.
	/// </summary>
	private static readonly HashSet<string> TrustedSids = new(StringComparer.OrdinalIgnoreCase)
	{
		"S-1-5-18", // LocalSystem
		"S-1-5-32-544", // BUILTIN\Administrators
		"S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464", // service SID
	};

	/// <summary>
	/// Pure decision over owner and ACEs: the owner must be trusted, and every Allow ACE
	/// that is not inherit-only and grants a modifying right must belong to a trusted
	/// principal or CREATOR OWNER.
	/// </summary>
	internal static bool AclIsTrusted(string? ownerSid, IEnumerable<Ace> aces)
	{
		// A null owner, as when it cannot be read as a SID, is untrusted.
		if (ownerSid is null || !TrustedSids.Contains(ownerSid))
			return false;
		foreach (var ace in aces)
		{
			// Deny, inherit-only and read-only ACEs are skipped. CreateFiles shares its bit with
			// WriteData, and AppendData with CreateDirectories, so plain file writes count as
			// modifying.
			if (!ace.Allow || ace.InheritOnly || (ace.Rights & ModifyingRights) == 0)
				continue;
			if (!TrustedSids.Contains(ace.Sid) &&
			    !string.Equals(ace.Sid, CreatorOwnerSid, StringComparison.OrdinalIgnoreCase))
				return false;
		}
		return true;
	}

	internal static bool IsTrusted(string path)
	{
		try
		{
			if (!OperatingSystem.IsWindows())
				return false;
			var file = new FileInfo(path);
			// A missing file is untrusted, as is a link at the file itself.
			if (!file.Exists || IsReparse(file))
				return false;
			if (!ObjectIsTrusted(file.GetAccessControl()))
				return false;

			// Walk the directory chain up to, and not past, ProgramData.
			var boundary = Path.GetFullPath(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))
				.TrimEnd(Path.DirectorySeparatorChar);
			DirectoryInfo? dir = file.Directory;
			while (dir is not null)
			{
				// Trailing separators are trimmed on both sides so root-form paths compare equal.
				// ProgramData itself is the stop point and is not checked.
				var comparand = dir.FullName.TrimEnd(Path.DirectorySeparatorChar);
				if (string.Equals(comparand, boundary, StringComparison.OrdinalIgnoreCase))
					return true;
				if (IsReparse(dir) || !ObjectIsTrusted(dir.GetAccessControl()))
					return false;
				dir = dir.Parent;
			}
			return false; // walked off the root without finding the boundary
		}
		catch
		{
			return false; // an unreadable ACL is not a trusted one
		}
	}

	private static bool IsReparse(FileSystemInfo info) =>
		(info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget is not null;

	private static bool ObjectIsTrusted(FileSystemSecurity security)
	{
		var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
		// Inherited rules count as much as explicit ones. SIDs are taken as strings so they
		// compare against TrustedSids.
		var aces = security.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier))
			.Cast<FileSystemAccessRule>()
			.Select(r => new Ace(
				r.IdentityReference.Value,
				r.AccessControlType == AccessControlType.Allow,
				r.FileSystemRights,
				(r.PropagationFlags & PropagationFlags.InheritOnly) != 0));
		return AclIsTrusted(owner?.Value, aces);
	}
}
