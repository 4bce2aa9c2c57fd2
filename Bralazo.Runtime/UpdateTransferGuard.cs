/*
 * Runs a transfer under a linked token that is cancelled by the caller's stop token, by a failed
 * authorization poll, or when the transfer ends; finally waits for the observer so it never
 * outlives Run.
 */
namespace Bralazo.Runtime;

public static class UpdateTransferGuard
{
    public static async Task Run(Func<bool> authorized, Func<CancellationToken, Task> transfer,
        CancellationToken stop, TimeSpan? pollInterval = null)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var observing = ObserveAsync();
        try
        {
            // ObserveAsync runs synchronously up to its first await, so a failed first
            // authorization check has already cancelled the token and this throws before the
            // transfer starts.
            lifetime.Token.ThrowIfCancellationRequested();
            await transfer(lifetime.Token);
        }
        finally
        {
            lifetime.Cancel();
            await observing;
        }

        async Task ObserveAsync()
        {
            try
            {
                while (!lifetime.IsCancellationRequested)
                {
                    // If authorized() throws, the bare catch cancels the token and the exception
                    // surfaces through the await in finally.
                    if (!authorized()) { lifetime.Cancel(); return; }
                    await Task.Delay(pollInterval ?? TimeSpan.FromMilliseconds(250), lifetime.Token);
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch { lifetime.Cancel(); throw; }
        }
    }
}
