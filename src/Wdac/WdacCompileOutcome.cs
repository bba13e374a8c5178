namespace ValbeLor.Wdac;

/// <summary>What a policy compile ran and produced: the engine, its version, the format number
/// of the file it wrote, and the error class and text when it failed or fell back.</summary>
public sealed record WdacCompileOutcome(
    bool Ok,
    string? Engine,
    string? EngineVersion,
    uint? FormatVersion,
    string? ErrorClass,
    string? Error)
{
    /// <summary>The policy was compiled by the inbox ConfigCI engine rather than the package.</summary>
    public bool FellBack => Ok && Engine == "configci";
}
