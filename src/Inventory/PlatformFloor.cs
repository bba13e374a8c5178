using ValbeLor.Sessions;
using ValbeLor.Wdac;

namespace ValbeLor.Inventory;

/// <summary>
/// The platform floor: what no catalog answer may open. A shell or system tool — a name the base
/// policy denies (<see cref="WdacPolicyXml.FloorDenyNames"/>) or an escape host the session guard
/// ends — is <c>system_tool</c>, whether it is found by its name on disk or by its original name.
/// Any other program under the Windows folder is <c>windows_component</c>, and one under the agent's
/// own install folder <c>agent_component</c>.
/// </summary>
public static class PlatformFloor
{
    public const string SystemTool = "system_tool";
    public const string WindowsComponent = "windows_component";
    public const string AgentComponent = "agent_component";

    private static readonly HashSet<string> Tools = new(
        WdacPolicyXml.FloorDenyNames
            .Concat(UnprotectedSessionGuard.EscapeHosts)
            .Concat(UnprotectedSessionGuard.PowerShellHosts),
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a full path lies inside a directory; C:\WindowsApps is not under C:\Windows.</summary>
    public static bool IsUnder(string path, string dir)
    {
        if (string.IsNullOrEmpty(dir)) return false;
        var root = dir.TrimEnd('\\', '/');
        return path.Length > root.Length
            && path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && path[root.Length] is '\\' or '/';
    }

    /// <summary>A shell or system tool, by file name.</summary>
    public static bool IsTool(string fileName) => Tools.Contains(fileName.Trim());

    /// <summary>Why the floor objects to the app, or null when nothing does.</summary>
    public static string? Reason(DiscoveredApp app, string windowsDir, string installDir)
    {
        var original = app.OriginalFilename is { } name && name.EndsWith(".mui", StringComparison.OrdinalIgnoreCase)
            ? name[..^".mui".Length] : app.OriginalFilename;
        if (IsTool(InventoryUploader.FileNameOf(app.ExecutablePath)) || original is not null && IsTool(original))
            return SystemTool;
        // A full path is resolved first, as the signer tier does, so a "..\" step is judged where it lands.
        var path = Path.IsPathFullyQualified(app.ExecutablePath) ? Path.GetFullPath(app.ExecutablePath) : app.ExecutablePath;
        if (IsUnder(path, windowsDir)) return WindowsComponent;
        return IsUnder(path, installDir) ? AgentComponent : null;
    }
}
