using System.Security.Cryptography;
using System.Xml.Linq;

namespace ValbeLor.Wdac;

public sealed record WdacPolicyReport(int RalvidorFiles, int AllowRules, int DenyRules, IReadOnlyList<string> Notes);

/// <summary>Inputs for building the base policy XML: the install directory, the
/// base template, the install files, a file-facts lookup and an optional folder
/// lister. Without a lister, <see cref="ProgramFiles"/> falls back to
/// <c>WdacPolicyXml.ListProgramFiles</c>.</summary>
public sealed record WdacPolicyInputs(
    string InstallDir,
    XDocument BaseTemplate,
    IReadOnlyList<WdacFileFacts> InstallFiles,
    Func<string, WdacFileFacts> Facts,
    Func<string, IReadOnlyList<string>>? ListFolder = null)
{
    /// <summary>
    /// A null ListFolder selects the default lister. A supplied lister replaces it entirely.
    /// </summary>
    public IReadOnlyList<string> ProgramFiles(string folder)
        => (ListFolder ?? WdacPolicyXml.ListProgramFiles)(folder);
}

public static partial class WdacPolicyXml
{
    /// <summary>Extensions of the files that carry code an app's folder runs.</summary>
    private static readonly HashSet<string> ProgramExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".ocx", ".cpl", ".com",
    };

    /// <summary>The program files of an app's folder and its subfolders, in a stable order, at most
    /// <see cref="MaxFolderFiles"/>. An unreadable folder has none.</summary>
    public static IReadOnlyList<string> ListProgramFiles(string folder)
    {
        try
        {
            return Directory.EnumerateFiles(folder, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.ReparsePoint,
                })
                .Where(f => ProgramExtensions.Contains(Path.GetExtension(f)))
                .Order(StringComparer.OrdinalIgnoreCase)
                .Take(MaxFolderFiles)
                .ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return [];
        }
    }
}
