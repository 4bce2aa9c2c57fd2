/*
 * Runs the runtime's long-lived loops so that the first unexpected failure is recorded once and
 * then stops the whole runtime. RuntimeFailureState keeps only the first captured failure and
 * hands it to a write callback. The sync, serve and clock wrappers each capture an error with the
 * stage they were in, then cancel the shared lifetime source so the sibling loops stop as well.
 * Cancellation that comes from that lifetime counts as a normal stop and is not recorded.
 * InitialPolicyAsync limits one first attempt with a deadline and runs its completion callback
 * however the attempt ends.
 */
using KidTimeGuard.Win.Services;

namespace Bralazo.Runtime;

internal sealed class RuntimeFailureState(Action<RuntimeFailureDetail> write)
{
    /// <summary>
    /// Set at most once, by the compare-exchange in Capture, and read through Volatile so other
    /// threads see it.
    /// </summary>
    private RuntimeFailureDetail? _first;
    internal bool HasFailure => Volatile.Read(ref _first) is not null;

    internal void Capture(RuntimeFailureStage stage, Exception error)
    {
        RuntimeFailureDetail detail = RuntimeFailureDetail.Capture(stage, error);
        // Only the caller that replaces null with its detail goes on to write it. Later failures
        // from any thread are dropped, so the log keeps the first error and not the errors that
        // follow from it.
        if (Interlocked.CompareExchange(ref _first, detail, null) is not null) return;
        // A throwing writer is swallowed, so Capture never throws from inside the catch blocks
        // that call it.
        try { write(detail); } catch (Exception) { }
    }
}

internal static class RuntimeFailureLoops
{
    internal static async Task InitialPolicyAsync(
        Func<CancellationToken, Task> run, Action complete, CancellationToken stop,
        TimeSpan? timeout = null)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // The default deadline is ten seconds. The linked source also cancels whenever stop does.
        deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(10));
        try
        {
            // WaitAsync ends the wait at the deadline even if run ignores its token. The task from
            // run is then left running.
            await run(deadline.Token).WaitAsync(deadline.Token);
        }
        finally { complete(); }
    }

    internal static async Task SyncAsync(
        Func<Task> run, Func<RuntimeFailureStage> readStage,
        CancellationTokenSource lifetime, RuntimeFailureState failure)
    {
        try
        {
            await run();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error)
        {
            failure.Capture(readStage(), error);
            // Cancel runs registered callbacks, which can throw. Such an error is ignored so that
            // the original error is the one rethrown.
            try { lifetime.Cancel(); } catch (Exception) { }
            // Unlike ServeAsync and ClockAsync, this rethrows, so whoever awaits this task sees it
            // fault.
            throw;
        }
    }

    internal static async Task ServeAsync(
        Func<CancellationToken, Task> run, CancellationTokenSource lifetime, RuntimeFailureState failure)
    {
        try { await run(lifetime.Token); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error)
        {
            failure.Capture(RuntimeFailureStage.Pipe, error);
            lifetime.Cancel();
        }
    }

    internal static async Task ClockAsync(
        Action refreshTimeZone, Action tick,
        Func<CancellationToken, ValueTask<bool>> wait,
        CancellationTokenSource lifetime, RuntimeFailureState failure)
    {
        // stage tracks the step in progress, so a thrown error is recorded with the step that
        // raised it.
        RuntimeFailureStage stage = RuntimeFailureStage.TimeZone;
        try
        {
            while (true)
            {
                stage = RuntimeFailureStage.TimeZone;
                refreshTimeZone();
                stage = RuntimeFailureStage.Tick;
                // After the lifetime is cancelled the tick is skipped. The time zone is still
                // refreshed, and wait then ends the loop.
                if (!lifetime.IsCancellationRequested) tick();
                stage = RuntimeFailureStage.Timer;
                // A false result from wait ends the loop without recording a failure.
                if (!await wait(lifetime.Token)) break;
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error)
        {
            failure.Capture(stage, error);
            lifetime.Cancel();
        }
    }
}
