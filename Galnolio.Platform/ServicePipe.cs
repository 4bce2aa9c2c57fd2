#pragma warning disable CA1416
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Galnolio.Shared;

namespace Galnolio.Platform;

/// <summary>The protected service's pipe: SYSTEM serves it, signed-in users may only talk to it.</summary>
public static class ServicePipe
{
    private const string Name = "Galnolio.Service.v1";

    /// <summary>One server instance; the first one fails if anyone else already owns the name.</summary>
    public static NamedPipeServerStream Create(string name, bool first)
    {
        var security = new PipeSecurity();
        // Protected and without inherited rules, so only the three rules below grant access.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.AuthenticatedUserSid })
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid, null), PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow));
        // At most 4 instances. With FirstPipeInstance, creation fails when another process already
        // holds the name.
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 4, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None), 0, 0, security);
    }

    /// <summary>A client of the installed service; each connection checks the pipe is served by the service's own process.</summary>
    public static RuntimeClient Client() => new(ServiceLayout.DataRoot, ConnectAsync, true);

    /// <summary>The service client an administrator's maintenance uses before it changes anything.</summary>
    public static RuntimeClient MaintenanceClient() => Client();

    /// <summary>The standalone preview of the same user, found by its data root.</summary>
    public static RuntimeClient PreviewMaintenanceClient(string root) => new(Path.GetFullPath(root));

    private static async Task<Stream> ConnectAsync(CancellationToken token)
    {
        // Identification level lets the server identify the client but not act as it.
        var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(token).ConfigureAwait(false);
            // Queried after connecting, so the comparison uses the service's current process id.
            var service = ServiceControl.Query();
            ServiceControl.RequireOwnService(service);
            // The pipe's server process must be the running, path-verified service itself, or the
            // stream is refused.
            if (!service.Running || !Native.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server) || server != service.ProcessId)
                throw new UnauthorizedAccessException("서비스 통신 상대가 설치된 Galnolio 서비스가 아닙니다. 연결하지 않았습니다.");
            return pipe;
        }
        catch
        {
            // Any failure disposes the pipe, so an unverified stream never reaches the caller.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
