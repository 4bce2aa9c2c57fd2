using Bralazo.Runtime;
using Galnolio.Shared;
using KidTimeGuard.Win.Models;
using Xunit;

namespace Galnolio.Tests;

/// <summary>The standalone preview run in-process on a temp folder, driven through RuntimeClient as the console does.</summary>
public sealed class RuntimeServerTests : PreviewHarness
{
    private async Task<RuntimeReply> SaveScheduleAsync()
    {
        var draft = (await _client.SendAsync(new RuntimeRequest { Command = "get-settings" })).Draft!;
        draft.UseSchedule = true;
        draft.Schedules.Add(new ScheduleRule { Name = "낮", Days = ScheduleDays.All, StartTime = "00:01", EndTime = "23:59", Mode = ScheduleMode.Allow });
        return await ApprovedAsync(new RuntimeRequest { Command = "save-settings", Draft = draft });
    }

    [Fact]
    public async Task RegisteredPasswordSignsInAndAWrongOneIsRefused()
    {
        Assert.Equal("AUTH_FAILED", (await _client.LoginAsync("wrong")).Code);
        var login = await _client.LoginAsync(Password);
        Assert.True(login.Ok && login.SessionValid);
        Assert.True((await _client.SendAsync(new RuntimeRequest { Command = "status" })).SessionValid);
    }

    [Fact]
    public async Task SaveSettingsNeedsApprovalThenGetSettingsReturnsTheSchedule()
    {
        var unapproved = await _client.SendAsync(new RuntimeRequest { Command = "save-settings", Draft = new SettingsDraft() });
        Assert.Equal("APPROVAL_REQUIRED", unapproved.Code);
        var saveReply = await SaveScheduleAsync();
        Assert.True(saveReply.Ok, saveReply.Error);
        var saved = (await _client.SendAsync(new RuntimeRequest { Command = "get-settings" })).Draft!;
        Assert.Equal("00:01", Assert.Single(saved.Schedules).StartTime);
    }

    [Fact]
    public async Task TimeInfoShowsTodaysAllowedWindowOfTheSavedSchedule()
    {
        await SaveScheduleAsync();
        var info = (await _client.Anonymous().SendAsync(new RuntimeRequest { Command = "time-info" })).ChildTimeInfo!;
        Assert.Equal("00:01", Assert.Single(info.TodayWindows).StartLabel);
    }

    [Fact]
    public async Task TimeInfoCarriesTheSavedShortcutKeyAndEmergencyPauseIsRefusedInThePreview()
    {
        var draft = (await _client.SendAsync(new RuntimeRequest { Command = "get-settings" })).Draft!;
        draft.ShortcutKey = "F5";
        Assert.True((await ApprovedAsync(new RuntimeRequest { Command = "save-settings", Draft = draft })).Ok);
        var child = _client.Anonymous();
        Assert.Equal("F5", (await child.SendAsync(new RuntimeRequest { Command = "time-info" })).ShortcutKey);
        var pause = (await child.SendAsync(new RuntimeRequest { Command = "emergency-pause" })).EmergencyPause!;
        Assert.Equal(("service-required", 0), (pause.State, pause.HoldRemainingSeconds));
    }

    [Fact]
    public async Task GrantedExtraTimeShowsInStatusUntilCancelled()
    {
        var granted = await ApprovedAsync(new RuntimeRequest { Command = "grant-extra-time", ExtraMinutes = 30 });
        Assert.NotNull(granted.Usage!.ExtraUntilUtc);
        var cancelled = await ApprovedAsync(new RuntimeRequest
        {
            Command = "cancel-extra-time", ExpectedExtraUntilUtc = granted.Usage.ExtraUntilUtc, ExpectedExtraRevision = granted.ExtraTimeRevision
        });
        Assert.True(cancelled.Ok);
        Assert.Null(cancelled.Usage!.ExtraUntilUtc);
    }

    [Fact]
    public async Task ApprovedStopRuntimeEndsTheRun()
    {
        Assert.Equal(2, await RuntimeServer.RunAsync(_root, false, CancellationToken.None));
        Assert.True((await ApprovedAsync(new RuntimeRequest { Command = "stop-runtime" })).Ok);
        Assert.Equal(0, await _run.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
