/*
 * Chooses a runtime mode from the command line: host diagnostics first, then a standalone preview
 * on a data folder, the Windows service, or recovery of a pending automatic update; anything else
 * prints usage and returns 64. RuntimeService adapts RuntimeServer.RunAsync to the service control
 * manager. OnStart waits until the server reports ready or ends, stop and shutdown cancel a shared
 * token, and the server's result becomes the service exit code.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using Galnolio.Platform;
using Galnolio.Shared;

namespace Bralazo.Runtime;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Diagnostics are tried before every other pattern and return their own exit code.
        if (RuntimeDiagnostics.TryRun(args, out int verified)) return verified;
        // List patterns match exact lengths: "--data-dir" takes one path, "--service" takes
        // nothing and applies only on Windows, and update recovery takes at most one package
        // argument.
        return args switch
        {
            ["--data-dir", var data] => await RunPreviewAsync(data),
            ["--service"] when OperatingSystem.IsWindows() => RunService(),
            ["--recover-pending-update", ..] when args.Length <= 2 => await RecoverPendingUpdateAsync(args.Length == 2 ? args[1] : null),
            _ => Usage(),
        };
    }

    /// <summary>The per-user standalone preview; Ctrl+C or SIGTERM ends it normally, a second one on the same folder ends with 2.</summary>
    private static async Task<int> RunPreviewAsync(string data)
    {
        using CancellationTokenSource stop = new();
        // Setting Cancel suppresses the default process termination, so RunAsync can finish and
        // return its own exit code.
        void Stop(PosixSignalContext context) { context.Cancel = true; stop.Cancel(); }
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
        return await RuntimeServer.RunAsync(data, service: false, stop.Token);
    }

    [SupportedOSPlatform("windows")]
    private static int RunService()
    {
        using RuntimeService service = new();
        // Blocks until the service control manager stops the service.
        ServiceBase.Run(service);
        return service.ExitCode;
    }

    /// <summary>The SYSTEM task UpdateRecoveryTask registers and the update hand-off: finish the pending switch of this transaction.</summary>
    private static async Task<int> RecoverPendingUpdateAsync(string? package) =>
        AutomaticUpdater.TryReadAutomaticState(Path.Combine(ServiceLayout.DataRoot, "auto-update-job.json"),
            Path.Combine(ServiceLayout.DataRoot, "auto-update-report.json"), out UpdateJob? job, false) &&
        job is not null && UpdateRecoveryTask.MatchesTransaction(job, package)
            ? await AutomaticUpdater.ApplyPending() : 5;

    private static int Usage()
    {
        Console.Error.WriteLine("usage: Bralazo.Runtime --data-dir PATH | --service | --recover-pending-update [PACKAGE] | --verify-host OUT");
        return 64;
    }
}

/// <summary>Hosts RunAsync as the Windows service GalnolioRuntime: ready → running, stop → the token, its result → the exit code.</summary>
[SupportedOSPlatform("windows")]
internal sealed class RuntimeService : ServiceBase
{
    private readonly CancellationTokenSource _stop = new();
    private Task<int>? _run;

    public RuntimeService() { ServiceName = "GalnolioRuntime"; CanStop = true; CanShutdown = true; }

    protected override void OnStart(string[] args)
    {
        // Completing this from the server's thread never runs waiting continuations inline on that
        // thread.
        TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _run = Task.Run(() => RuntimeServer.RunAsync(ServiceLayout.DataRoot, service: true, _stop.Token, () => ready.TrySetResult()));
        // If the server ends by itself after becoming ready and without a stop request, Stop()
        // reports the service as stopped.
        _run.ContinueWith(run =>
        {
            ExitCode = run.Result;
            if (ready.Task.IsCompleted && !_stop.IsCancellationRequested) Stop();
        }, TaskScheduler.Default);
        // WaitAny returns 1 when the run task finishes first; throwing makes the service start
        // fail, with the server's exit code in the message.
        if (Task.WaitAny(ready.Task, _run) == 1)
            throw new InvalidOperationException($"Runtime ended before it was ready (exit code {_run.Result}).");
    }

    protected override void OnStop()
    {
        _stop.Cancel();
        // Blocks until the server returns, so the exit code is final when the stop completes.
        if (_run is not null) ExitCode = _run.GetAwaiter().GetResult();
    }

    /// <summary>
    /// System shutdown follows the same path as a normal stop.
    /// </summary>
    protected override void OnShutdown() => OnStop();
}
