/*
 * Tests of shared client code: schedule sync against a scripted HTTP handler, classification of
 * shutdown delivery evidence, the JSON names of enums, and the host-verification diagnostic.
 */
using System.Net;
using System.Text.Json;
using Galnolio.Shared;
using KidTimeGuard.Win.Models;
using Xunit;

namespace Galnolio.Tests;

public class SharedTests
{
    /// <summary>
    /// Records every request and answers 200 with the body the callback builds, so a test can
    /// inspect the headers that were sent.
    /// </summary>
    private sealed class ScriptedServer(Func<HttpRequestMessage, string> answer) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request)) });
        }
    }

    [Fact]
    public async Task ScheduleSyncReusesCachedPolicyWhenServerMarksItUnchanged()
    {
        var connection = new ServerConnection("https://127.0.0.1:8443/", Guid.NewGuid().ToString("D"), new string('a', 43), null, "1.0");
        var policy = new RemoteSchedule(3, 2, "base", new WebSchedule(1, true, "00:00", [], []), "cred");
        var json = JsonSerializer.Serialize(policy, WebSchedule.TransportJson);
        // The hash is the lowercase hex SHA-256 of the UTF-8 policy JSON exactly as serialised
        // with TransportJson.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
        int call = 0;
        // The first call returns the full policy; later calls omit it and set policyUnchanged with
        // the same hash.
        var server = new ScriptedServer(_ => call++ == 0
            ? $$"""{"deviceId":"{{connection.DeviceId}}","serverVersion":"1.0","policy":{{json}},"policyHash":"{{hash}}"}"""
            : $$"""{"deviceId":"{{connection.DeviceId}}","serverVersion":"1.0","policyHash":"{{hash}}","policyUnchanged":true}""");
        var connector = new ServerConnector(new HttpClient(server));
        var report = new ScheduleSyncReport(true, 2, "base", new WebSchedule(1, true, "00:00", [], []), 0, "", 0, "", "UTC", false, false);

        var first = await connector.SyncAsync(new ScheduleSyncSnapshot(connection, report));
        var second = await connector.SyncAsync(new ScheduleSyncSnapshot(connection, report));

        Assert.Equal(3, first.Policy.Version);
        Assert.Equal(json, JsonSerializer.Serialize(second.Policy, WebSchedule.TransportJson));
        // The first request carries no known-policy header. The second sends the cached hash, and
        // the connector returns the cached policy, which serialises to the same JSON.
        Assert.False(server.Requests[0].Headers.Contains("X-Galnolio-Policy-Known"));
        Assert.Equal(hash, server.Requests[1].Headers.GetValues("X-Galnolio-Policy-Known").Single());
    }

    [Fact]
    public void ShutdownDeliveryClassifiesEvidenceIntoTheMergedStates()
    {
        // Delivery confirmed gives RequestDelivered. A "requesting" status without confirmation
        // gives RequestedNotConfirmedByConsole, a "failed" status gives Failed, and no request at
        // all gives None.
        Assert.Equal(ShutdownDeliveryState.RequestDelivered, ShutdownDeliveryPresentation.Classify(true, true, "", ""));
        Assert.Equal(ShutdownDeliveryState.RequestedNotConfirmedByConsole, ShutdownDeliveryPresentation.Classify(true, false, "requesting", ""));
        Assert.Equal(ShutdownDeliveryState.Failed, ShutdownDeliveryPresentation.Classify(true, false, "", "failed"));
        Assert.Equal(ShutdownDeliveryState.None, ShutdownDeliveryPresentation.Classify(false, false, "", ""));
        // The JSON names differ from the member names, so renaming Sent or AllowOnly must keep
        // "delivery_attempted_final" and "Whitelist" on the wire.
        Assert.Equal("\"delivery_attempted_final\"", JsonSerializer.Serialize(ShutdownDeliveryState.Sent));
        Assert.Equal("\"Whitelist\"", JsonSerializer.Serialize(ScheduleMode.AllowOnly));
    }

    [Fact]
    public void HostVerificationWritesTheHostAndNamesNoWinFormsWhereNoneIsLoaded()
    {
        var output = Path.Combine(Directory.CreateTempSubdirectory("galnolio-").FullName, "host.json");
        // The first run writes host.json, exits 0 and records the app string, with sharedWinForms
        // null. A second run against the same output path exits 1.
        Assert.True(RuntimeDiagnostics.TryRun(["--verify-host", output], out var exit));
        using var host = JsonDocument.Parse(File.ReadAllText(output));
        Assert.Equal((0, "1.11.1"), (exit, host.RootElement.GetProperty("app").GetString()));
        Assert.Equal(JsonValueKind.Null, host.RootElement.GetProperty("sharedWinForms").ValueKind);
        Assert.True(RuntimeDiagnostics.TryRun(["--verify-host", output], out exit));
        Assert.Equal(1, exit);
    }
}
