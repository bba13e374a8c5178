namespace ValbeLor.Wdac;

/// <summary>
/// Compiles a code-integrity policy to a binary .cip file.
/// </summary>
public interface IWdacCompiler
{
    /// <summary>
    /// Returns false on failure. outputCip is the path the compiled .cip is written to.
    /// </summary>
    bool Compile(WdacPolicySpec spec, string outputCip);
}
