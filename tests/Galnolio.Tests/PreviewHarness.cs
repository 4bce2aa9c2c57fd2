/*
 * Runs the runtime server in-process on a fresh temp folder for each test and registers a parent
 * password during xUnit initialisation. It also offers helpers to restart the server and to send
 * commands that need a one-off action approval. InitializeAsync must run first: it creates the
 * client, requires the first status to ask for setup, then registers the password and keeps the
 * recovery code. DisposeAsync cancels the shared token, awaits the server task and deletes the
 * folder.
 */
using Bralazo.Runtime;
using Galnolio.Shared;
using Xunit;

namespace Galnolio.Tests;

/// <summary>The standalone preview run in-process on a temp folder with a registered parent password, driven
/// through RuntimeClient as the console does.</summary>
public abstract class PreviewHarness : IAsyncLifetime
{
    protected const string Password = "parent-pass";
    protected readonly string _root = Directory.CreateTempSubdirectory("galnolio-preview-").FullName;
    protected readonly CancellationTokenSource _stop = new();
    protected Task<int> _run = Task.FromResult(0);
    protected RuntimeClient _client = null!;
    protected string _recoveryCode = null!;

    public async Task InitializeAsync()
    {
        _client = new RuntimeClient(_root);
        Assert.True((await StartAsync()).RequiresSetup);
        var registered = await _client.UpdateAuthAsync(null, Password, false, true);
        Assert.True(registered.Ok);
        _recoveryCode = registered.RecoveryCode!;
    }

    /// <summary>Starts the preview on the folder and returns its first status once it answers.</summary>
    protected async Task<RuntimeReply> StartAsync()
    {
        // The task is stored in _run so DisposeAsync, and tests that stop the server, can await
        // its exit code.
        _run = Task.Run(() => RuntimeServer.RunAsync(_root, false, _stop.Token));
        for (int attempt = 0; ; attempt++)
        {
            // Retries while the server is still coming up, with 100 ms pauses for up to about five
            // seconds. Once attempt reaches 50, or the server task has already ended, the
            // exception escapes to the test.
            try { return await _client.ReadStartupStatusAsync(); }
            catch (Exception) when (attempt < 50 && !_run.IsCompleted) { await Task.Delay(100); }
        }
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        await _run;
        Directory.Delete(_root, true);
    }

    protected async Task<RuntimeReply> ApprovedAsync(RuntimeRequest request)
    {
        // Sends the password to get an approval for this one command. The reply's token becomes
        // the client session, and the approval is attached before the real request goes out.
        var approval = await _client.SendAsync(new RuntimeRequest { Command = "authorize-action", Password = Password, Action = request.Command });
        _client.Token = approval.Token;
        _client.ApproveAction(request.Command, approval.ActionApproval!);
        return await _client.SendAsync(request);
    }
}
