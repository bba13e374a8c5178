using System.ComponentModel;
using System.Diagnostics;

namespace ValbeLor.Wdac;

/// <summary>
/// Deploys a strict base and proves it holds: after the deploy a canary — the shell, which every
/// base denies by name — must be refused. When it is not, the prior enforced base is deployed
/// again. The outcome goes to <see cref="WdacBuildReport"/>.
/// </summary>
public sealed class BaseActivator
{
    /// <summary>Win32 errors process creation gives when code integrity refuses the image.</summary>
    private static readonly HashSet<int> PolicyRefusals = [1260, 4551];

    /// <summary>Launches the canary; a seam so the outcomes are testable without a host.</summary>
    internal static Func<CanaryResult> Canary = RunCanary;

    private readonly Func<string, bool> updatePolicy;
    private readonly string priorCip;

    public BaseActivator(Func<string, bool> updatePolicy, string? priorCip = null)
    {
        this.updatePolicy = updatePolicy;
        this.priorCip = priorCip ?? Path.Combine(ProtectedStore.Root, "base-prior.cip");
    }

    public BaseActivation Activate(string cip, bool locked)
    {
        BaseActivation result;
        CanaryResult? check = null;
        if (!updatePolicy(cip))
        {
            result = BaseActivation.CiToolFailed;
        }
        else
        {
            check = Canary();
            if (check.Outcome == CanaryOutcome.Blocked)
            {
                result = BaseActivation.Enforced;
                Remember(cip);
            }
            else
            {
                // The target is not enforced: the base that last was goes back.
                result = WdacShelfService.IsIntact(priorCip) && updatePolicy(priorCip)
                    ? BaseActivation.RolledBack
                    : BaseActivation.CanaryFailed;
            }
        }

        RemoteLog.Info("wdac", "base activated", new { policy = Path.GetFileName(cip), locked, result = result.ToString(), canary = check?.Text });
        WdacBuildReport.Activated(result, check);
        return result;
    }

    /// <summary>Keeps a copy of an enforced base for a later rollback; its record is written last.</summary>
    private void Remember(string cip)
    {
        try
        {
            if (string.Equals(Path.GetFullPath(cip), Path.GetFullPath(priorCip), StringComparison.OrdinalIgnoreCase)) return;
            ProtectedStore.EnsureDirectory(Path.GetDirectoryName(Path.GetFullPath(priorCip))!);
            File.Delete(priorCip + ".sha256");
            File.Copy(cip, priorCip, overwrite: true);
            File.WriteAllText(priorCip + ".sha256", WdacShelfService.HashOf(priorCip));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            RemoteLog.Warn("wdac", "enforced base not kept for rollback", new { error = e.Message });
        }
    }

    /// <summary>Starts the shell with a command that only exits: refused means the base is enforced.</summary>
    private static CanaryResult RunCanary()
    {
        var shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
        try
        {
            using var process = Process.Start(new ProcessStartInfo(shell, "/c exit 0")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            if (!process.WaitForExit(10_000))
            {
                process.Kill(entireProcessTree: true);
                return new CanaryResult(CanaryOutcome.Ran, "ran:timeout");
            }
            return new CanaryResult(CanaryOutcome.Ran, "ran:exit=" + process.ExitCode);
        }
        catch (Win32Exception e) when (PolicyRefusals.Contains(e.NativeErrorCode))
        {
            return new CanaryResult(CanaryOutcome.Blocked, "blocked:win32=" + e.NativeErrorCode);
        }
        catch (Exception e)
        {
            return new CanaryResult(CanaryOutcome.Error, "error:" + (e is Win32Exception w ? "win32=" + w.NativeErrorCode : e.GetType().Name));
        }
    }
}
