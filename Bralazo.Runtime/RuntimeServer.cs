/*
 * Hosts the runtime process. In service mode it first checks file protection and package
 * integrity. It then takes an exclusive lock file on the data root, builds the engine and opens
 * named pipes. Three loops then run side by side under one lifetime token: a pipe server that
 * answers requests, a one-second clock that ticks the engine, and a synchronization loop that runs
 * policy, command and management exchanges through ServerConnector. A failure in any loop is
 * recorded once and cancels the lifetime, which stops the other loops. The result is 0 after a
 * clean stop, 2 when an IOException escapes, and 1 otherwise.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Galnolio.Platform;
using Galnolio.Shared;
using KidTimeGuard.Win.Services;
using KidTimeGuard.Win.Storage;
namespace Bralazo.Runtime;

public static class RuntimeServer
{
    /// <summary>
    /// data is used as the root only outside service mode. ready is invoked once serving has
    /// started, unless the lifetime is already cancelled by then.
    /// </summary>
    public static async Task<int> RunAsync(string data, bool service, CancellationToken stop, Action? ready = null)
    {
        PathProvider? paths = null;
        LogManager? log = null;
        // The writer logs only after paths is set, and it builds a LogManager on demand if log
        // does not exist yet. A failure captured before paths exists is kept but not written.
        RuntimeFailureState failure = new(detail =>
        {
            if (paths is not null) (log ?? new LogManager(paths, true)).TryRuntimeFailure(detail);
        });
        // stage moves forward at each startup step, so the outer catch blocks record where startup
        // stopped.
        RuntimeFailureStage stage = RuntimeFailureStage.Identity;
        // This starts as the caller's token and is replaced by the lifetime token once that
        // exists. The outer catch uses it to tell a requested stop from a failure.
        CancellationToken runtimeStop = stop;
        try
        {
            if (service)
            {
                // Each check runs before any data is opened. A failed validation throws, and the
                // catch blocks below record it under stage Identity.
                FileProtection.Validate(ServiceLayout.DataParent, allowUsers: false, inherit: true);
                FileProtection.Validate(ServiceLayout.DataRoot, allowUsers: false, inherit: true);
                FileProtection.Validate(ServiceLayout.InstallRoot, allowUsers: true, inherit: true);
                FileProtection.Validate(AppContext.BaseDirectory, allowUsers: true, inherit: true);
                foreach (string file in ServiceLayout.PackageFiles) FileProtection.Validate(Path.Combine(AppContext.BaseDirectory, file), allowUsers: true, inherit: false);
                PackageIntegrity.Validate(AppContext.BaseDirectory);
                FileProtection.ProtectCurrentServiceProcess();
            }
            // In service mode the data argument is ignored and the fixed service data root is
            // used.
            paths = new(service ? ServiceLayout.DataRoot : data);
            using FileStream singleton = new(Path.Combine(paths.Root, "runtime.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The lock file opened just above uses FileShare.None, so a second runtime on the same
            // root fails to open it with an IOException and returns 2.
            WindowsShutdown? action = service ? new WindowsShutdown() : null;
            BootMarkerReader? boot = service ? new BootMarkerReader() : null;
            // The shutdown action, boot marker reader and normal-stop hook exist only in service
            // mode. The preview passes nulls.
            RuntimeEngine engine = new(paths, clock: null, service: service, shutdown: action, readBoot: boot is null ? null : boot.Read, normalStop: service ? DesktopRegistration.DisableForNormalStop : null);
            log = new(paths, true);
            using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // From here on the outer catch compares against the lifetime, so a stop requested
            // through a pipe command also counts as requested.
            runtimeStop = lifetime.Token;
            using RuntimePipePool pipes = new(
                first => service
                    ? ServicePipe.Create("Galnolio.Service.v1", first)
                    : new NamedPipeServerStream(
                        Wire.PipeName(paths.Root), PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance),
                service ? 4 : 1);
            // Handles one connected client: it reads one request, identifies the caller,
            // dispatches the request and writes one reply. All of this runs under a five-second
            // deadline linked to the pool's token.
            async Task Serve(NamedPipeServerStream pipe, CancellationToken token)
            {
                using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                RuntimeRequest request = await Wire.ReadAsync<RuntimeRequest>(pipe, deadline.Token);
                string caller = "local";
                // In service mode the caller is the client's SID, read while impersonating the
                // client. A missing identity throws UnauthorizedAccessException before the try
                // below, so it reaches the pipe pool and not the STORAGE reply.
                if (service) pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
                {
                    using WindowsIdentity? id = WindowsIdentity.GetCurrent(true);
                    caller = id?.User?.Value ?? throw new UnauthorizedAccessException();
                }));
                RuntimeReply reply;
                try
                {
                    // redeem-shutdown is answered here and not by the engine. Approval needs both
                    // the client process id from the pipe handle and a successful redemption of
                    // the ticket for that process.
                    if (service && request.Command == "redeem-shutdown")
                        reply = new RuntimeReply { ShutdownApproved = GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint clientProcessId) && action!.Hybrid.Redeem(request.ShutdownTicket, clientProcessId) };
                    else reply = engine.Handle(request, caller);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or Win32Exception)
                {
                    // Storage-type errors become a failed reply with code STORAGE, and the
                    // connection stays usable. Other exceptions still propagate.
                    reply = new() { Ok = false, Code = "STORAGE", Error = "저장소 작업의 결과를 확인하지 못했습니다. 상태를 확인한 뒤 다시 시도해 주세요." };
                }
                // The pattern binds before &&, so stopping requires both a stop requested by the
                // engine and one of the two stop commands.
                bool stopping = engine.StopRequested && request.Command is "stop-runtime" or "stop-preview";
                // For a stop, the reply is written and the client gets until the deadline to close
                // its end. The finally cancels the lifetime even if writing or waiting fails.
                try { await Wire.WriteAsync(pipe, reply, deadline.Token); if (stopping) await RuntimePipePool.WaitForClientCloseAsync(pipe, deadline.Token); }
                finally { if (stopping) lifetime.Cancel(); }
            }
            // Maps each pipe phase to its failure stage. Any other phase is recorded as Pipe.
            void PipeFailed(RuntimePipeFailurePhase phase, Exception error) => failure.Capture(phase switch
            {
                RuntimePipeFailurePhase.Create => RuntimeFailureStage.PipeCreate,
                RuntimePipeFailurePhase.Connect => RuntimeFailureStage.PipeConnect,
                RuntimePipeFailurePhase.Handle => RuntimeFailureStage.PipeHandle,
                RuntimePipeFailurePhase.Disconnect => RuntimeFailureStage.PipeDisconnect,
                _ => RuntimeFailureStage.Pipe,
            }, error);
            log.Info("system", "runtime.started", service
                ? "Galnolio Windows service started. Normal shutdown requires explicit parent activation."
                : "Galnolio standalone preview started. Mock shutdown only.");
            // Serving starts first. Errors in single pipe phases reach PipeFailed, while an
            // exception escaping the pool is recorded as Pipe and cancels the lifetime.
            Task serving = RuntimeFailureLoops.ServeAsync(token => pipes.RunAsync(Serve, token, PipeFailed), lifetime, failure);
            stage = RuntimeFailureStage.Activation;
            if (!lifetime.IsCancellationRequested) ready?.Invoke();
            stage = RuntimeFailureStage.UpdateWorker;
            // The updater exists only in service mode. Later code checks for null before using it.
            AutomaticUpdater? updater = service ? new AutomaticUpdater(engine, lifetime.Token) : null;
            stage = RuntimeFailureStage.Startup;
            // SyncAsync reads syncStage through the closure, so an error escaping the loop is
            // labelled with the step then running. Errors inside the three tasks are caught there
            // and never reach it.
            RuntimeFailureStage syncStage = RuntimeFailureStage.Synchronization;
            Task synchronization = RuntimeFailureLoops.SyncAsync(async () =>
            {
                ServerConnector connector = new();
                RuntimeSynchronizationSchedule schedule = new(TimeProvider.System);
                while (!lifetime.IsCancellationRequested)
                {
                    syncStage = RuntimeFailureStage.Synchronization;
                    RuntimeSynchronizationCycle cycle = schedule.BeginCycle(engine);
                    bool initial = cycle.Initial;
                    bool requested = cycle.Requested;
                    // When the schedule declines a cycle, the loop skips straight to the wait
                    // below.
                    if (cycle.ShouldAttempt)
                    {
                        syncStage = RuntimeFailureStage.Policy;
                        // success and networkAttempted are shared by the three concurrent tasks.
                        // Any failing task clears success, and any task that sends a snapshot sets
                        // networkAttempted.
                        bool success = true;
                        bool networkAttempted = false;
                        syncStage = RuntimeFailureStage.Synchronization;
                        async Task PolicyAsync()
                        {
                            if (!schedule.PolicyDue(requested)) return;
                            async Task Step(CancellationToken cancellation)
                            {
                                // Policy sync runs in the service, or in the preview only when no
                                // service is installed. Without a snapshot the attempt is still
                                // marked in the schedule.
                                ScheduleSyncSnapshot? snapshot = service || !ServiceControl.Query().Installed
                                    ? engine.CaptureSynchronization() : null;
                                if (snapshot is not null)
                                {
                                    networkAttempted = true;
                                    ScheduleSyncResponse response = await connector.SyncAsync(snapshot, cancellation);
                                    engine.CompleteSynchronization(snapshot, response);
                                }
                                schedule.PolicyAttempted();
                            }
                            try
                            {
                                // Only the first cycle goes through InitialPolicyAsync, which
                                // reports completion to the engine on success, failure or timeout.
                                // A timeout throws OperationCanceledException while the lifetime
                                // is still live, so it falls to the general catch and counts as a
                                // failure.
                                if (initial) await RuntimeFailureLoops.InitialPolicyAsync(Step, engine.CompleteInitialPolicyAttempt, lifetime.Token);
                                else await Step(lifetime.Token);
                            }
                            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                            catch (Exception e)
                            {
                                success = false; engine.SynchronizationFailed(e);
                            }
                        }
                        async Task CommandsAsync()
                        {
                            try
                            {
                                // Commands have no due check, so they run in every attempted
                                // cycle, but only in service mode.
                                CommandSyncSnapshot? snapshot = service ? engine.CaptureCommands() : null;
                                if (snapshot is not null)
                                {
                                    networkAttempted = true;
                                    engine.CompleteCommands(snapshot, await connector.SyncCommandsAsync(snapshot, lifetime.Token));
                                }
                            }
                            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                            catch { success = false; }
                        }
                        async Task ManagementAsync()
                        {
                            if (!schedule.ManagementDue(requested)) return;
                            try
                            {
                                ManagementSnapshot? snapshot = service ? engine.CaptureManagement() : null;
                                if (snapshot is not null)
                                {
                                    networkAttempted = true;
                                    ManagementResponse response = await connector.SyncManagementAsync(snapshot, lifetime.Token);
                                    // An update envelope is offered only when the engine accepts
                                    // the management response and an updater exists.
                                    if (engine.CompleteManagement(snapshot, response)) updater?.Offer(snapshot, response.UpdateEnvelope);
                                }
                                schedule.ManagementAttempted();
                            }
                            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
                            catch { success = false; engine.ManagementFailed(); }
                        }
                        // The three tasks run concurrently. Each one catches its own errors, so
                        // WhenAll waits for all of them.
                        await Task.WhenAll([PolicyAsync(), CommandsAsync(), ManagementAsync()]);
                        schedule.CompleteCycle(engine, success, networkAttempted);
                    }
                    TimeSpan delay = schedule.NextDelay(engine);
                    syncStage = RuntimeFailureStage.Clock;
                    // Cancellation during the wait ends the loop. The loop also checks the
                    // lifetime at the top of each pass.
                    try { await engine.WaitForSynchronization(delay, lifetime.Token); }
                    catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
                }
            }, () => syncStage, lifetime, failure);
            using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
            // ClearCachedData runs before each tick so that local time follows changes to the
            // system time zone. Ticks come from the one-second PeriodicTimer.
            Task clock = RuntimeFailureLoops.ClockAsync(TimeZoneInfo.ClearCachedData, () => engine.Tick(true), timer.WaitForNextTickAsync, lifetime, failure);
            // SyncAsync rethrows its error, so that error surfaces here and reaches the catch
            // blocks below. There the second Capture is dropped because a failure is already
            // recorded.
            await Task.WhenAll(serving, clock, synchronization);
            stage = RuntimeFailureStage.Update;
            // The updater finishes before the exit code is chosen, whether or not a failure
            // occurred.
            if (updater is not null) await updater.Finish();
            // A failure captured by any loop returns 1 and skips the clean-exit marker.
            if (failure.HasFailure) return 1;
            stage = RuntimeFailureStage.CleanExit;
            engine.MarkCleanExit();
            log.Info("system", "runtime.stopped", "Runtime stopped normally; no recovery requested.");
            return 0;
        }
        catch (IOException error)
        {
            failure.Capture(stage, error);
            return 2;
        }
        catch (Exception error)
        {
            // A cancellation from the stop token or the lifetime is a requested stop and is not
            // recorded, but it still returns 1.
            if (error is not OperationCanceledException || !runtimeStop.IsCancellationRequested)
                failure.Capture(stage, error);
            return 1;
        }
    }

    /// <summary>
    /// Win32 call that gives the process id of the pipe's client, which is needed to redeem a
    /// shutdown ticket.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint processId);
}
