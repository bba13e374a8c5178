namespace ValbeLor.Wdac;

/// <summary>
/// Runs policy/build-wdac-policy.ps1 to compile a WdacPolicySpec into a .cip policy file.
/// It succeeds when the script exits 0, the output file exists and standard output holds
/// POLICY_ID=&lt;policy id&gt;; on failure it logs remotely and deletes the output file.
/// </summary>
public sealed class PowerShellWdacCompiler : IWdacCompiler
{
    public delegate (int ExitCode, string Stdout, string Stderr) ProcessRunner(
        string fileName, string arguments, TimeSpan? timeout);

    private readonly ProcessRunner run;
    private readonly string script;
    private readonly string installDir;

    public PowerShellWdacCompiler(ProcessRunner? run = null, string? script = null, string? installDir = null)
    {
        this.run = run ?? SystemUtil.RunProcess;
        this.script = script ?? Path.Combine(AppContext.BaseDirectory, "policy", "build-wdac-policy.ps1");
        // Trailing separators are trimmed because a backslash just before the closing quote in the
        // argument string would escape that quote.
        this.installDir = (installDir ?? AppContext.BaseDirectory).TrimEnd('\\', '/');
    }

    public bool Compile(WdacPolicySpec spec, string outputCip)
    {
        string specFile = outputCip + ".spec.json";
        string workDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputCip))!, "build");
        File.WriteAllText(specFile, spec.ToJson());
        var args = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " +
                   $"\"{script}\" -InstallDir \"{installDir}\" -OutputCip \"{outputCip}\" -SpecFile \"{specFile}\" " +
                   $"-WorkDir \"{workDir}\"";
        var (code, outp, err) = run("powershell.exe", args, TimeSpan.FromMinutes(5));
        // The spec file is removed whatever the result; a failed delete is ignored so it cannot
        // hide the compile outcome.
        try { File.Delete(specFile); } catch { }
        // A zero exit code alone is not enough; the output file must exist and stdout must report
        // this spec's policy id, ignoring case.
        bool ok = code == 0 && File.Exists(outputCip) && outp.Contains("POLICY_ID=" + spec.PolicyId, StringComparison.OrdinalIgnoreCase);
        if (!ok)
        {
            RemoteLog.Error("wdac", "spec compile failed",
                new { spec.Kind, spec.ShelfId, code, stderr = err.Length > 2000 ? err.Substring(0, 2000) : err });
            try { File.Delete(outputCip); } catch { }
        }
        return ok;
    }
}
