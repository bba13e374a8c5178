using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;

namespace ValbeLor;

/// <summary>Running the system's tools, and a signed-in user's loaded hive.</summary>
public static class SystemUtil
{
    /// <summary>How one CiTool run ended.</summary>
    public sealed record CiToolResult(int ExitCode, string Stdout, string Stderr);

    /// <summary>
    /// Runs a program and collects its output. A program that cannot start gives exit code -1 with
    /// the reason as its error output; one past its timeout is ended and gives -1 too.
    /// </summary>
    public static (int ExitCode, string Stdout, string Stderr) RunProcess(string fileName, string arguments, TimeSpan? timeout)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeout ?? Timeout.InfiniteTimeSpan))
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return (-1, "", $"{Path.GetFileName(fileName)} timed out");
            }
            process.WaitForExit();
            return (process.ExitCode, stdout.Result, stderr.Result);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            return (-1, "", e.Message);
        }
    }

    /// <summary>CiTool.exe from the System folder; null when it could not be run at all.</summary>
    public static CiToolResult? RunCiToolRaw(string arguments)
    {
        var tool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "CiTool.exe");
        // Three minutes is ample for any of its calls. Off Windows the System folder is empty and
        // the name is found on PATH.
        var (exit, stdout, stderr) = RunProcess(tool, arguments, TimeSpan.FromMinutes(3));
        if (exit == -1 && stdout.Length == 0)
        {
            RemoteLog.Error("wdac", "CiTool could not be run", new { arguments, error = stderr });
            return null;
        }
        return new CiToolResult(exit, stdout, stderr);
    }

    /// <summary>The output of a run that succeeded, or null; a failed run is logged with its exit code.</summary>
    public static string? SuccessOutput(string arguments, CiToolResult? result)
    {
        if (result is null) return null;
        if (result.ExitCode == 0) return result.Stdout;
        RemoteLog.Error("wdac", "CiTool failed", new
        {
            arguments,
            exit = result.ExitCode,
            error = result.Stderr.Length > 500 ? result.Stderr[..500] : result.Stderr,
        });
        return null;
    }

    public static string? RunCiTool(string arguments) => SuccessOutput(arguments, RunCiToolRaw(arguments));

    /// <summary>
    /// Runs <paramref name="body"/> on the hive of a signed-in user, loaded under HKEY_USERS by its SID.
    /// False when that hive is not loaded (or off Windows); the body did not run then.
    /// </summary>
    public static bool WithUserHive(string sid, Action<RegistryKey> body)
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var hive = Registry.Users.OpenSubKey(sid, writable: true);
        if (hive is null) return false;
        body(hive);
        hive.Flush();
        return true;
    }
}
