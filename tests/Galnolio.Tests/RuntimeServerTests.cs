/*
 * End-to-end tests of the runtime's command protocol, sent through the harness client as the
 * console sends them. They cover login, password recovery and change, approval-gated settings
 * saves with their history and event log, repair of a damaged saved policy across a restart, the
 * anonymous time-info view, extra time, and stopping the server. Commands that change policy go
 * through ApprovedAsync, while reads and child-facing commands are sent plainly.
 */
using Bralazo.Runtime;
using Galnolio.Shared;
using KidTimeGuard.Win.Models;
using Xunit;

namespace Galnolio.Tests;

/// <summary>The standalone preview run in-process on a temp folder, driven through RuntimeClient as the console does.</summary>
public sealed class RuntimeServerTests : PreviewHarness
{
    /// <summary>
    /// Adds an allow rule for every day from 00:01 to 23:59 and saves it with approval. Tests use
    /// the 00:01 start as the marker that the rule came back.
    /// </summary>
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
        // Replies report refusals as string codes, which the tests compare directly.
        Assert.Equal("AUTH_FAILED", (await _client.LoginAsync("wrong")).Code);
        var login = await _client.LoginAsync(Password);
        Assert.True(login.Ok && login.SessionValid);
        Assert.True((await _client.SendAsync(new RuntimeRequest { Command = "status" })).SessionValid);
    }

    [Fact]
    public async Task RecoveryCodeFromRegistrationResetsThePasswordAndAChangeNeedsTheCurrentOne()
    {
        // A well-formed code that was never issued gets RECOVERY_CODE; only the code from
        // registration resets the password. After the reset, the old password can no longer
        // authorise a change, and after the change the recovered password can no longer sign in.
        Assert.Equal("RECOVERY_CODE", (await _client.RecoverPasswordAsync("AAAAA-AAAAA-AAAAA-AAAAA", "recovered-pass")).Code);
        Assert.True((await _client.RecoverPasswordAsync(_recoveryCode, "recovered-pass")).Ok);
        Assert.Equal("AUTH_FAILED", (await _client.UpdateAuthAsync(Password, "changed-pass", false, true)).Code);
        Assert.True((await _client.UpdateAuthAsync("recovered-pass", "changed-pass", false, true)).Ok);
        Assert.Equal("AUTH_FAILED", (await _client.LoginAsync("recovered-pass")).Code);
        Assert.True((await _client.LoginAsync("changed-pass")).SessionValid);
    }

    [Fact]
    public async Task SaveSettingsNeedsApprovalThenGetSettingsReturnsTheSchedule()
    {
        // Without an action approval the save is refused with APPROVAL_REQUIRED.
        var unapproved = await _client.SendAsync(new RuntimeRequest { Command = "save-settings", Draft = new SettingsDraft() });
        Assert.Equal("APPROVAL_REQUIRED", unapproved.Code);
        var saveReply = await SaveScheduleAsync();
        Assert.True(saveReply.Ok, saveReply.Error);
        var saved = (await _client.SendAsync(new RuntimeRequest { Command = "get-settings" })).Draft!;
        Assert.Equal("00:01", Assert.Single(saved.Schedules).StartTime);
    }

    [Fact]
    public async Task SaveIsListedInTheChangeHistoryAndTheActivityLog()
    {
        var saved = (await SaveScheduleAsync()).Draft!;
        var history = (await _client.SendAsync(new RuntimeRequest { Command = "get-history" })).History!;
        // The newest history entry carries the revision the save returned.
        Assert.Equal(saved.Revision, history[^1].Revision);
        Assert.Contains((await _client.SendAsync(new RuntimeRequest { Command = "get-events" })).Events!, e => e.EventName == "draft.saved");
    }

    [Fact]
    public async Task ADamagedSavedScheduleIsReportedAtStartAndAnApprovedRepairMendsIt()
    {
        // On a healthy policy, repair is refused with POLICY_NOT_DAMAGED.
        Assert.Equal("POLICY_NOT_DAMAGED", (await ApprovedAsync(new RuntimeRequest { Command = "repair-policy" })).Code);
        await SaveScheduleAsync();
        Assert.True((await ApprovedAsync(new RuntimeRequest { Command = "stop-runtime" })).Ok);
        // Waiting for exit code 0 ensures the server has stopped before the approved draft file is
        // overwritten with text that does not parse.
        Assert.Equal(0, await _run.WaitAsync(TimeSpan.FromSeconds(10)));
        File.WriteAllText(Path.Combine(_root, "ui-draft.json.approved"), "{");

        await StartAsync();
        // After the restart, the damage shows as PolicyUnavailable. An approved repair clears it,
        // and saving works again.
        Assert.True((await _client.LoginAsync(Password)).Protection!.PolicyUnavailable);
        Assert.True((await ApprovedAsync(new RuntimeRequest { Command = "repair-policy" })).Ok);
        Assert.False((await _client.SendAsync(new RuntimeRequest { Command = "status" })).Protection!.PolicyUnavailable);
        Assert.True((await SaveScheduleAsync()).Ok);
    }

    [Fact]
    public async Task TimeInfoShowsTodaysAllowedWindowOfTheSavedSchedule()
    {
        await SaveScheduleAsync();
        // An anonymous client gets time-info without the parent session, the way the child side
        // asks.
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
        // The preview refuses an emergency pause with the service-required state and a zero hold.
        Assert.Equal(("service-required", 0), (pause.State, pause.HoldRemainingSeconds));
    }

    [Fact]
    public async Task GrantedExtraTimeShowsInStatusUntilCancelled()
    {
        var granted = await ApprovedAsync(new RuntimeRequest { Command = "grant-extra-time", ExtraMinutes = 30 });
        Assert.NotNull(granted.Usage!.ExtraUntilUtc);
        // The cancel must echo ExtraUntilUtc and the revision from the grant reply, so it applies
        // only to that grant.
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
        // A second run on the folder while the first is running returns exit code 2 instead of
        // starting another server.
        Assert.Equal(2, await RuntimeServer.RunAsync(_root, false, CancellationToken.None));
        Assert.True((await ApprovedAsync(new RuntimeRequest { Command = "stop-runtime" })).Ok);
        Assert.Equal(0, await _run.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
