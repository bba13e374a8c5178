namespace ValbeLor.Wdac;

/// <summary>The WDAC file-rule evidence a correct installed program must provide.</summary>
public interface IWdacFileInspector
{
    /// <summary>
    /// Inspect reads one file. PolicyFiles lists the policy files under one install directory.
    /// </summary>
    WdacFileFacts Inspect(string path);
    IReadOnlyList<string> PolicyFiles(string installDir);
}
