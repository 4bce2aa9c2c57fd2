/*
 * Switches a service to a staged runtime package and rolls back to the previous runtime if any
 * step fails. Apply stops the service, points it at the package's executable, restarts it,
 * verifies the target version and registers the desktop package. It reports each outcome through
 * the checkpoint callback. CanRestageBeforeSwitch checks whether a pending handoff job matches the
 * expected job while the configured runtime is still the old one. WindowsUpdateService maps each
 * step onto platform service control and status reads over the service pipe.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galnolio.Shared;

namespace Bralazo.Runtime;

public sealed record UpdateJob(
    string Envelope,
    string Package,
    string PreviousRuntime,
    bool Automatic,
    string Connection,
    string TargetVersion,
    string Phase = "staged",
    UpdateRequest ManualRequest = null);

public static class UpdateTransaction
{
    /// <summary>
    /// True only while running and only for a pending job already in the "handoff" phase whose
    /// package, envelope, runtime, connection, version and manual request equal the expected job's.
    /// Automatic is not compared. The configured runtime must still match the previous runtime,
    /// ignoring case, meaning the switch has not happened yet.
    /// </summary>
    public static bool CanRestageBeforeSwitch(
        UpdateJob expected,
        UpdateJob pending,
        string configuredRuntime,
        bool running) =>
        running &&
        pending is not null &&
        pending.Phase == "handoff" &&
        pending.Package == expected.Package &&
        pending.Envelope == expected.Envelope &&
        pending.PreviousRuntime == expected.PreviousRuntime &&
        pending.Connection == expected.Connection &&
        pending.TargetVersion == expected.TargetVersion &&
        pending.ManualRequest == expected.ManualRequest &&
        configuredRuntime.Equals(expected.PreviousRuntime, StringComparison.OrdinalIgnoreCase);

    public static async Task Apply(
        UpdateJob job,
        IUpdateService service,
        Action<string> checkpoint,
        CancellationToken token)
    {
        // Set only after Stop succeeds, so rollback stops the service again only when this call
        // had stopped it.
        var stopped = false;
        try
        {
            checkpoint("applying");
            await service.Stop(token);
            stopped = true;
            service.Configure(Path.Combine(job.Package, "Bralazo.Runtime.exe"), job.Automatic);
            await service.Start(token);
            await service.Verify(job.TargetVersion, token);
            service.Register(job.Package, job.Automatic);
            checkpoint("completed");
        }
        catch
        {
            try
            {
                // Rollback uses its own 45-second token instead of the caller's, so it still runs
                // when the failure came from cancelling that token.
                using var rollback = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                if (stopped) await service.Stop(rollback.Token);
                service.Configure(job.PreviousRuntime, job.Automatic);
                await service.Start(rollback.Token);
                // The previous runtime is expected to report ProductInfo.Version.
                await service.Verify(ProductInfo.Version, rollback.Token);
                // PreviousRuntime is an executable path, so its directory is registered as the
                // package.
                service.Register(Path.GetDirectoryName(job.PreviousRuntime), job.Automatic);
                checkpoint("rolled-back");
            }
            catch { checkpoint("recovery-required"); }
            // Rethrows the original failure whether rollback succeeded or ended in
            // "recovery-required".
            throw;
        }
    }
}

internal sealed class WindowsUpdateService : IUpdateService
{
    public Task Stop(CancellationToken token) => Galnolio.Platform.ServiceControl.StopAsync(token);
    public void Configure(string runtime, bool automatic) =>
        Galnolio.Platform.ServiceControl.Configure(runtime, automatic);
    public Task Start(CancellationToken token) => Galnolio.Platform.ServiceControl.StartAsync(token);
    public async Task Verify(string version, CancellationToken token)
    {
        // Require the same protected, healthy service process to report the
        // expected version on two reads one second apart.
        var status = await Galnolio.Platform.ServicePipe.Client().ReadStartupStatusAsync(token);
        if (!status.Ok || !status.ProtectedService || !status.StartupHealthy || status.Version != version)
            throw new IOException("새 서비스의 실행 버전·저장 설정을 확인하지 못했습니다.");
        await Task.Delay(1_000, token);
        var stable = await Galnolio.Platform.ServicePipe.Client().ReadStartupStatusAsync(token);
        // A different process ID means the service restarted between the two reads.
        if (!stable.Ok || !stable.ProtectedService || !stable.StartupHealthy ||
            stable.Version != version || stable.ProcessId != status.ProcessId)
            throw new IOException("새 서비스의 안정된 실행을 확인하지 못했습니다.");
    }
    public void Register(string package, bool automatic)
    {
        Galnolio.Platform.DesktopRegistration.Register(package);
        Galnolio.Platform.DesktopRegistration.SetAutoStart(automatic);
    }
}
