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
