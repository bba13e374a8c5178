namespace ValbeLor.Wdac;

/// <summary>UpdatePolicy / RemovePolicy / ListPolicies against <c>CiTool.exe</c>, atop <c>SystemUtil.RunCiToolRaw</c>.</summary>
public sealed class CiToolRunner : ICiTool
{
    private readonly Func<string, SystemUtil.CiToolResult?> run;

    /// <summary>
    /// Callers may inject the runner; otherwise the real CiTool invocation is used.
    /// </summary>
    public CiToolRunner(Func<string, SystemUtil.CiToolResult?>? run = null) => this.run = run ?? SystemUtil.RunCiToolRaw;

    public bool UpdatePolicy(string cipPath)
        => Run($"--update-policy \"{cipPath}\"") != null;

    /// <summary>
    /// The id is normalised and then rewrapped in braces, e.g. "ab12" or "{AB12}" both become
    /// "{AB12}".
    /// </summary>
    public bool RemovePolicy(string policyId)
        => Run($"--remove-policy {{{CiToolOutput.NormalizeId(policyId)}}}") != null;

    public IReadOnlyList<DeployedPolicy>? ListPolicies()
        => Run("--list-policies --json") is { } text ? CiToolOutput.Parse(text) : null;

    /// <summary>The output of a successful run, or null — the one shape the callers check.</summary>
    private string? Run(string args) => SystemUtil.SuccessOutput(args, run(args));
}
