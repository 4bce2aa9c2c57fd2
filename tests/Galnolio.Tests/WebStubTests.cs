/*
 * Integration tests against a separately started web stub server, whose address, parent address
 * and enrollment code come from environment variables. The tests are skipped when the server
 * variable is unset. Each test enrolls the preview's device, saves the connection with approval,
 * and uses a second HttpClient at the parent address to read device state or push schedules. A
 * sync is started with sync-now and then polled through status.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Bralazo.Runtime;
using Galnolio.Shared;
using KidTimeGuard.Win.Models;
using Xunit;

namespace Galnolio.Tests;

/// <summary>Runs only where the Galnolio web stand-in (stubs/GalnolioWebStub) is up and trusted: .ci/run starts it
/// on 127.0.0.1 and exports its address, code and SSL_CERT_FILE.</summary>
public sealed class WebStubFactAttribute : FactAttribute
{
    /// <summary>
    /// Setting Skip in the constructor marks every test with this attribute as skipped when the
    /// server address is missing.
    /// </summary>
    public WebStubFactAttribute() { if (WebStubTests.Server is null) Skip = "web stand-in not running (bash .ci/run starts it)"; }
}

/// <summary>The web connection jobs: the product's ServerConnector against the stand-in, and the preview run
/// in-process on a temp folder, driven through RuntimeClient as the console does.</summary>
public sealed class WebStubTests : PreviewHarness
{
    internal static readonly string? Server = Environment.GetEnvironmentVariable("GALNOLIO_WEBSTUB_SERVER");
    private static readonly string Parent = Environment.GetEnvironmentVariable("GALNOLIO_WEBSTUB_PARENT") ?? "";
    private static readonly string Code = Environment.GetEnvironmentVariable("GALNOLIO_WEBSTUB_CODE") ?? "";
    /// <summary>
    /// Falls back to a localhost address because a Uri cannot be built from an empty string.
    /// </summary>
    private readonly HttpClient _parent = new() { BaseAddress = new Uri(Parent == "" ? "http://127.0.0.1/" : Parent) };

    private async Task<ServerConnection> EnrollAsync()
    {
        // Enrolls with the configured code, then stores the connection through an approved
        // save-server-connection.
        var connection = await new ServerConnector().EnrollAsync(Server!, Code, "아이 PC");
        Assert.True((await ApprovedAsync(new RuntimeRequest { Command = "save-server-connection", ServerConnection = connection })).Ok);
        return connection;
    }

    private async Task<RuntimeReply> SaveSettingsAsync(Action<SettingsDraft> change)
    {
        var draft = (await _client.SendAsync(new RuntimeRequest { Command = "get-settings" })).Draft!;
        change(draft);
        var saved = await ApprovedAsync(new RuntimeRequest { Command = "save-settings", Draft = draft });
        Assert.True(saved.Ok, saved.Error);
        return saved;
    }

    private async Task<RuntimeReply> SyncUntilAsync(Func<WebSyncStatus, bool> done)
    {
        await _client.SendAsync(new RuntimeRequest { Command = "sync-now" });
        for (int attempt = 0; ; attempt++)
        {
            var status = await _client.SendAsync(new RuntimeRequest { Command = "status" });
            // Polls up to 101 times, 100 ms apart, and returns the last status even if the
            // condition never holds, so the caller's asserts report the mismatch.
            if (done(status.WebSync!) || attempt == 100) return status;
            await Task.Delay(100);
        }
    }

    /// What the stand-in keeps of the PC's last schedule-sync report.
    private async Task<JsonElement> ReportedAsync(string deviceId)
    {
        // The parent root lists the devices as an array. Single picks the enrolled one and throws
        // unless exactly one matches, and its state holds the last sync report.
        var devices = await _parent.GetFromJsonAsync<JsonElement>("");
        return devices.EnumerateArray().Single(device => device.GetProperty("id").GetString() == deviceId).GetProperty("state");
    }

    [WebStubFact]
    public async Task EnrollSavesTheConnectionShowsItAndForgetsIt()
    {
        // A well-formed but unknown code fails with an IOException whose message is the
        // user-facing text.
        var refused = await Assert.ThrowsAnyAsync<IOException>(() => new ServerConnector().EnrollAsync(Server!, "FFFFF-FFFFF-FFFFF-FFFFF", "아이 PC"));
        Assert.Equal("등록 코드가 올바르지 않거나 만료되었습니다. 새 코드를 발급해 주세요.", refused.Message);

        var connection = await EnrollAsync();

        Assert.Equal(connection, (await _client.SendAsync(new RuntimeRequest { Command = "get-server-connection" })).ServerConnection);
        Assert.True((await ApprovedAsync(new RuntimeRequest { Command = "forget-server-connection" })).Ok);
        Assert.Null((await _client.SendAsync(new RuntimeRequest { Command = "get-server-connection" })).ServerConnection);
    }

    [WebStubFact]
    public async Task CheckRefreshesTheSavedConnectionAndAnUnknownTokenIsRefused()
    {
        var connection = await EnrollAsync();

        // The check runs with a blank ServerVersion. Saving its result restores the enrolled
        // version and sets LastCheckedAt.
        var checkedConnection = await new ServerConnector().CheckAsync(connection with { ServerVersion = "" });
        var saved = await ApprovedAsync(new RuntimeRequest { Command = "save-server-connection", ServerConnection = checkedConnection });

        Assert.Equal(connection.ServerVersion, saved.ServerConnection!.ServerVersion);
        Assert.NotNull(saved.ServerConnection.LastCheckedAt);
        // A 43-character token the server never issued is refused with the device-authentication
        // message.
        var refused = await Assert.ThrowsAnyAsync<IOException>(() => new ServerConnector().CheckAsync(connection with { DeviceToken = new string('x', 43) }));
        Assert.Equal("서버에서 장치 인증을 거부했습니다. 웹에서 연결 상태를 확인해 주세요.", refused.Message);
    }

    [WebStubFact]
    public async Task WebScheduleIsAppliedOnSyncAndAnOldBaseIsRefusedAsConflict()
    {
        var connection = await EnrollAsync();
        var draft = (await SaveSettingsAsync(draft => draft.WebScheduleEnabled = true)).Draft!;
        // Waits for the status text saying the device is connected and waiting for a web schedule
        // to be registered.
        await SyncUntilAsync(sync => sync.State == "연결됨 · 웹 시간표 등록 대기");
        var rule = new ScheduleRule { Name = "웹", Days = ScheduleDays.All, StartTime = "06:10", EndTime = "20:50", Mode = ScheduleMode.Allow };
        // The parent pushes a schedule built from the current local draft with a 06:10–20:50 rule,
        // and the reply gives the version to wait for.
        var set = await _parent.PutAsJsonAsync($"devices/{connection.DeviceId}/schedule", WebSchedule.From(draft) with { UseSchedule = true, Schedules = [rule] }, WebSchedule.TransportJson);
        var policy = (await set.Content.ReadFromJsonAsync<RemoteSchedule>(WebSchedule.Json))!;

        var status = await SyncUntilAsync(sync => sync.AppliedVersion == policy.Version);

        Assert.Equal(new WebSyncStatus(true, "웹 시간표 적용 완료", status.WebSync!.LastSuccess, policy.Version, status.WebSync.LocalRevision), status.WebSync);
        var info = (await _client.Anonymous().SendAsync(new RuntimeRequest { Command = "time-info" })).ChildTimeInfo!;
        Assert.Equal("06:10", Assert.Single(info.TodayWindows).StartLabel);
        Assert.Equal("웹 시간표가 반영되어 있어요", info.ServerState);

        // Waits until the stub has recorded the applied version. The next push still uses the
        // earlier draft, so it is stale, yet the stub accepts it with a success code.
        for (int attempt = 0; (await ReportedAsync(connection.DeviceId)).GetProperty("appliedVersion").GetInt64() != policy.Version && attempt < 100; attempt++) await Task.Delay(100);
        var stale = WebSchedule.From(draft) with { UseSchedule = true, Schedules = [rule with { StartTime = "08:00" }] };
        Assert.True((await _parent.PutAsJsonAsync($"devices/{connection.DeviceId}/schedule", stale, WebSchedule.TransportJson)).IsSuccessStatusCode);
        // The local edit renames the first rule, so the next sync has local and web changes on
        // different bases.
        await SaveSettingsAsync(draft => draft.Schedules[0] = draft.Schedules[0] with { Name = "PC" });

        status = await SyncUntilAsync(sync => sync.State.StartsWith("변경 충돌"));

        Assert.Equal("변경 충돌 · 웹에서 현재 PC 시간표를 확인한 뒤 다시 저장해 주세요.", status.WebSync!.State);
        // The conflict keeps the earlier web version in force, so the window still starts at 06:10
        // and not at the stale push's 08:00.
        Assert.Equal(policy.Version, status.WebSync.AppliedVersion);
        info = (await _client.Anonymous().SendAsync(new RuntimeRequest { Command = "time-info" })).ChildTimeInfo!;
        Assert.Equal("06:10", Assert.Single(info.TodayWindows).StartLabel);
    }
}
