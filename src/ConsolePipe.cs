using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using ValbeLor.Commands;
using ValbeLor.Pairing;

namespace ValbeLor;

/// <summary>
/// The console pipe: the child's control talks to the service here, one JSON request a line and
/// one JSON answer a line. Who the caller is comes from the pipe client's token, never from the
/// request.
/// </summary>
public sealed class ConsolePipe
{
    public const string PipeName = "ralvidor.console";

    private readonly Func<ChildPipeHandlers?> handlers;
    private readonly Func<PcPairingService?> pairing;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(SafeHandle pipe, out uint sessionId);

    /// <param name="handlers">The child branch; null while enforcement is still starting.</param>
    /// <param name="pairing">The pairing service; null while the backend part is still starting.</param>
    public ConsolePipe(Func<ChildPipeHandlers?> handlers, Func<PcPairingService?> pairing)
    {
        this.handlers = handlers;
        this.pairing = pairing;
    }

    /// <summary>Accepts clients until stopped, each served on its own task.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pipe = Create();
            try { await pipe.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            _ = Task.Run(() => ServeAsync(pipe, ct), CancellationToken.None);
        }
    }

    /// <summary>One request line: who may send it, then who answers it.</summary>
    internal async Task<object?> DispatchAsync(string line, PipeCaller caller, CancellationToken ct)
    {
        JsonElement req;
        try
        {
            using var doc = JsonDocument.Parse(line);
            req = doc.RootElement.Clone();
        }
        catch (JsonException) { return new { ok = false, error = "bad_request" }; }
        var cmd = CommandExecutor.ReadString(req, "cmd");
        if (string.IsNullOrEmpty(cmd)) return new { ok = false, error = "bad_request" };
        if (!PipeAuthorization.IsAllowed(caller, cmd)) return new { ok = false, error = "not_allowed" };
        return cmd switch
        {
            "ping" => new { ok = true, version = AgentInfo.Version },
            "pairing_state" or "pairing_refresh" => pairing() is { } p
                ? p.PipeState(refresh: cmd == "pairing_refresh", privileged: caller.IsPrivileged)
                : new { ok = false, error = "starting" },
            _ => handlers() is { } h ? await h.HandleAsync(cmd, req, caller, ct) : new { ok = false, error = "starting" },
        };
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                PipeCaller? caller = null;
                using var reader = new StreamReader(pipe);
                await using var writer = new StreamWriter(pipe) { AutoFlush = true };
                while (await reader.ReadLineAsync(ct) is { } line)
                {
                    // Windows lets the server take the client's identity only once it has read from it.
                    caller ??= CallerOf(pipe);
                    object? answer;
                    try { answer = await DispatchAsync(line, caller, ct); }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        RemoteLog.Error("pipe", "request failed", new { error = e.Message });
                        answer = new { ok = false, error = "internal_error" };
                    }
                    await writer.WriteLineAsync(JsonSerializer.Serialize(answer));
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The client went away, or the service is stopping.
            }
        }
    }

    /// <summary>
    /// On Windows LocalSystem and Administrators own the pipe and any signed-in account, the
    /// child's included, may connect.
    /// </summary>
    private static NamedPipeServerStream Create()
    {
        if (!OperatingSystem.IsWindows())
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    /// <summary>The client's SID and session, and whether it is LocalSystem or an elevated administrator.
    /// Off Windows: no SID, session 0, not privileged.</summary>
    private static PipeCaller CallerOf(NamedPipeServerStream pipe)
    {
        if (!OperatingSystem.IsWindows()) return new PipeCaller(null!, 0, false);
        string? sid = null;
        var privileged = false;
        pipe.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            sid = identity.User?.Value;
            privileged = identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        });
        var session = GetNamedPipeClientSessionId(pipe.SafePipeHandle, out var id) ? (int)id : -1;
        return new PipeCaller(sid!, session, privileged);
    }
}
