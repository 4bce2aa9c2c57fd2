/*
 * Runs a fixed number of concurrent listen loops over pipe instances from the create callback, and
 * each loop hands its clients one at a time to serve. Created pipes are tracked in _open under its
 * lock, so Dispose can close those still waiting. Unexpected errors go to failed with their phase
 * and end that loop, which faults the task RunAsync returns.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace Bralazo.Runtime;

internal enum RuntimePipeFailurePhase { Create, Connect, Handle, Disconnect }

/// <summary>Keeps <c>instances</c> pipe instances listening; one misbehaving client never stops the others.</summary>
internal sealed class RuntimePipePool(Func<bool, NamedPipeServerStream> create, int instances) : IDisposable
{
    private readonly List<NamedPipeServerStream> _open = [];
    /// <summary>
    /// _created gives create a true argument only for the first pipe this pool makes; _disposed,
    /// set by Dispose, blocks any later creation.
    /// </summary>
    private bool _created, _disposed;

    public Task RunAsync(Func<NamedPipeServerStream, CancellationToken, Task> serve, CancellationToken token,
        Action<RuntimePipeFailurePhase, Exception> failed) =>
        Task.WhenAll(Enumerable.Range(0, instances).Select(_ => Task.Run(() => ListenAsync(serve, token, failed), token)));

    private async Task ListenAsync(Func<NamedPipeServerStream, CancellationToken, Task> serve, CancellationToken token,
        Action<RuntimePipeFailurePhase, Exception> failed)
    {
        // One instance serves connection after connection: disposing it would drop a client already queued on it.
        NamedPipeServerStream? pipe = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // A pipe is made only when none is held: on the first pass, or after Close dropped
                // one. After Dispose this throws, and the error is reported as Create.
                pipe ??= Step(RuntimePipeFailurePhase.Create, failed, () =>
                {
                    lock (_open)
                    {
                        ObjectDisposedException.ThrowIf(_disposed, this);
                        var created = create(!_created);
                        _created = true;
                        _open.Add(created);
                        return created;
                    }
                });
                // A connect IOException while not cancelled discards this instance, and the loop
                // makes a fresh one.
                try { await pipe.WaitForConnectionAsync(token); }
                catch (IOException) when (!token.IsCancellationRequested) { Close(ref pipe); continue; }
                catch (Exception error) when (error is not OperationCanceledException) { failed(RuntimePipeFailurePhase.Connect, error); throw; }
                // Client faults are swallowed unless shutdown is under way, so the same instance
                // goes on to the next client.
                try { await serve(pipe, token); }
                catch (Exception error) when (!token.IsCancellationRequested && ClientFault(error)) { }
                catch (Exception error) when (error is not OperationCanceledException) { failed(RuntimePipeFailurePhase.Handle, error); throw; }
                // Disconnect readies the instance for reuse. If it throws IOException or
                // InvalidOperationException, the instance is closed and recreated on the next
                // pass.
                try { pipe.Disconnect(); }
                catch (Exception error) when (error is IOException or InvalidOperationException) { Close(ref pipe); }
                catch (Exception error) { failed(RuntimePipeFailurePhase.Disconnect, error); throw; }
            }
        }
        finally { Close(ref pipe); }
        // Reached only once the loop exits, so a cancelled run ends as cancelled rather than
        // completed.
        token.ThrowIfCancellationRequested();
    }

    private void Close(ref NamedPipeServerStream? pipe)
    {
        if (pipe is null) return;
        lock (_open) _open.Remove(pipe);
        pipe.Dispose();
        pipe = null;
    }

    private static T Step<T>(RuntimePipeFailurePhase phase, Action<RuntimePipeFailurePhase, Exception> failed, Func<T> run)
    {
        try { return run(); }
        catch (Exception error) { failed(phase, error); throw; }
    }

    /// <summary>A client that breaks off, sends garbage or is too slow only ends its own connection.</summary>
    private static bool ClientFault(Exception error) => error is IOException or OperationCanceledException or
        InvalidDataException or JsonException or UnauthorizedAccessException or EndOfStreamException;

    /// <summary>Waits until the client has read the last reply and closed its end.</summary>
    public static async Task WaitForClientCloseAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        var buffer = new byte[1];
        // Any bytes the client sends are discarded. A zero-length read, a dropped connection or an
        // IOException ends the wait, while cancellation propagates.
        try { while (pipe.IsConnected && await pipe.ReadAsync(buffer, token) > 0) { } }
        catch (IOException) { }
    }

    public void Dispose()
    {
        lock (_open)
        {
            // Set under the creation lock, so no listener can add a pipe after this sweep.
            _disposed = true;
            foreach (var pipe in _open) pipe.Dispose();
            _open.Clear();
        }
    }
}
