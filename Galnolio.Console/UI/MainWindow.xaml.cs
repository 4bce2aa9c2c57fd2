/*
 * Drives a background management service through RuntimeClient requests and shows its replies in a
 * parent-facing WPF window. A one-second timer refreshes the clock and polls "status" every third
 * tick. Each reply goes through ShowRuntimeStatus, which keeps the last good reply, records
 * recovery and shutdown-history flags, sets texts and buttons, and may start a "time-info" query.
 * Changing actions check readiness, confirm, get parent authorization through AuthWindow, check
 * again, send the request and show the returned status. Generation counters and token comparisons
 * drop async replies that outlive the session or presentation they began under.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Galnolio.Platform;
using Galnolio.Shared;
using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Models;
using KidTimeGuard.Win.Services;
using KidTimeGuard.Win.Storage;
using Microsoft.Win32;

namespace KidTimeGuard.Win.UI;

public partial class MainWindow
{
    /// <summary>
    /// Routed command whose parameter is a section key ("home", "web" or "parent").
    /// OnNavigateSection turns that key into a check on the matching navigation button.
    /// </summary>
    public static readonly RoutedUICommand NavigateSectionCommand = new(
        "페이지 열기", nameof(NavigateSectionCommand), typeof(MainWindow));

    /// <summary>
    /// Sequence number for time-info queries. RefreshAppliedTime takes the next value and shows its
    /// reply only if the counter is still equal. Any later bump makes older replies stale, whether
    /// it comes from a new query or from a recovery, shutdown-history or session change. Example: a
    /// query takes 7, a status with required recovery bumps the counter to 8, and the reply for 7
    /// is dropped.
    /// </summary>
    private long _appliedQueryGeneration = 0;
    /// <summary>
    /// Check time of the last successful time-info reply. It is kept across failures so the
    /// unknown-state text can say when data was last confirmed.
    /// </summary>
    private DateTimeOffset? _appliedTimeCheckedAt;
    /// <summary>
    /// The open child time window, or null. At most one is kept, and its Closed handler resets this
    /// field.
    /// </summary>
    private PublicTimeWindow? _childTimeWindow;
    /// <summary>
    /// Latest recovery snapshot with Required set, taken only from session-valid replies. It is
    /// cleared on lock, on disconnect or on an invalid session.
    /// </summary>
    private ControlRecoverySnapshot? _controlRecovery;
    /// <summary>
    /// Whether recovery was last seen as required. Unlike _controlRecovery, it is not cleared on
    /// lock, disconnect or an expired session. The recovery card therefore keeps showing a
    /// last-known warning until a valid reply says otherwise.
    /// </summary>
    private bool _controlRecoveryRequired;
    /// <summary>
    /// Set for the whole repair so the repair button stays disabled and a second repair call
    /// returns false.
    /// </summary>
    private bool _repairingControlState;
    /// <summary>
    /// True while the parent view is hidden and its token revoked. Polling, time-info and status
    /// presentation all stop until ReactivateParentWithAuthentication verifies a new session.
    /// </summary>
    private bool _parentViewLocked;
    /// <summary>
    /// Shutdown-history uncertainty from the last session-valid reply. It drives the restrictions
    /// notice, disables some shutdown and extra-time buttons, and suppresses time-info queries.
    /// </summary>
    private bool _shutdownHistoryUncertain;
    /// <summary>
    /// Enrollment data from the service. Null means this PC is not enrolled, which switches the web
    /// pages to their enrollment layout.
    /// </summary>
    private ServerConnection? _serverConnection;
    /// <summary>
    /// Serializes enroll, check and forget, so a local refresh does not overwrite a server
    /// operation in progress.
    /// </summary>
    private bool _serverBusy;
    /// <summary>
    /// Id and observed ticks of the pending usage confirmation the inputs were seeded from. Both
    /// are sent back unchanged with confirm-usage. A null id means no confirmation panel is in use.
    /// </summary>
    private string? _usageConfirmationId;
    private long _usageObservedTicks;
    /// <summary>
    /// True only when a session-valid reply asks for usage confirmation and carries a usage
    /// summary.
    /// </summary>
    private bool _usageAccountingAvailable;
    /// <summary>
    /// Set while code writes the usage inputs, so OnUsageConfirmationInputChanged ignores those
    /// edits.
    /// </summary>
    private bool _updatingUsageInput;
    private bool _confirmingUsage;
    private readonly MainViewModel _viewModel;
    private readonly PathProvider _paths;
    private readonly ThemeController _theme;
    private readonly RuntimeClient _client;
    /// <summary>
    /// Prevents overlapping status polls. A tick that arrives while a poll is awaiting is skipped.
    /// </summary>
    private bool _checkingRuntime;
    /// <summary>
    /// True while an AuthWindow is modal. Polls are skipped, and in-flight poll results are
    /// discarded during this time.
    /// </summary>
    private bool _authDialogOpen;
    /// <summary>
    /// Set just before closing after the runtime was stopped or the service was managed. The Closed
    /// handler then skips logout, and OnClosing skips the unsaved-changes prompt.
    /// </summary>
    private bool _closingAfterStop;
    /// <summary>
    /// Set by the Closed handler. Late async callbacks check it before touching controls.
    /// </summary>
    private bool _closed;
    private bool _serviceSetupBusy;
    /// <summary>
    /// Tick counter used to poll status on every third timer tick.
    /// </summary>
    private int _ticks;
    /// <summary>
    /// Stays false until the picker is filled in the constructor, so the SelectionChanged raised by
    /// that setup is not treated as a user choice.
    /// </summary>
    private bool _themeReady;
    /// <summary>
    /// Last reply with Ok set. It is null while locked, during authentication or after a failed
    /// poll. All readiness checks read it.
    /// </summary>
    private RuntimeReply? _lastRuntimeStatus;
    /// <summary>
    /// Sequence number for status presentation. RefreshRuntime captures it before awaiting. Any
    /// ShowRuntimeStatus, failure or authentication in between increments it, so the older poll
    /// result is not shown over newer state.
    /// </summary>
    private long _runtimePresentationGeneration;

    /// <summary>
    /// Queries the service's applied time through the anonymous client, with a 1500 timeout
    /// argument. The result is shown only if the window is still open and unlocked and no newer
    /// generation has started. The listed I/O, cancellation, access and parsing failures show the
    /// unknown state under the same checks; other exception types are not caught here.
    /// </summary>
    private async void RefreshAppliedTime()
    {
        var generation = ++_appliedQueryGeneration;
        try
        {
            var reply = await _client.Anonymous().SendAsync(
                new RuntimeRequest { Command = "time-info" }, 1500);
            // Both window flags and the generation must still match, so a reply from before a lock
            // or a newer query is dropped.
            if (!_closed && !_parentViewLocked && generation == _appliedQueryGeneration)
                PresentAppliedTimeInfo(reply.Ok ? reply.ChildTimeInfo : null);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or UnauthorizedAccessException
            or InvalidDataException or JsonException)
        {
            if (!_closed && !_parentViewLocked && generation == _appliedQueryGeneration)
                PresentAppliedTimeInfo(null);
        }
    }

    /// <summary>
    /// Shows the service's applied time state on the home page. A null info means the state is
    /// unknown: the logical day is cleared and fallback texts mention the last good check time, if
    /// one was recorded. Otherwise it stores the check time and hides the logical day during the
    /// two clock-check states. State, remaining time, next change and detail are formatted through
    /// TimeInfoPresentation.
    /// </summary>
    internal void PresentAppliedTimeInfo(ChildTimeInfo? info)
    {
        if (info is null)
        {
            _viewModel.PresentAppliedLogicalDay(null);
            HomeUsageStateText.Text = "현재 사용 상태 확인 필요";
            HomeDeadlineText.Text = "관리 서비스의 현재 종료 예정을 읽지 못했습니다.";
            // When a last good check exists, the detail ends with that time in the last reply's
            // time context. When none exists, it says no good reply has been received yet.
            HomeControlDetailText.Text = "기존 제한은 계속 적용될 수 있습니다. "
                + (_appliedTimeCheckedAt is { } checkedAt
                    ? "마지막 정상 확인: "
                        + ServiceTimePresentation.Format(checkedAt, _lastRuntimeStatus?.TimeContext, "MM.dd HH:mm:ss")
                        + " · 이후 정보는 확인되지 않았습니다."
                    : "아직 정상 응답을 받지 못했습니다.");
            return;
        }
        // Recorded before presenting, so a later failed query can still cite this check.
        _appliedTimeCheckedAt = info.CheckedAtUtc;
        _viewModel.PresentAppliedLogicalDay(info.State is "clock-confirmation" or "remote-clock-check"
            ? null : info.LogicalDay);
        var presentation = TimeInfoPresentation.From(info);
        HomeUsageStateText.Text = presentation.State;
        HomeDeadlineText.Text = presentation.Remaining + "\n" + presentation.Next;
        // The unsaved-draft note is added because this reply describes the service's applied copy,
        // not the edits in this window.
        HomeControlDetailText.Text = presentation.Detail
            + "\n관리 서비스 적용본 · 확인 "
            + ServiceTimePresentation.Format(info.CheckedAtUtc, _lastRuntimeStatus?.TimeContext, "MM.dd HH:mm:ss")
            + (_viewModel.HasUnsavedChanges ? " · 이 창의 저장하지 않은 편집 내용은 포함하지 않습니다." : "");
    }

    /// <summary>
    /// Cancels all extra time. It runs only when the button is enabled, the last status knows both
    /// the extra deadline and its revision, and the readiness presentation allows cancellation. The
    /// request is built from those values before any dialog. It therefore names exactly the
    /// deadline and revision shown in the confirmation, even if status changes meanwhile.
    /// </summary>
    private void OnCancelAllExtraTime(object sender, RoutedEventArgs args)
    {
        if (!CancelAllExtraButton.IsEnabled
            || _lastRuntimeStatus?.Usage?.ExtraUntilUtc is not { } expectedUntil
            || _lastRuntimeStatus.ExtraTimeRevision is not { } revision
            || !PresentExtraTimeReadiness(_lastRuntimeStatus).CanCancel) return;
        var request = ExtraCancellationRequest(expectedUntil, revision);
        if (!ThemedDialog.ConfirmAction(this, _theme, "추가 허용을 모두 취소할까요?",
            "현재 추가 허용 마감: "
                + ServiceTimePresentation.Format(expectedUntil, _lastRuntimeStatus?.TimeContext, "yyyy.MM.dd HH:mm:ss")
                + "\n\nPC와 웹에서 더 준 시간을 모두 회수합니다. 시간표와 하루 사용 한도는 유지하며 "
                + "기존 제한을 바로 다시 적용합니다. 현재 차단 시간이면 종료 경고가 시작되거나 PC가 종료될 수 있습니다. "
                + "별도의 웹 종료 요청은 취소하지 않습니다.",
            "확인 후 부모 승인")) return;
        // AuthorizeAction re-reads status through ShowRuntimeStatus, so readiness is checked again
        // afterwards against the fresh reply.
        if (!AuthorizeAction(request.Command))
            return;
        if (!PresentExtraTimeReadiness(_lastRuntimeStatus).CanCancel) return;
        try
        {
            ShowRuntimeStatus(_client.Require(request));
            ExtraGrantFeedbackText.Text = "추가 허용을 모두 취소했습니다. 저장된 시간표와 하루 사용 한도를 다시 적용합니다.";
        }
        catch (IOException exception)
        {
            // After a failed request the outcome is unknown, so the message is shown and a new
            // poll starts to learn the current state.
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
            RefreshRuntime();
        }
    }

    /// <summary>
    /// Builds the cancel request with the expected extra deadline and revision, so the service
    /// receives the exact state the parent confirmed.
    /// </summary>
    internal static RuntimeRequest ExtraCancellationRequest(DateTimeOffset expectedUntil, long expectedRevision)
    {
        return new RuntimeRequest
        {
            Command = "cancel-extra-time",
            ExpectedExtraUntilUtc = expectedUntil,
            ExpectedExtraRevision = expectedRevision
        };
    }

    /// <summary>
    /// Opens the child time window, or brings the existing one forward. The child gets the
    /// anonymous client and a callback that reopens this window only after parent authentication.
    /// </summary>
    private void OnOpenChildTime(object sender, RoutedEventArgs args)
    {
        if (_childTimeWindow is not null) { _childTimeWindow.Activate(); return; }
        var publicClient = _client.Anonymous();
        var child = new PublicTimeWindow(publicClient, () => ReactivateParentWithAuthentication());
        _childTimeWindow = child;
        child.SourceInitialized += (_, _) => _theme.UpdateFrame(child);
        // Resetting the field lets the next click create a fresh window.
        child.Closed += (_, _) => _childTimeWindow = null;
        // Locking before showing hides this window and revokes the parent session while the child
        // window is on screen.
        LockParentView();
        child.Show();
    }

    /// <summary>
    /// Records recovery state from a reply, capturing the shutdown-history flags first. An invalid
    /// session drops the snapshot but leaves _controlRecoveryRequired at its last known value.
    /// Feedback is cleared when recovery becomes required or its id changes, so an earlier result
    /// message never describes a new recovery. The applied-time generation is bumped while recovery
    /// is required and whenever the flag flips, discarding time-info replies started under the old
    /// state.
    /// </summary>
    private void CaptureControlRecovery(RuntimeReply status)
    {
        CaptureRecoveryRestrictions(status);
        if (!status.SessionValid) { _controlRecovery = null; return; }
        var wasRequired = _controlRecoveryRequired;
        var previousRecoveryId = _controlRecovery?.RecoveryId;
        _controlRecovery = status.ControlRecovery is { Required: true } recovery ? recovery : null;
        _controlRecoveryRequired = _controlRecovery is not null;
        if (_controlRecoveryRequired && (!wasRequired || previousRecoveryId != _controlRecovery!.RecoveryId)) SetControlRecoveryFeedback("");
        if (_controlRecoveryRequired || wasRequired != _controlRecoveryRequired) _appliedQueryGeneration++;
    }

    /// <summary>
    /// Shows or hides the recovery card. While recovery is required, it overwrites the home,
    /// shutdown, boot and banner texts and disables the extra-time, shutdown, boot, clock and usage
    /// buttons. ShowRuntimeStatus calls this after its general presentation, so these texts and
    /// disabled states win. The early return covers a card element that does not exist yet.
    /// </summary>
    private void PresentControlRecovery(RuntimeReply? status)
    {
        if (ControlRecoveryCard is null) return;
        PresentRecoveryRestrictions(status);
        ControlRecoveryCard.Visibility = _controlRecoveryRequired ? Visibility.Visible : Visibility.Collapsed;
        // The repair button needs no repair in progress, an Ok session-valid reply, and a snapshot
        // that is both required and repairable.
        RepairControlStateButton.IsEnabled = !_repairingControlState && status?.Ok == true && status.SessionValid
            && _controlRecovery is { Required: true, CanRepair: true };
        if (!_controlRecoveryRequired) return;
        // Known means the current reply is Ok, session-valid and has a snapshot. Otherwise the
        // text describes only the last check.
        var known = status?.Ok == true && status.SessionValid && _controlRecovery is not null;
        // Store codes map to labels, and any unknown code becomes the generic control-record
        // label. Distinct keeps that label only once. Example: ["usage", "x", "y"] yields two
        // labels joined by " · ".
        var store = known
            ? string.Join(" · ", _controlRecovery!.Stores.Select(code => code switch
            {
                "boot-session" => "부팅 기록",
                "shutdown-control" => "실제 종료 승인 기록",
                "repair-transaction" => "중단된 복구 기록",
                "event-outbox" => "활동 전송 기록",
                "parent-change" => "웹 비밀번호 변경 수신 기록",
                "manual-update" => "웹 업데이트 수신 기록",
                "runtime-state" => "화면 시연 기록",
                "remote-shutdown" => "웹 종료 수신 기록",
                "usage" => "사용 기록",
                "emergency-pause" => "긴급 보류 기록",
                _ => "종료 제어 기록"
            }).Distinct())
            : "현재 상태 확인 필요";
        ControlRecoveryDetailText.Text = known
            ? store + "을 확인하지 못했습니다. 부모 인증은 가능하지만 종료 제어·추가 허용·자동 업데이트를 "
              + "정상 작동 중으로 판단하지 마세요. 아래에서 복구 내용을 확인하고 새로 승인해 주세요."
            : "마지막 확인 때 종료 제어 기록 복구가 필요했습니다. 현재 연결과 부모 인증을 다시 확인한 뒤 복구할 수 "
              + "있습니다. 기존 제한이 정상 실행 중이라고 판단하지 마세요.";
        // A service message longer than 500 characters is replaced with a fixed line instead of
        // being shown.
        if (known && !string.IsNullOrWhiteSpace(_controlRecovery!.Message))
            ControlRecoveryDetailText.Text += "\n" + (_controlRecovery.Message.Length <= 500
                ? _controlRecovery.Message
                : "복구 조건을 확인하지 못했습니다. 상태를 다시 확인해 주세요.");
        ModeBanner.Text = "종료 제어 기록 복구 필요 · 부모가 복구할 때까지 종료 제어를 정상 실행 중으로 판단하지 마세요.";
        RuntimeProtectionText.Text = "관리 서비스는 복구를 위한 부모 인증과 상태 확인을 제공합니다. 종료 제어 기록을 복구하기 전에는 시간표·웹 종료·추가 허용이 정상 실행 중이라고 보장할 수 없습니다.";
        HomeUsageStateText.Text = "종료 제어 기록 복구 필요";
        HomeDeadlineText.Text = "현재 사용 가능 시간과 종료 예정을 확정할 수 없습니다.";
        HomeControlDetailText.Text = "이 창 위쪽의 ‘종료 제어 기록 복구 · 부모 승인’을 사용하세요. 시간표와 정상 사용 기록은 보존하며 실제 종료를 끈 상태로 복구합니다. 읽을 수 없는 사용 기록은 복구 후 별도 확인이 필요합니다.";
        ShutdownStatusText.Text = "종료 제어 기록 복구 후 실제 종료 상태를 확인해 주세요.";
        ControlModeText.Text = "종료 제어 기록 복구 필요";
        BootStatusText.Text = "부팅 기록을 정상으로 확정하지 않았습니다. 복구가 준비 시간을 새로 지급하지 않습니다.";
        // These buttons were set earlier in ShowRuntimeStatus. Disabling them here makes recovery
        // override those states.
        Extra15Button.IsEnabled = Extra30Button.IsEnabled = CancelAllExtraButton.IsEnabled = false;
        EnableShutdownButton.IsEnabled = DisableShutdownButton.IsEnabled = false;
        BypassBootButton.IsEnabled = ResumeBootButton.IsEnabled = false;
        AcknowledgeClockButton.IsEnabled = ParentAcknowledgeClockButton.IsEnabled = false;
        ConfirmUsageButton.IsEnabled = false;
        HomeSyncRequestText.Text = "웹 연결과 안전한 설정 확인은 사용할 수 있습니다. 종료 제어 복구가 끝난 뒤 PC 적용 결과를 다시 확인하세요.";
    }

    private void OnRepairControlState(object sender, RoutedEventArgs args)
        => RepairControlStateWithAuthentication();

    /// <summary>
    /// Writes recovery feedback. An empty message hides the result notice.
    /// </summary>
    private void SetControlRecoveryFeedback(string message)
    {
        ControlRecoveryFeedbackText.Text = message;
        ControlRecoveryResultNotice.Visibility = message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Builds the repair confirmation text from two fixed paragraphs and a closing paragraph,
    /// separated by blank lines. One extra paragraph is added for each of: "parent-change" in the
    /// stores, "emergency-pause" in the stores, and any of "remote-shutdown", "manual-update" or
    /// "usage". Example: ["usage", "boot-session"] gives four paragraphs.
    /// </summary>
    internal static string ControlRecoveryApprovalText(string[] stores)
    {
        var lines = new List<string>
        {
            "손상된 원본을 보존하고 실제 종료를 끈 상태로 복구합니다. 이번 부팅의 준비 시간과 긴급 보류 기회를 다시 지급하지 않습니다.",
            "시간표·부모 비밀번호·웹 연결·정상 사용 기록은 보존합니다. 읽을 수 없는 사용 기록은 복구 후 부모가 따로 확인해야 하며 0분으로 확정하지 않습니다."
        };
        if (stores.Contains("parent-change"))
            lines.Add("웹 비밀번호 변경 수신 기록을 복구하면 이전 암호화 요청을 다시 실행하지 않도록 수신용 키를 교체합니다. 부모 비밀번호 자체는 바꾸지 않습니다. 웹에서 이전 변경 요청의 결과를 확인하고 필요하면 현재 비밀번호로 새로 요청해 주세요.");
        if (stores.Contains("emergency-pause"))
            lines.Add("긴급 보류 기록을 복구해도 이번 부팅의 2분 긴급 보류 기회는 다시 생기지 않습니다. 다음 부팅에서 다시 사용할 수 있습니다.");
        if (stores.Intersect(["remote-shutdown", "manual-update", "usage"]).Any())
            lines.Add("웹 요청 수신 기록을 복구하면 이전 요청이 다시 실행되지 않도록 수신 기준을 새로 발급합니다. PC에서 ‘웹 변경 지금 확인’을 눌러 새 상태를 서버로 보낸 뒤, 웹에서 최신 상태를 확인하고 필요한 종료·추가 시간·업데이트 요청을 새로 보내 주세요. 기존 요청이 자동으로 다시 실행되는 것은 아닙니다. 필요하면 최신 EXE에서 부모 인증으로 수동 설치·복구할 수 있습니다.");
        lines.Add("웹에 전달 대기 중인 별도 종료 요청이 있다면 웹에서 취소 상태도 확인하세요. 이전 종료 전달 여부를 확인할 수 없다는 안내가 남으면 문서를 저장하고 PC를 다시 시작해 주세요. 복구 후 PC 상태를 확인하고 필요한 경우 실제 종료를 다시 켜 주세요. Windows에 이미 전달한 종료 요청은 취소할 수 없습니다.");
        return string.Join("\n\n", lines);
    }

    /// <summary>
    /// Repairs control state after confirmation and authorization; the optional delegates replace
    /// the dialog and the authorization step. It refuses while a repair or auth dialog is active,
    /// while locked, without a valid Ok status, or without a repairable required snapshot. The
    /// recovery id is captured before any dialog and sent as the expected id. It returns true only
    /// when the reply confirms a valid session, recovery no longer required, and real shutdown
    /// disabled.
    /// </summary>
    internal bool RepairControlStateWithAuthentication(Func<bool>? confirm = null, Func<string, bool>? authorize = null)
    {
        if (_repairingControlState || _authDialogOpen || _parentViewLocked
            || _lastRuntimeStatus is not { Ok: true, SessionValid: true }
            || _controlRecovery is not { Required: true, CanRepair: true } recovery) return false;
        var expectedRecoveryId = recovery.RecoveryId;
        if (!(confirm?.Invoke() ?? ThemedDialog.ConfirmAction(this, _theme, "종료 제어 기록을 복구할까요?",
            ControlRecoveryApprovalText(recovery.Stores), "내용 확인 · 부모 승인 후 복구")))
            return false;
        // Setting the flag and re-presenting disables the repair button during the modal dialogs
        // and the request.
        _repairingControlState = true;
        PresentControlRecovery(_lastRuntimeStatus);
        try
        {
            if (!(authorize?.Invoke("repair-control-state") ?? AuthorizeAction("repair-control-state")))
            {
                SetControlRecoveryFeedback("부모 승인을 마치지 않아 종료 제어 기록을 바꾸지 않았습니다.");
                return false;
            }
            var reply = _client.Require(new RuntimeRequest
            {
                Command = "repair-control-state",
                ExpectedControlRecoveryId = expectedRecoveryId,
                ConfirmControlRecovery = true
            });
            ShowRuntimeStatus(reply);
            // If any of the three conditions is missing, completion is not confirmed. The result
            // is reported as unconfirmed and false is returned, even though a reply arrived.
            if (!reply.SessionValid || reply.ControlRecovery is not { Required: false } || reply.Shutdown is not { Enabled: false })
            {
                SetControlRecoveryFeedback("복구 완료와 실제 종료 꺼짐을 아직 확인하지 못했습니다. 현재 PC 상태를 다시 확인해 주세요.");
                return false;
            }
            // Notes about pending usage confirmation, uncertain shutdown history and the
            // web-request stores are appended after the main success text.
            var usageHold = reply.UsageAccounting is { RequiresConfirmation: true }
                ? " 사용 기록 확인은 아직 끝나지 않았습니다. 아래 ‘사용 기록 확인’에서 실제 사용량을 확인·정정하고 부모 승인해 주세요."
                : "";
            if (reply.ShutdownHistoryUncertain)
                usageHold += " 이전 종료 전달 여부를 확인할 수 없어 이번 부팅의 추가 종료 요청을 보류합니다. 문서를 저장하고 PC를 다시 시작해 주세요.";
            if (recovery.Stores.Intersect(["remote-shutdown", "manual-update", "usage"]).Any())
                usageHold += " PC의 ‘웹 변경 지금 확인’으로 새 상태를 서버로 보낸 뒤 웹에서 필요한 요청을 새로 보내 주세요. 이전 요청은 이 복구로 다시 실행되지 않습니다.";
            SetControlRecoveryFeedback("부모 승인으로 종료 제어 기록을 복구하고 실제 종료를 껐습니다."
                + usageHold + " 웹에 전달 대기 중인 별도 종료 요청이 있다면 웹에서 취소 상태도 확인하세요."
                + " PC 상태를 확인하고 필요한 경우 실제 종료를 다시 켜 주세요. Windows에 이미 전달한 종료 요청은 이 복구로 취소되지 않습니다.");
            ExtraGrantFeedbackText.Text = "종료 제어 기록을 복구했습니다. 실제 종료 상태와 웹 적용 결과를 확인해 주세요.";
            return true;
        }
        catch (IOException exception)
        {
            // After an I/O failure it is unknown whether the repair was applied, so the message
            // says so and a fresh poll starts.
            SetControlRecoveryFeedback("복구 결과를 확정하지 못했습니다. 앞선 요청이 반영되었을 수도 있습니다. 현재 상태를 다시 확인한 뒤 필요한 경우 새로 승인해 주세요. " + exception.Message);
            RefreshRuntime();
            return false;
        }
        finally
        {
            // Runs on every exit path, so the button state is recomputed from whatever status is
            // now the latest.
            _repairingControlState = false;
            PresentControlRecovery(_lastRuntimeStatus);
        }
    }

    /// <summary>
    /// Compacts the sidebar when the height is under 440 units: the tagline and device info are
    /// hidden and the top spacing shrinks. Example: 400 gives top padding 12 and a brand bottom
    /// margin of 12; 500 gives 24 and 28.
    /// </summary>
    internal void UpdateResponsiveSidebar(double availableHeight)
    {
        var compact = availableHeight < 440;
        SidebarTagline.Visibility = SidebarDeviceInfo.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        SidebarBrand.Margin = new Thickness(12, 0, 0, compact ? 12 : 28);
        SidebarShell.Padding = new Thickness(12, compact ? 12 : 24, 12, 16);
    }

    /// <summary>
    /// Maps the command parameter to a navigation button, checks it and scrolls it into view. An
    /// unknown or non-string parameter leaves the command unhandled.
    /// </summary>
    private void OnNavigateSection(object sender, ExecutedRoutedEventArgs args)
    {
        var button = (args.Parameter as string) switch
        {
            "home" => HomeNav,
            "web" => WebNav,
            "parent" => ParentNav,
            _ => null
        };
        if (button is null) return;
        button.IsChecked = true;
        button.BringIntoView();
        args.Handled = true;
    }

    internal bool ParentViewLocked => _parentViewLocked;

    /// <summary>
    /// Hides the parent view and ends its session. The lock flag is set first so later polls and
    /// replies are ignored. BeginRuntimeAuthentication bumps the presentation generation and clears
    /// the last status, and settings editing, management status and the recovery snapshot are
    /// cleared. The token is removed from the client before logout so later requests go without it.
    /// Logout runs in the background without being awaited.
    /// </summary>
    internal void LockParentView()
    {
        _parentViewLocked = true;
        BeginRuntimeAuthentication();
        _viewModel.SetSettingsInteractionAllowed(false);
        PresentManagementStatus(null);
        _controlRecovery = null; PresentControlRecovery(null);
        ((UIElement)Content).Visibility = Visibility.Hidden; Hide();
        var token = _client.Token;
        _client.Token = null;
        _lastRuntimeStatus = null;
        if (token is not null) _ = RevokeParentSession(token);
    }

    /// <summary>
    /// Best-effort logout of a given token with a 1000 timeout argument. The listed I/O,
    /// cancellation and access failures are ignored, since the client no longer holds this token.
    /// </summary>
    private async Task RevokeParentSession(string token)
    {
        try
        {
            await _client.SendAsync(new RuntimeRequest { Command = "logout", Token = token }, 1000);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Restores the parent view after fresh authentication. It relocks first, so a stale session is
    /// revoked even if the view was already locked. The default path reads status and shows
    /// AuthWindow; the optional delegate replaces that step. Success counts only once a new status
    /// reply is Ok and session-valid; the view is then unhidden, the status shown and the child
    /// window closed. Any failure clears the token and returns false. Passing false for showWindow
    /// also suppresses the message box.
    /// </summary>
    internal bool ReactivateParentWithAuthentication(
        Func<RuntimeClient, bool>? authenticate = null, bool showWindow = true)
    {
        if (_authDialogOpen || _closed) return false;
        LockParentView();
        _authDialogOpen = true;
        try
        {
            bool authenticated;
            if (authenticate is not null)
            {
                authenticated = authenticate(_client);
            }
            else
            {
                var before = _client.Require(new RuntimeRequest { Command = "status" });
                var auth = new AuthWindow(_client, before, _theme, null, false);
                authenticated = auth.ShowDialog() == true;
            }
            // A declined dialog or a status that is not session-valid clears the token, leaving
            // the view locked.
            if (!authenticated) { _client.Token = null; return false; }
            var verified = _client.Require(new RuntimeRequest { Command = "status" });
            if (!verified.Ok || !verified.SessionValid) { _client.Token = null; return false; }
            _parentViewLocked = false;
            ((UIElement)Content).Visibility = Visibility.Visible;
            ShowRuntimeStatus(verified);
            // Closing the child runs its Closed handler, which resets _childTimeWindow.
            _childTimeWindow?.Close();
            if (showWindow)
            {
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Show(); Activate();
            }
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or OperationCanceledException or UnauthorizedAccessException
                or InvalidDataException or JsonException)
        {
            _client.Token = null;
            if (showWindow)
                MessageBox.Show("부모 인증이나 서비스 응답을 확인하지 못했습니다. 저장하지 않은 입력은 그대로 보관했습니다.",
                    "Windows Galnolio", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        finally { _authDialogOpen = false; }
    }

    /// <summary>
    /// True when the last valid reply blocks extra time with the reason code
    /// "BOOT_TRANSITION_PENDING".
    /// </summary>
    private bool BootControlPending => _lastRuntimeStatus is { Ok: true, SessionValid: true } status
        && status.ControlReadiness?.GrantExtraTimeBlockReason == "BOOT_TRANSITION_PENDING";

    /// <summary>
    /// Guard checked before and after authorization by the shutdown, boot, clock and stop actions.
    /// </summary>
    private bool ControlMutationBlocked => _controlRecoveryRequired || BootControlPending;

    /// <summary>
    /// Applies the boot-pending state. The stop button follows session validity and
    /// ControlMutationBlocked in every case. The rest runs only when boot control is pending and
    /// recovery is not required, since recovery presentation has already taken over. Control
    /// buttons are disabled and the texts describe the pending state. A delivery note is added when
    /// a native shutdown request was issued or the delivery state is anything but None.
    /// </summary>
    private void PresentBootControlPending()
    {
        StopRuntimeButton.IsEnabled = _lastRuntimeStatus is { Ok: true, SessionValid: true } && !ControlMutationBlocked;
        if (!BootControlPending || _controlRecoveryRequired) return;
        EnableShutdownButton.IsEnabled = DisableShutdownButton.IsEnabled = false;
        BypassBootButton.IsEnabled = ResumeBootButton.IsEnabled = false;
        AcknowledgeClockButton.IsEnabled = ParentAcknowledgeClockButton.IsEnabled = false;
        ConfirmUsageButton.IsEnabled = false;
        ShutdownPrerequisiteText.Text = _lastRuntimeStatus?.ControlReadiness?.GrantExtraTimeBlockMessage
            ?? "현재 부팅의 제어 기록을 저장하지 못했습니다. 저장 공간과 관리 서비스를 확인한 뒤 PC 상태를 다시 읽어 주세요.";
        // ControlReadiness is non-null here because BootControlPending matched its block reason to
        // a string.
        var delivery = _lastRuntimeStatus!.ControlReadiness!;
        var sentOrUncertain = delivery.NativeRequestIssued
            || delivery.DeliveryState != ShutdownDeliveryState.None;
        var deliveryText = sentOrUncertain
            ? " " + ShutdownDeliveryPresentation.ParentMessage(delivery.DeliveryState)
                + " 기록 확인 보류가 이미 전달된 종료 요청을 취소하지 않습니다."
            : "";
        ModeBanner.Text = "PC 제어 기록 확인 중 · 확인이 끝날 때까지 새 종료 요청을 보류합니다." + deliveryText;
        ControlModeText.Text = "제어 기록 확인 중 · 종료 제어 보류";
        HomeUsageStateText.Text = "PC 제어 기록 확인 중";
        HomeDeadlineText.Text = "현재 사용 가능 시간과 종료 예정은 제어 기록 확인 후 표시합니다." + deliveryText;
        HomeControlDetailText.Text = ShutdownPrerequisiteText.Text;
        HomeDailyUsageText.Text = "오늘 사용량과 남은 하루 한도는 제어 기록 확인 후 다시 확인해 주세요.";
        ShutdownStatusText.Text = sentOrUncertain
            ? deliveryText.Trim()
            : "PC 제어 기록을 확인하는 동안 새 종료 요청을 보류합니다. 잠시 후 자동으로 다시 시도합니다.";
    }

    /// <summary>
    /// Copies shutdown-history uncertainty from session-valid replies only, so an expired session
    /// keeps the last known value. The applied-time generation is bumped while uncertain and
    /// whenever the flag changes.
    /// </summary>
    private void CaptureRecoveryRestrictions(RuntimeReply status)
    {
        if (!status.SessionValid) return;
        var wasUncertain = _shutdownHistoryUncertain;
        _shutdownHistoryUncertain = status.ShutdownHistoryUncertain;
        if (_shutdownHistoryUncertain || wasUncertain != _shutdownHistoryUncertain) _appliedQueryGeneration++;
    }

    /// <summary>
    /// Shows the restrictions notice while shutdown history is uncertain. An extra paragraph
    /// appears when a shutdown request is visible: a shutdown phase of requested or failed; an
    /// active remote shutdown for this boot with a native request issued and state requested or
    /// failed; or a child control state of shutdown requested or failed. With an authenticated
    /// reply, the home and banner texts are overwritten. Enabling shutdown, boot bypass and extra
    /// time are disabled either way.
    /// </summary>
    private void PresentRecoveryRestrictions(RuntimeReply? status)
    {
        if (RecoveryRestrictionsNotice is null) return;
        var authenticated = !_parentViewLocked && status?.Ok == true && status.SessionValid;
        var active = _shutdownHistoryUncertain;
        RecoveryRestrictionsNotice.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (!active) return;
        var lines = new List<string>();
        {
            lines.Add("이 부팅의 이전 종료 전달 여부를 확인할 수 없습니다. 실제 전달 완료로 확정한 상태는 아닙니다. 중복 실행을 피하려고 PC 재시작 전까지 추가 종료 요청·추가 허용·자동 업데이트 준비를 보류합니다. 문서를 저장하고 PC를 다시 시작한 뒤 새 상태를 확인해 주세요.");
            var shutdownHistoryVisibleInRecovery = status?.Shutdown?.Phase is "requested" or "failed"
                || (status?.RemoteShutdownControl?.ActiveForBoot == true
                    && status.RemoteShutdownControl.NativeRequestIssued
                    && status.RemoteShutdown?.State is "requested" or "failed")
                || status?.ChildTimeInfo?.ControlState is "shutdown-requested" or "shutdown-failed";
            if (shutdownHistoryVisibleInRecovery) lines.Add("이와 별도로 Windows에 종료를 요청한 기록도 있습니다. 앞서 확인된 요청은 이 안내나 복구로 취소되지 않으니 문서를 지금 저장해 주세요.");
            if (authenticated && !shutdownHistoryVisibleInRecovery)
            {
                ModeBanner.Text = "이전 종료 전달 여부 확인 불가 · 문서를 저장하고 PC를 다시 시작해 주세요.";
                ShutdownStatusText.Text = "중복 실행 방지를 위해 이번 부팅의 추가 종료 요청을 보류합니다. 이전 요청이 이미 Windows에 전달되었는지는 확인하지 못했습니다.";
                ControlModeText.Text = "이전 종료 전달 여부 확인 불가";
                HomeUsageStateText.Text = "종료 상태 확인 필요";
                HomeDeadlineText.Text = "현재 종료 예정을 확정할 수 없습니다. 문서를 저장하고 PC를 다시 시작해 주세요.";
                HomeControlDetailText.Text = "시간표·부모 설정 확인과 기존 요청 취소는 사용할 수 있습니다. 이미 Windows에 전달된 요청은 취소할 수 없습니다.";
            }
            else if (authenticated)
            {
                HomeUsageStateText.Text = "Windows 종료 요청 기록 확인됨 · 별도 수신 기록 확인 불가";
                HomeDeadlineText.Text = "Windows에 앞서 종료를 요청한 기록이 있습니다. 문서를 지금 저장해 주세요.";
                HomeControlDetailText.Text = "전원 꺼짐이 확인된 것은 아닙니다. 앞서 전달된 요청은 복구로 취소되지 않으며 추가 종료 요청은 보류합니다.";
            }
            EnableShutdownButton.IsEnabled = BypassBootButton.IsEnabled = false;
            Extra15Button.IsEnabled = Extra30Button.IsEnabled = false;
        }
        // Without a fresh authenticated reply, the notice adds that it shows the last known state.
        if (!authenticated) lines.Add("위 내용은 마지막으로 확인한 상태입니다. 연결과 부모 인증을 다시 확인하기 전에는 해제되었다고 판단하지 마세요.");
        RecoveryRestrictionsText.Text = string.Join("\n\n", lines);
    }

    /// <summary>
    /// Saves the draft through the view model. A daily-limit input error first moves to the
    /// schedule page and focuses that input. The view model receives two steps: a confirmation used
    /// when no time windows are active, and the authorization for "save-settings". A successful
    /// save starts a status poll so the applied copy is read back.
    /// </summary>
    private bool TrySaveSettings()
    {
        if (_viewModel.HasDailyLimitInputError)
        {
            OnOpenSchedule(this, new RoutedEventArgs());
            LocalScheduleEditor.FocusDailyLimitInput();
        }
        var saved = _viewModel.TrySaveSettings(
            () => ThemedDialog.ConfirmAction(this, _theme, "켜진 시간대 일정이 없는 설정을 저장할까요?",
                "현재 적용할 허용·차단 시간대나 마감·날짜 예외가 없습니다.\n\n"
                + "시간대 제한을 끄고 이 내용을 저장할까요? 등록된 일정과 날짜 예외는 보관합니다. "
                + "하루 사용 한도와 실제 종료 설정, 웹 동기화 허용 상태는 유지됩니다.",
                "시간대 제한 끄고 저장"),
            () => AuthorizeAction("save-settings"));
        if (saved) RefreshRuntime();
        return saved;
    }

    private void OnSave(object sender, RoutedEventArgs args)
    {
        TrySaveSettings();
    }

    /// <summary>
    /// A connection result may be shown only while the window is open and unlocked and the token is
    /// the same as when the request started.
    /// </summary>
    private bool CanPresentConnectionRequest(string? requestToken)
        => !_closed && !_parentViewLocked && requestToken == _client.Token;

    /// <summary>
    /// Applies a service reply to a connection change and ignores stale requests. A reply that is
    /// not Ok or not session-valid is shown and asks for re-authentication. Otherwise the
    /// connection is stored and passed to the view model, with the second argument true when the
    /// connection was removed. It returns true only when settings were applied and are still
    /// editable.
    /// </summary>
    internal bool ApplyConnectionReply(RuntimeReply reply, string? requestToken)
    {
        if (!CanPresentConnectionRequest(requestToken)) return false;
        if (!reply.Ok || !reply.SessionValid)
        {
            ShowRuntimeStatus(reply);
            ServerMessageText.Text = "PC 연결 변경 후 부모 인증을 다시 확인해 주세요. 저장하지 않은 입력은 보관했습니다.";
            return false;
        }
        _serverConnection = reply.ServerConnection;
        var saved = _viewModel.ApplyConnectionSettings(reply.Draft, _serverConnection is null);
        ShowRuntimeStatus(reply);
        PresentServerConnection();
        if (!saved || !_viewModel.CanEditSettings)
            ServerMessageText.Text = _viewModel.Status;
        return saved && _viewModel.CanEditSettings;
    }

    /// <summary>
    /// Shows a connection error in the server message, the error notice and, unless showDialog is
    /// false, an error dialog. It does nothing once the window is closed.
    /// </summary>
    private void SetConnectionFailure(string message, bool showDialog = true)
    {
        if (_closed) return;
        ServerMessageText.Text = message;
        ServerErrorText.Text = message;
        ServerErrorNotice.Visibility = Visibility.Visible;
        ServerErrorNotice.BringIntoView();
        if (showDialog)
            ThemedDialog.ShowError(this, _theme, "서버 연결에 실패했습니다", message);
    }

    /// <summary>
    /// Reloads the stored connection without any authorization prompt. It is skipped while a server
    /// operation is busy so that operation's result is not overwritten, and failures are shown
    /// without a dialog.
    /// </summary>
    private void RefreshServerLocal()
    {
        if (_serverBusy) return;
        try
        {
            _serverConnection = _client.Require(new RuntimeRequest
            { Command = "get-server-connection" }).ServerConnection;
            PresentServerConnection();
        }
        catch (IOException exception)
        {
            SetConnectionFailure(exception.Message, false);
        }
    }

    /// <summary>
    /// Renders the enrolled or unenrolled layout based on _serverConnection.
    /// </summary>
    private void PresentServerConnection()
    {
        var enrolled = _serverConnection is not null;
        ServerTitleText.Text = enrolled ? "이 PC가 서버에 등록되어 있습니다" : "가족의 관리 공간에 PC를 연결하세요";
        ServerMessageText.Text = enrolled
            ? "웹 시간표 동기화를 허용하고 설정을 저장하면 웹에서 시간표를 관리할 수 있습니다."
            : "웹의 연결된 PC 메뉴에서 등록 코드를 만든 뒤 아래에 입력해 주세요.";
        ServerEnrollOptions.Visibility = enrolled ? Visibility.Collapsed : Visibility.Visible;
        ServerConnectedOptions.Visibility = enrolled ? Visibility.Visible : Visibility.Collapsed;
        ConnectedAddressText.Text = _serverConnection?.ServerUrl ?? "";
        ServerIdentityText.Text = enrolled ? "등록됨 · " + _serverConnection!.DeviceId : "등록 전";
        ServerLastCheckText.Text = _serverConnection?.LastCheckedAt is { } lastCheck
            ? ServiceTimePresentation.Format(lastCheck, _lastRuntimeStatus?.TimeContext, "yyyy-MM-dd HH:mm:ss")
            : "아직 확인하지 않음";
        HomeServerText.Text = enrolled ? "등록됨" : "연결 전";
        if (!enrolled)
        {
            HomeServerLastCheckText.Text = "서버 마지막 확인: 연결 전";
            HomeSyncText.Text = "외부에서 관리하려면 부모 설정의 웹 연결 설정에서 PC를 연결하세요.";
        }
        else if (_lastRuntimeStatus?.WebSync?.LastSuccess is null)
            HomeServerLastCheckText.Text = "서버 마지막 확인: " + (_serverConnection?.LastCheckedAt is { } homeLastCheck
                ? ServiceTimePresentation.Format(homeLastCheck, _lastRuntimeStatus?.TimeContext, "MM.dd HH:mm:ss")
                : "아직 확인하지 않음");
        RefreshWebManagementState();
    }

    /// <summary>
    /// Enrolls this PC with a server code, then saves the connection through the service.
    /// Editability is checked again after authorization because the authorization dialog refreshes
    /// status. registered records that the server accepted the code, so a later failure reports a
    /// local save problem instead of a server error. If the token changed while the network call
    /// ran, nothing more is saved or shown here.
    /// </summary>
    private async void OnServerEnroll(object sender, RoutedEventArgs args)
    {
        if (_serverBusy || !_viewModel.CanEditSettings || !AuthorizeAction("save-server-connection")) return;
        if (!_viewModel.CanEditSettings) return;
        _serverBusy = true;
        ServerEnrollButton.IsEnabled = false;
        ServerErrorNotice.Visibility = Visibility.Collapsed;
        ServerMessageText.Text = "서버에 PC 등록을 요청하고 있습니다.";
        var registered = false;
        var requestToken = _client.Token;
        try
        {
            var connection = await new ServerConnector().EnrollAsync(
                _viewModel.Draft.ServerUrl,
                EnrollmentCodeBox.Text,
                _viewModel.Draft.DeviceName);
            registered = true;
            if (!CanPresentConnectionRequest(requestToken)) return;
            var reply = _client.Require(new RuntimeRequest
            { Command = "save-server-connection", ServerConnection = connection });
            // The code is cleared once the service has replied to the save request.
            EnrollmentCodeBox.Clear();
            if (ApplyConnectionReply(reply, requestToken))
            {
                // The setup choices only change draft flags. The message tells the parent to save
                // with authorization for them to take effect.
                var choices = new WebSetupChoicesWindow(this, _theme);
                if (choices.ShowDialog() == true)
                {
                    if (_viewModel.CanEditSettings)
                    {
                        ApplyWebSetupChoices(choices.WebScheduleSelected, choices.PeriodicSelected, choices.AutoUpdateSelected);
                        ServerMessageText.Text = "PC 연결 완료 · 선택한 웹 관리 옵션은 아직 적용 전입니다. "
                            + "아래 설정 저장을 누르고 부모 비밀번호로 승인해 주세요.";
                    }
                    else ServerMessageText.Text = "PC 연결 완료 · 부모 인증이나 설정 읽기 상태를 다시 확인한 뒤 웹 관리 옵션을 선택해 주세요. 옵션은 변경하지 않았습니다.";
                }
                else ServerMessageText.Text = "PC 연결 완료 · 준비 화면의 선택은 초안에 반영하지 않았습니다. "
                    + "웹 시간표를 사용하려면 본창에서 동기화 허용을 확인하고 부모 인증으로 설정을 저장해 주세요.";
            }
        }
        catch (Exception exception) when (exception is IOException or
            System.Net.Http.HttpRequestException or OperationCanceledException or ArgumentException or UnauthorizedAccessException)
        {
            if (CanPresentConnectionRequest(requestToken))
                SetConnectionFailure(registered
                    ? "서버에는 등록됐지만 이 PC에 연결 정보를 저장하지 못했습니다. 웹에서 이 등록을 해제한 뒤 새 코드로 다시 연결해 주세요."
                    : ServerConnectionErrors.Describe(exception));
        }
        finally
        {
            // Runs on every exit; the button is left alone once the window is closed.
            _serverBusy = false;
            if (!_closed) ServerEnrollButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Re-checks an existing connection against the server and stores the refreshed data through
    /// the service. It uses the same busy flag and token checks as enrollment. On success, the
    /// message shows the server version returned by the check.
    /// </summary>
    private async void OnServerCheck(object sender, RoutedEventArgs args)
    {
        if (_serverBusy || _serverConnection is null || !AuthorizeAction("save-server-connection")) return;
        _serverBusy = true;
        ServerCheckButton.IsEnabled = false;
        ServerErrorNotice.Visibility = Visibility.Collapsed;
        ServerMessageText.Text = "서버 연결을 확인하고 있습니다.";
        var requestToken = _client.Token;
        try
        {
            var checkedConnection = await new ServerConnector().CheckAsync(_serverConnection);
            if (!CanPresentConnectionRequest(requestToken)) return;
            var reply = _client.Require(new RuntimeRequest
            { Command = "save-server-connection", ServerConnection = checkedConnection });
            if (ApplyConnectionReply(reply, requestToken))
                ServerMessageText.Text = "연결 확인 성공 · 서버 " + checkedConnection.ServerVersion;
        }
        catch (Exception exception) when (exception is IOException or
            System.Net.Http.HttpRequestException or OperationCanceledException or ArgumentException or UnauthorizedAccessException)
        {
            if (CanPresentConnectionRequest(requestToken))
                SetConnectionFailure(ServerConnectionErrors.Describe(exception));
        }
        finally
        {
            _serverBusy = false;
            if (!_closed) ServerCheckButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Removes local enrollment after authorization and confirmation. The token is captured just
    /// before the request, so ApplyConnectionReply can reject a reply from another session. The
    /// reply's null connection tells the view model the connection is gone.
    /// </summary>
    private void OnServerForget(object sender, RoutedEventArgs args)
    {
        if (_serverBusy || !AuthorizeAction("forget-server-connection")) return;
        if (!ThemedDialog.ConfirmAction(this, _theme, "이 PC의 연결 정보를 지울까요?",
            "PC의 시간표는 유지됩니다. 서버에 남은 장치 등록은 웹의 연결된 PC 메뉴에서 해제할 수 있습니다.",
            "연결 정보 지우기")) return;
        try
        {
            var requestToken = _client.Token;
            var reply = _client.Require(new RuntimeRequest
            { Command = "forget-server-connection" });
            ApplyConnectionReply(reply, requestToken);
            ServerErrorNotice.Visibility = Visibility.Collapsed;
        }
        catch (IOException exception)
        {
            ServerMessageText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Opens the web schedule address through the shell. A launch failure of one of the caught
    /// types shows a manual hint instead.
    /// </summary>
    private void OnOpenWebSchedule(object sender, RoutedEventArgs args)
    {
        if (_serverConnection is null) return;
        try
        {
            var address = ServerConnector.ScheduleAddress(_serverConnection).AbsoluteUri;
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or ArgumentException)
        {
            ThemedDialog.ShowInfo(this, _theme, "웹 브라우저를 열지 못했습니다. 연결된 서버 주소를 브라우저에서 열고 시간표 관리를 선택해 주세요.");
        }
    }

    /// <summary>
    /// Copies the setup choices into the draft and refreshes the labels. Nothing is saved here, and
    /// it does nothing when settings are not editable.
    /// </summary>
    internal void ApplyWebSetupChoices(bool schedule, bool periodic, bool updates)
    {
        if (!_viewModel.CanEditSettings)
            return;
        _viewModel.Draft.WebScheduleEnabled = schedule;
        _viewModel.Draft.PeriodicSync = periodic;
        _viewModel.Draft.AutoUpdateEnabled = updates;
        RefreshWebManagementState();
    }

    /// <summary>
    /// Resolves "?page=devices" against the validated draft server address.
    /// </summary>
    internal Uri EnrollmentWebAddress
        => new(ServerConnector.ValidateAddress(_viewModel.Draft.ServerUrl), "?page=devices");

    /// <summary>
    /// Opens the enrollment page. An exception of the caught types, whether from building the
    /// address or from launching, shows a hint.
    /// </summary>
    private void OnOpenEnrollmentWeb(object sender, RoutedEventArgs args)
    {
        try
        {
            Process.Start(new ProcessStartInfo(EnrollmentWebAddress.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or ArgumentException)
        {
            ThemedDialog.ShowInfo(this, _theme,
                "웹페이지를 열지 못했습니다. HTTPS 서버 주소를 확인한 뒤 브라우저의 ‘연결된 PC’에서 등록 코드를 발급해 주세요.");
        }
    }

    /// <summary>
    /// Asks the service to sync now. Authenticate without force reuses a valid session. Only
    /// delivery of the request is confirmed, so the message stamps the local send time and points
    /// to the sync results, and a poll follows.
    /// </summary>
    private void OnSynchronizeNow(object sender, RoutedEventArgs args)
    {
        if (!Authenticate()) return;
        try
        {
            _client.Require(new RuntimeRequest { Command = "sync-now" });
            HomeSyncRequestText.Text = "웹 변경 확인 요청을 전달했습니다 (" + DateTime.Now.ToString("HH:mm:ss") + "). 최근 서버 확인과 PC 적용 결과에서 완료 여부를 확인하세요.";
            ServerMessageText.Text = HomeSyncRequestText.Text;
            RefreshRuntime();
        }
        catch (IOException exception)
        {
            HomeSyncRequestText.Text = "웹 변경 확인 요청을 전달하지 못했습니다. 관리 서비스 연결을 확인해 주세요.";
            SetConnectionFailure(exception.Message);
        }
    }

    /// <summary>
    /// Replaces the draft with the service's applied settings, asking first when unsaved edits
    /// would be lost. Read failures show the view model's status text.
    /// </summary>
    private void OnReloadServerSettings(object sender, RoutedEventArgs args)
    {
        if (!_viewModel.CanReloadSettings) return;
        if (!Authenticate()) return;
        if (_viewModel.HasUnsavedChanges && !ThemedDialog.ConfirmAction(this, _theme,
            "PC 적용본을 다시 읽을까요?",
            "이 창의 저장하지 않은 입력을 버리고 PC 관리 서비스에 이미 적용된 시간표와 설정을 읽습니다. "
            + "서버에 새 변경을 요청하려면 웹 변경 지금 확인을 사용하세요.",
            "PC 적용본 다시 읽기")) return;
        try
        {
            _viewModel.ReloadSaved();
            RemoteChangeNotice.Visibility = Visibility.Collapsed;
            RefreshRuntime();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException)
        {
            ThemedDialog.ShowInfo(this, _theme, _viewModel.Status);
        }
    }

    /// <summary>
    /// Renders the usage-confirmation panel. An invalid session keeps entered values and explains
    /// why. No pending confirmation clears the id and hides the panel, and a missing summary shows
    /// a warning. When the confirmation id is new or reload is set, the inputs are reseeded from
    /// UsedSeconds. Example: 3725 seconds becomes 62 minutes and 5 seconds, and a negative value
    /// becomes 0 and 0.
    /// </summary>
    private void PresentUsageAccounting(RuntimeReply status, bool reload = false)
    {
        PolicyRepairHintText.Visibility = status.Protection is
            { TimeIntegrityWarning: true } or { PolicyUnavailable: true } or { SettingsRecovered: true }
            ? Visibility.Visible : Visibility.Collapsed;
        _usageAccountingAvailable = status.SessionValid && status.UsageAccounting is { RequiresConfirmation: true }
            && status.Usage is not null;
        if (!status.SessionValid)
        {
            if (_usageConfirmationId is not null)
            {
                UsageAccountingWarningText.Text = "부모 인증이 만료되었습니다. 입력은 보관했습니다. 부모 재인증 후 현재 사용 기록을 확인해 주세요.";
                UpdateUsageConfirmationInputState();
            }
            return;
        }
        if (status.UsageAccounting is not { RequiresConfirmation: true } pending
            || string.IsNullOrEmpty(pending.ConfirmationId))
        {
            _usageConfirmationId = null;
            UsageAccountingRepairPanel.Visibility = Visibility.Collapsed;
            UpdateUsageConfirmationInputState();
            return;
        }
        ProtectionRepairCard.Visibility = UsageAccountingRepairPanel.Visibility = Visibility.Visible;
        if (status.Usage is null)
        {
            UsageAccountingWarningText.Text = "사용량 요약을 읽지 못했습니다. PC 기록을 다시 읽어 주세요. 요약값을 확인하기 전에는 사용 기록을 정정하지 않습니다.";
            UpdateUsageConfirmationInputState();
            return;
        }
        // Changed is true only when an earlier confirmation was shown and the service now reports
        // a different one.
        var changed = _usageConfirmationId is not null && _usageConfirmationId != pending.ConfirmationId;
        if (reload || _usageConfirmationId != pending.ConfirmationId)
        {
            _usageConfirmationId = pending.ConfirmationId;
            _usageObservedTicks = pending.ObservedUsageTicks;
            var seconds = Math.Max(0, status.Usage.UsedSeconds);
            _updatingUsageInput = true;
            try
            {
                UsageConfirmMinutesInput.Text = (seconds / 60).ToString(System.Globalization.CultureInfo.InvariantCulture);
                UsageConfirmSecondsInput.Text = (seconds % 60).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            finally { _updatingUsageInput = false; }
            SetUsageConfirmationFeedback(
                changed ? "사용 기록의 조건이 바뀌어 PC의 새 요약값을 표시했습니다. 입력을 다시 확인해 주세요." : "");
        }
        UsageAccountingWarningText.Text = pending.Message;
        // A hold reason is appended when the confirmation cannot be sent yet.
        var hold = UsageConfirmationHoldMessage;
        if (!string.IsNullOrEmpty(hold))
            UsageAccountingWarningText.Text += "\n" + hold;
        UpdateUsageConfirmationInputState();
    }

    /// <summary>
    /// Marks usage accounting unavailable without clearing the id or the inputs, so entered values
    /// survive a reconnect.
    /// </summary>
    private void PresentUsageAccountingUnavailable()
    {
        _usageAccountingAvailable = false;
        if (_usageConfirmationId is not null)
            UsageAccountingWarningText.Text = "관리 서비스의 현재 기록을 확인할 수 없습니다. 입력은 보관했습니다. 다시 연결한 뒤 PC 기록을 확인해 주세요.";
        UpdateUsageConfirmationInputState();
    }

    /// <summary>
    /// The inputs are enabled only with accounting available, a session-valid status and no
    /// confirmation in flight. The confirm button also needs UsageConfirmationReady and inputs that
    /// parse.
    /// </summary>
    private void UpdateUsageConfirmationInputState()
    {
        var enabled = _usageAccountingAvailable
            && _lastRuntimeStatus?.SessionValid == true && !_confirmingUsage;
        UsageConfirmMinutesInput.IsEnabled = UsageConfirmSecondsInput.IsEnabled = enabled;
        ReloadUsageConfirmationButton.IsEnabled = _lastRuntimeStatus?.SessionValid == true && !_confirmingUsage;
        ConfirmUsageButton.IsEnabled = enabled
            && UsageConfirmationReady
            && UsageConfirmationInput.TryParse(
                UsageConfirmMinutesInput.Text, UsageConfirmSecondsInput.Text, out _, out _);
    }

    /// <summary>
    /// Ready means a session-valid Ok reply with usage, a confirmation the service says it can
    /// accept, and no control mutation block. When the service reports usage readiness, its
    /// CanConfirmUsage decides. Otherwise the fallback requires no clock-confirmation warning and
    /// no calendar verification for remote shutdown.
    /// </summary>
    private bool UsageConfirmationReady
        => _lastRuntimeStatus is { Ok: true, SessionValid: true, Usage: not null }
           and { UsageAccounting: { RequiresConfirmation: true, CanConfirm: true } }
           && !ControlMutationBlocked
           && (_lastRuntimeStatus.ControlReadiness is not { UsageConfirmationReadinessKnown: true } readiness
                ? _lastRuntimeStatus.Protection?.Warnings.Contains("clock-confirmation-required") != true
                  && _lastRuntimeStatus.RemoteShutdownControl?.CalendarVerificationRequired != true
                : readiness.CanConfirmUsage);

    /// <summary>
    /// Explains why confirmation is held. It returns null when ready, and the service's block
    /// message when one was given. Otherwise it picks a local text in this order: recovery, then
    /// boot pending, then a general clock and record check.
    /// </summary>
    private string? UsageConfirmationHoldMessage
    {
        get
        {
            if (UsageConfirmationReady) return null;
            if (_lastRuntimeStatus?.ControlReadiness is { UsageConfirmationReadinessKnown: true } readiness
                && !string.IsNullOrEmpty(readiness.ConfirmUsageBlockMessage))
                return readiness.ConfirmUsageBlockMessage;
            return !_controlRecoveryRequired
                ? BootControlPending
                    ? "현재 부팅의 제어 기록 확인이 끝난 뒤 PC 기록을 다시 읽어 주세요. 입력한 사용 시간은 보관합니다."
                    : "현재 사용 기록과 PC 시각을 확인한 뒤 다시 시도해 주세요. 인터넷에 연결하거나 부모 설정에서 PC 시각을 확인·승인할 수 있습니다."
                : "위쪽의 ‘종료 제어 기록 복구 · 부모 승인’을 먼저 완료해 주세요. 입력한 사용 시간은 보관합니다.";
        }
    }

    /// <summary>
    /// Validates typed input live and updates the feedback and button. It is skipped while code
    /// fills the inputs or when no confirmation is in use.
    /// </summary>
    private void OnUsageConfirmationInputChanged(object sender, TextChangedEventArgs args)
    {
        if (_updatingUsageInput || _usageConfirmationId is null) return;
        UsageConfirmationInput.TryParse(UsageConfirmMinutesInput.Text, UsageConfirmSecondsInput.Text,
            out _, out var message);
        SetUsageConfirmationFeedback(message);
        UpdateUsageConfirmationInputState();
    }

    private void SetUsageConfirmationFeedback(string message)
    {
        UsageConfirmationFeedbackText.Text = message;
        UsageConfirmationFeedbackText.Visibility = message.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Reads status and re-presents usage with reload set. This reseeds the inputs from the
    /// service's current summary even when the confirmation id is unchanged; the ShowRuntimeStatus
    /// call before it presents without reload. The feedback depends on whether accounting is
    /// available and still requires confirmation.
    /// </summary>
    private void OnReloadUsageConfirmation(object sender, RoutedEventArgs args)
    {
        try
        {
            var status = _client.Require(new RuntimeRequest { Command = "status" });
            ShowRuntimeStatus(status);
            PresentUsageAccounting(status, true);
            if (status.SessionValid)
                SetUsageConfirmationFeedback(_usageAccountingAvailable
                    ? "PC의 현재 요약값으로 입력을 초기화했습니다. 실제 사용량을 확인해 주세요."
                    : status.UsageAccounting?.RequiresConfirmation == true
                        ? "현재 사용량 요약을 읽지 못했습니다. 다시 연결한 뒤 확인해 주세요."
                        : "지금은 확인이 필요한 사용 기록이 없습니다.");
        }
        catch (IOException exception)
        {
            PresentUsageAccountingUnavailable();
            SetUsageConfirmationFeedback(exception.Message);
        }
    }

    private void OnConfirmUsage(object sender, RoutedEventArgs args)
        => ConfirmUsageWithAuthentication();

    /// <summary>
    /// Sends the parent's corrected usage. It needs no confirmation in flight, available
    /// accounting, readiness, a known id, and inputs that parse to seconds. The id and observed
    /// ticks are copied before authorization. The dialog refreshes status and may replace
    /// _usageConfirmationId, but the request still names the summary the parent corrected.
    /// Readiness is checked again after authorization.
    /// </summary>
    internal bool ConfirmUsageWithAuthentication(Func<string, bool>? authorize = null)
    {
        if (_confirmingUsage || !_usageAccountingAvailable || !UsageConfirmationReady
            || _usageConfirmationId is null)
            return false;
        if (!UsageConfirmationInput.TryParse(UsageConfirmMinutesInput.Text, UsageConfirmSecondsInput.Text,
            out var seconds, out var invalid))
        {
            SetUsageConfirmationFeedback(invalid);
            return false;
        }
        var id = _usageConfirmationId;
        var observedTicks = _usageObservedTicks;
        // The in-flight flag disables the inputs and buttons until the finally block clears it.
        _confirmingUsage = true;
        UpdateUsageConfirmationInputState();
        try
        {
            if (!(authorize?.Invoke("confirm-usage")
                ?? AuthorizeAction("confirm-usage")))
            {
                SetUsageConfirmationFeedback("부모 승인을 마치지 않아 사용 기록을 바꾸지 않았습니다.");
                return false;
            }
            if (!UsageConfirmationReady)
            {
                SetUsageConfirmationFeedback(UsageConfirmationHoldMessage
                    ?? "현재 상태를 다시 확인한 뒤 사용 기록을 승인해 주세요.");
                return false;
            }
            var reply = _client.Require(new RuntimeRequest
            {
                Command = "confirm-usage",
                UsageConfirmationId = id,
                ObservedUsageTicks = observedTicks,
                ConfirmedUsageSeconds = seconds
            });
            ShowRuntimeStatus(reply);
            SetUsageConfirmationFeedback("사용 기록 확인을 반영했습니다. 남은 시간과 종료 예정은 PC 상태에서 확인해 주세요.");
            return true;
        }
        catch (IOException exception)
        {
            // After an I/O failure the outcome is unknown, so the inputs are kept and a poll
            // starts.
            SetUsageConfirmationFeedback("사용 기록 확인 결과를 확인하지 못했습니다. 입력은 보관했습니다. " + exception.Message);
            RefreshRuntime();
            return false;
        }
        finally
        {
            _confirmingUsage = false;
            UpdateUsageConfirmationInputState();
        }
    }

    /// <summary>
    /// The web schedule address, or null when not enrolled or when building it fails with one of
    /// the caught types.
    /// </summary>
    internal Uri? WebManageAddress
    {
        get
        {
            if (_serverConnection is null) return null;
            try { return ServerConnector.ScheduleAddress(_serverConnection); }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException)
            { return null; }
        }
    }

    /// <summary>
    /// "web-schedules" when an address can be built, otherwise "server", which sends the web
    /// buttons to connection setup.
    /// </summary>
    internal string WebManageDestination => WebManageAddress is null ? "server" : "web-schedules";

    internal bool WebManageNeedsDraftConfirmation
        => WebManageDestination == "web-schedules" && _viewModel.HasUnsavedChanges;

    /// <summary>
    /// Relabels the web buttons for the current destination. It returns early while any of the
    /// required elements is missing.
    /// </summary>
    internal void RefreshWebManagementState()
    {
        if (HomeOpenWebButton is null || WebOpenManagementButton is null
            || WebConnectionSetupButton is null || WebManagementHintText is null)
            return;
        var webReady = WebManageDestination == "web-schedules";
        HomeOpenWebButton.Content = webReady ? "웹에서 시간표 관리" : "웹 관리 연결하기";
        WebOpenManagementButton.Content = webReady ? "웹에서 시간표 관리" : "PC 연결 설정하기";
        WebConnectionSetupButton.Content = webReady ? "연결·동기화 설정" : "등록 코드로 PC 연결";
        WebManagementHintText.Text = webReady
            ? "브라우저에서 웹 시간표를 편집합니다. 저장한 뒤 아래의 PC 적용 결과를 확인하세요."
            : "처음에는 웹에서 등록 코드를 발급하고 이 PC를 연결하세요. 연결 설정에서 웹 시간표 동기화를 "
              + "허용한 뒤 부모 비밀번호로 저장합니다.";
        if (WebManagementReadinessText is not null)
            WebManagementReadinessText.Text = "PC 연결: " + (webReady ? "완료" : "연결 전")
                + " · " + _viewModel.WebOptionsSummary;
    }

    /// <summary>
    /// Goes to connection setup when no web address exists. With unsaved edits, it confirms that
    /// they stay only in this window. The destination is checked again after the modal dialog,
    /// since a pending enrollment or check can change the connection while the dialog is open.
    /// </summary>
    private void OnOpenWebManagement(object sender, RoutedEventArgs args)
    {
        if (WebManageDestination == "server") { OnOpenServer(sender, args); return; }
        if (WebManageNeedsDraftConfirmation
            && !ThemedDialog.ConfirmAction(this, _theme, "입력을 보관하고 웹을 열까요?",
                "이 PC에서 작성 중인 입력은 아직 저장되지 않았습니다. 이 창의 입력을 그대로 보관하고 브라우저를 엽니다.\n\n"
                + "웹에서 설정을 바꾼 뒤 PC에서도 저장하려면 최신 시간표를 확인해 주세요.",
                "입력 보관 · 웹 열기"))
            return;
        if (WebManageDestination == "server") { OnOpenServer(sender, args); return; }
        OnOpenWebSchedule(sender, args);
    }

    private void OnOpenLocalScheduleEditor(object sender, RoutedEventArgs args)
        => OnOpenSchedule(sender, args);

    /// <summary>
    /// One-second timer that drives the clock refresh and polling. It is started on load and
    /// stopped on close.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Builds the view model over a settings store that uses the same client, then loads theme and
    /// layout and fills in the Windows account description. Service installation is offered only
    /// when not running as a service and the data root is the per-user preview folder under local
    /// application data, compared without case.
    /// </summary>
    internal MainWindow(PathProvider paths, LogManager log, RuntimeClient client)
    {
        _paths = paths;
        _client = client;
        _viewModel = new MainViewModel(paths, log, new RuntimeSettingsStore(client));
        _theme = new ThemeController(paths);
        InitializeComponent();
        HomeDailyUsageText.TextWrapping = TextWrapping.Wrap;
        PresentHomeUsageUnavailable();
        VersionText.Text = "버전 1.11.1 · PC 시간 제어";
        WindowsAccountText.Text = WindowsAccountContext.Current() switch
        {
            WindowsAccountKind.Standard =>
                "현재 Windows 계정: 표준 사용자 · 서비스를 설치하면 일반 권한의 종료 시도를 제한합니다. 자녀에게 Windows 관리자 비밀번호를 공유하지 마세요.",
            WindowsAccountKind.Administrator =>
                "현재 Windows 계정: 관리자 · 관리자 권한으로 관리 서비스를 종료하거나 제거할 수 있습니다. 자녀는 별도의 표준 사용자 계정으로 사용해야 합니다.",
            WindowsAccountKind.ElevatedProcess =>
                "현재 Windows 계정: 관리자 (일반 권한으로 앱 실행 중) · 작업 관리자를 관리자 권한으로 열면 관리 서비스를 종료할 수 있습니다. 자녀는 별도의 표준 사용자 계정으로 사용해야 합니다.",
            _ =>
                "현재 Windows 계정 권한을 확인하지 못했습니다. 자녀 계정이 표준 사용자인지 Windows 설정에서 확인하세요. 관리자 권한에서는 관리 서비스를 종료할 수 있습니다."
        };
        WindowsAccountSummaryText.Text = WindowsAccountText.Text;
        InstallServiceButton.IsEnabled = !client.IsService
            && paths.Root.Equals(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Galnolio",
                "Preview"), StringComparison.OrdinalIgnoreCase);
        RemoveServiceButton.IsEnabled = client.IsService;
        AutoOnButton.IsEnabled = AutoOffButton.IsEnabled = client.IsService;
        OpenLogsButton.IsEnabled = !client.IsService;
        DataContext = _viewModel;
        _viewModel.PropertyChanged += OnDraftPresentationChanged;
        UpdateContextualOptions();
        ThemePicker.ItemsSource = ThemeController.Choices;
        ThemePicker.SelectedValue = _theme.Selection;
        _themeReady = true;
        _previewTimer.Tick += OnClockTick;
        Closed += (_, _) =>
        {
            // Close the user's management session immediately.
            try
            {
                // Logs out the session when a token exists, unless the window is closing after a
                // stop. An I/O failure is ignored because the window is going away.
                if (!_closingAfterStop && _client.Token is not null)
                    _client.Require(new RuntimeRequest { Command = "logout" });
            }
            catch (IOException) { }
            _closed = true;
            _viewModel.PropertyChanged -= OnDraftPresentationChanged;
            _previewTimer.Stop();
            _previewTimer.Tick -= OnClockTick;
            _theme.Dispose();
        };
        PageContainer.SizeChanged += (_, _) => UpdateResponsiveHeader(PageContainer.ActualWidth);
        SidebarShell.SizeChanged += (_, _) => UpdateResponsiveSidebar(SidebarShell.ActualHeight);
        FitToWorkArea(SystemParameters.WorkArea);
    }

    /// <summary>
    /// Sizes the window to the area WindowViewport.Available reports. Example: 1000 by 700
    /// available gives a minimum of 880 by 640 and a size of 1000 by 700; 1920 by 1040 gives a size
    /// of 1120 by 820.
    /// </summary>
    internal void FitToWorkArea(Rect workArea)
    {
        var available = WindowViewport.Available(workArea);
        var (availableWidth, availableHeight) = (available.Width, available.Height);
        MinWidth = Math.Min(880, availableWidth);
        MinHeight = Math.Min(640, availableHeight);
        Width = Math.Min(1120, availableWidth);
        Height = Math.Min(820, availableHeight);
    }

    /// <summary>
    /// Rearranges the header by width. Under 270 the release badge is hidden. Under 440 the theme
    /// controls and auth actions move to row 1, column 0, with wider spans and left alignment.
    /// Example: 350 is compact with the badge still shown.
    /// </summary>
    internal void UpdateResponsiveHeader(double availableWidth)
    {
        var compact = availableWidth < 440; ReleaseBadge.Visibility = availableWidth < 270 ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetRow(ThemeControlsPanel, compact ? 1 : 0); Grid.SetColumn(ThemeControlsPanel, compact ? 0 : 1);
        Grid.SetColumnSpan(ThemeControlsPanel, compact ? 2 : 1);
        ThemeControlsPanel.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        Grid.SetColumnSpan(BreadcrumbPanel, compact ? 2 : 1);
        Grid.SetRow(ParentAuthActions, compact ? 1 : 0); Grid.SetColumn(ParentAuthActions, compact ? 0 : 2);
        Grid.SetColumnSpan(ParentAuthActions, compact ? 3 : 1);
        ParentAuthActions.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        ParentAuthActions.Margin = compact ? new Thickness(0, 16, 0, 0) : new Thickness(0);
        Grid.SetColumnSpan(ParentAuthCopy, compact ? 2 : 1);
        ParentAuthCopy.Margin = compact ? new Thickness(0) : new Thickness(0, 0, 20, 0);
    }

    /// <summary>
    /// Selects the home page, loads logs and time, starts the timer, polls status and reads the
    /// connection. The local read is synchronous, so the next check sees its result.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        HomeNav.IsChecked = true; _viewModel.RefreshLogs(); _viewModel.RefreshCurrentTime();
        _previewTimer.Start(); RefreshRuntime(); RefreshServerLocal();
        // In service mode with no enrollment, the web page is opened first.
        if (_client.IsService && _serverConnection is null) WebNav.IsChecked = true;
    }

    /// <summary>
    /// With a one-second interval, status is polled about every three seconds. RefreshRuntime
    /// itself skips a tick while a poll is still running.
    /// </summary>
    private void OnClockTick(object? sender, EventArgs args)
    {
        _viewModel.RefreshCurrentTime();
        if (++_ticks % 3 == 0) RefreshRuntime();
    }

    /// <summary>
    /// Polls status asynchronously with a 2000 timeout argument. It skips while another poll, an
    /// auth dialog, closing or the lock is active. The presentation generation and token are
    /// captured before awaiting. A result is shown only if neither has changed, and the listed
    /// failures show the disconnected state under the same check.
    /// </summary>
    private async void RefreshRuntime()
    {
        if (_checkingRuntime || _authDialogOpen || _closed || _parentViewLocked) return;
        _checkingRuntime = true;
        var generation = _runtimePresentationGeneration;
        var requestToken = _client.Token;
        try
        {
            var status = await _client.SendAsync(
                new RuntimeRequest { Command = "status" }, 2000);
            if (CanPresentRuntimePoll(generation, requestToken))
                ShowRuntimeStatus(status);
        }
        catch (Exception exception) when (
            exception is IOException or OperationCanceledException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            if (CanPresentRuntimePoll(generation, requestToken))
                PresentRuntimeStatusUnavailable();
        }
        finally { _checkingRuntime = false; }
    }

    /// <summary>
    /// All three window flags must be clear and both the generation and the token unchanged.
    /// </summary>
    private bool CanPresentRuntimePoll(long generation, string? requestToken)
        => !_closed && !_authDialogOpen && !_parentViewLocked
            && generation == _runtimePresentationGeneration && requestToken == _client.Token;

    /// <summary>
    /// Shows the service as unavailable. Both generations are bumped so every in-flight poll and
    /// time-info reply is dropped. The disconnected flag chooses between a lost connection and a
    /// reply that was not Ok. The status, recovery snapshot and settings editing are cleared, the
    /// draft list stays on screen, and the notice asks for a reload after reconnection.
    /// </summary>
    private void PresentRuntimeStatusUnavailable(bool disconnected = true)
    {
        _runtimePresentationGeneration++;
        _appliedQueryGeneration++;
        RuntimeStatusText.Text = disconnected
            ? "관리 서비스 연결 끊김 · 앱을 다시 열어 주세요"
            : "관리 서비스 응답 확인 필요 · 다시 연결한 뒤 확인하세요";
        AuthStateText.Text = "연결 확인 필요";
        RuntimeProtectionText.Text = "현재 관리 서비스의 보호 상태를 확인할 수 없습니다. 앱을 다시 열어 서비스 실행 여부를 확인하세요.";
        ModeBanner.Text = "관리 서비스 연결을 확인할 수 없습니다. 기존 종료 설정은 관리 서비스에서 계속 적용될 수 있습니다.";
        ShutdownStatusText.Text = "실제 종료 상태 확인 필요";
        EnableShutdownButton.IsEnabled = DisableShutdownButton.IsEnabled = false;
        ControlModeText.Text = "연결 확인 필요";
        HomeUsageStateText.Text = "관리 서비스 연결 확인 필요";
        HomeDeadlineText.Text = "현재 종료 예정 시각을 확인할 수 없습니다.";
        HomeControlDetailText.Text = "기존 제한은 서비스에서 계속 적용될 수 있습니다. 다시 연결한 뒤 상태를 확인하세요.";
        HomeSyncText.Text = "PC 관리 서비스의 최근 서버 확인 결과를 읽지 못했습니다.";
        PresentHomeUsageUnavailable();
        CancelRemoteShutdownButton.IsEnabled = false;
        RemoteShutdownText.Text = "관리 서비스 연결을 확인할 수 없습니다. 예약·종료 상태는 다시 연결한 뒤 확인하세요.";
        _lastRuntimeStatus = null; _controlRecovery = null; PresentControlRecovery(null);
        _viewModel.SetSettingsInteractionAllowed(false);
        PresentManagementStatus(null); PresentUsageAccountingUnavailable();
        _viewModel.PresentControlTime(null);
        _viewModel.PresentAppliedLogicalDay(null);
        ScheduleRefreshText.Text = "연결 끊김 · 아래 목록은 이 창에 마지막으로 불러온 시간표입니다.";
        RemoteChangeText.Text = "PC 관리 서비스의 최신 시간표를 확인하지 못했습니다. 연결 복구 후 PC 적용본 다시 읽기를 눌러 주세요.";
        RemoteChangeNotice.Visibility = Visibility.Visible;
        UpdateContextualOptions();
    }

    /// <summary>
    /// Central presentation of a status reply; it is ignored while locked or closed. The generation
    /// bump makes any poll started earlier stale. A reply that is not Ok becomes the unavailable
    /// state. Otherwise the reply is stored and recovery state captured, then the sections are
    /// presented in order: session and sync, protection, shutdown, boot, banner, home, usage,
    /// options, web, recovery and boot pending. Later steps overwrite texts from earlier ones.
    /// </summary>
    private void ShowRuntimeStatus(RuntimeReply status)
    {
        if (_parentViewLocked || _closed) return;
        _runtimePresentationGeneration++;
        if (!status.Ok)
        {
            PresentRuntimeStatusUnavailable(disconnected: false);
            return;
        }
        _lastRuntimeStatus = status;
        CaptureControlRecovery(status);
        _viewModel.SetSettingsInteractionAllowed(status.Ok && status.SessionValid);
        _viewModel.PresentControlTime(status.TimeContext);
        if (!status.SessionValid)
        {
            // An expired session invalidates any pending time-info and clears the applied day.
            _appliedQueryGeneration++;
            _viewModel.PresentAppliedLogicalDay(null);
            ScheduleRefreshText.Text = "부모 인증 만료 · 아래 목록의 최신 상태를 확인할 수 없습니다.";
            RemoteChangeText.Text = "웹에서 저장한 시간표는 서비스에서 계속 적용됩니다. 이 설정창은 부모 인증 만료 후 자동 갱신하지 않습니다. PC 적용본 다시 읽기를 눌러 재인증해 주세요.";
            RemoteChangeNotice.Visibility = Visibility.Visible;
        }
        else if (status.WebSync is { } webSync)
        {
            ServerSyncStatusText.Text = (webSync.Enabled ? webSync.State : "웹 시간표 동기화 꺼짐")
                + (webSync.LastSuccess is { } lastWebSync ? " · 최근 확인 " + ServiceTimePresentation.Format(lastWebSync, status.TimeContext, "MM.dd HH:mm:ss") : "")
                + (webSync.AppliedVersion > 0 ? " · 웹 변경 " + webSync.AppliedVersion : "");
            HomeServerLastCheckText.Text = "서버 마지막 확인: "
                + (webSync.LastSuccess is { } lastServer ? ServiceTimePresentation.Format(lastServer, status.TimeContext, "MM.dd HH:mm:ss") : "아직 확인하지 않음");
            HomeSyncText.Text = webSync.Enabled
                ? webSync.State + (webSync.AppliedVersion > 0 ? " · 적용 버전 " + webSync.AppliedVersion : " · 웹 시간표 수신 대기")
                : "웹 시간표 동기화가 꺼져 있습니다. 연결 설정에서 허용한 뒤 저장하세요.";
            // The service's local schedule revision differs from the draft's. The draft is
            // reloaded automatically only when it is editable and has no unsaved changes;
            // otherwise the older list and a notice stay. Example: service 12 and draft 11 with
            // unsaved edits shows "#11" and "#12" and keeps the edits.
            if (webSync.LocalRevision != _viewModel.Draft.Revision)
            {
                RemoteChangeText.Text =
                    "관리 서비스의 시간표가 변경되었습니다. 이 창의 저장하지 않은 입력을 보존하고 있어 이전 목록을 표시합니다. PC 적용본 다시 읽기로 확인해 주세요.";
                if (_viewModel.CanEdit && !_viewModel.HasUnsavedChanges)
                {
                    try { _viewModel.ReloadSaved(); }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                        or JsonException or InvalidDataException)
                    { RemoteChangeText.Text = _viewModel.Status; }
                }
                // Compared again because the reload may have brought the draft up to the service
                // revision.
                RemoteChangeNotice.Visibility = webSync.LocalRevision != _viewModel.Draft.Revision
                    ? Visibility.Visible : Visibility.Collapsed;
                if (webSync.LocalRevision != _viewModel.Draft.Revision)
                    HomeSyncText.Text += " · 이 창은 이전 목록입니다. PC 적용본 다시 읽기를 눌러 주세요.";
            }
            else
            {
                RemoteChangeNotice.Visibility = Visibility.Collapsed;
            }
            ScheduleRefreshText.Text = webSync.LocalRevision != _viewModel.Draft.Revision
                ? $"이 창 #{_viewModel.Draft.Revision} · 관리 서비스 최신 #{webSync.LocalRevision} · 새로 불러오기 필요"
                : $"관리 서비스와 같은 시간표 #{webSync.LocalRevision} · 웹 적용 버전 {webSync.AppliedVersion}"
                    + (_viewModel.HasUnsavedChanges ? " · 저장하지 않은 편집 중" : "");
        }
        RuntimeStatusText.Text = (status.ProtectedService ? "Windows Bralazo.Runtime" : "Galnolio 관리 서비스 · 일반 모드") + $" (PID {status.ProcessId})";
        RuntimeProtectionText.Text = status.ProtectedService
            ? "표준 사용자 권한의 중지·강제 종료·파일 변경을 제한합니다. 비정상 종료는 5초·30초·120초 후 최대 3회 복구합니다. 설정 앱이나 알림을 닫아도 서비스는 계속 실행됩니다."
            : "현재 일반 모드입니다. EXE를 여는 것만으로는 종료 방어가 적용되지 않습니다. 서비스 설치 후 보호와 장애 복구가 적용됩니다. 일반 모드에서는 실제 PC 종료를 실행하지 않습니다.";
        var enabled = status.Shutdown?.Enabled ?? false;
        var remote = RemoteShutdownPresentation.From(status);
        PresentManagementStatus(status);
        RemoteShutdownText.Text = remote.Text;
        CancelRemoteShutdownButton.Content = remote.CancelLabel;
        CancelRemoteShutdownButton.Visibility = remote.ShowCancel ? Visibility.Visible : Visibility.Collapsed;
        CancelRemoteShutdownButton.IsEnabled = remote.CanCancel;
        BootStatusText.Text = status.Boot is not { } boot
            ? "서비스에서 부모 인증 후 부팅 상태를 확인할 수 있습니다."
            : !boot.Known ? "부팅 정보를 확인할 수 없어 실제 종료를 보류합니다."
            : boot.Bypassed ? "이번 부팅은 해제됨 · 새 부팅에서 일정 제어를 다시 적용합니다."
            : "현재 부팅의 준비 마감: " + ServiceTimePresentation.Format(boot.GraceUntilUtc, status.TimeContext, "MM-dd HH:mm:ss");
        BypassBootButton.IsEnabled = status.SessionValid && status.Boot is { Known: true, Bypassed: false };
        ResumeBootButton.IsEnabled = status.SessionValid && status.Boot is { Known: true, Bypassed: true };
        // Enable and disable follow CanControlShutdown and the current enabled state. Later steps
        // may disable them further.
        EnableShutdownButton.IsEnabled = status.CanControlShutdown && !enabled;
        DisableShutdownButton.IsEnabled = status.CanControlShutdown && enabled;
        // Phase codes map to status texts. An unknown or missing phase asks for re-authentication.
        ShutdownStatusText.Text = status.Shutdown?.Phase switch
        {
            "awaiting-first-policy" => "실제 종료 준비됨 · 첫 시간표를 기다립니다. 웹에서 시간표를 저장해 주세요.",
            "watching" => "실제 종료 켜짐 · 저장한 시간표와 하루 한도에 따라 종료를 요청합니다.",
            "warning" => "종료 전 경고 중 · " + ServiceTimePresentation.Format(status.Shutdown.DeadlineUtc, status.TimeContext, "HH:mm:ss") + " 예정",
            "grace" => "켜기 후 준비 시간 · " + ServiceTimePresentation.Format(status.Shutdown.DeadlineUtc, status.TimeContext, "HH:mm:ss") + "까지",
            "requested" => ShutdownDeliveryPresentation.ParentMessage(ShutdownDeliveryState.Sent),
            "failed" => "정상 종료 요청 실패 (Windows 오류 " + status.Shutdown.ErrorCode + "). 이 차단 구간에서는 자동으로 재시도하지 않습니다.",
            "uncertain" => ShutdownDeliveryPresentation.ParentMessage(ShutdownDeliveryState.Unknown),
            "clock-paused" => "시계 또는 시간대 변경을 확인해 주세요. PC 상태에서 부모 승인을 받을 수 있습니다.",
            "needs-schedule" => "저장된 일정을 확인해 주세요. 종료 요청을 보류하고 있습니다.",
            "due" => "저장된 일정의 종료 시각에 도달했습니다.",
            "unavailable" => "서비스 설치가 필요합니다. 설치·복구를 진행해 주세요.",
            "off" => "실제 종료 꺼짐 · 시간표 동기화는 계속 사용할 수 있습니다.",
            _ => "부모 재인증 후 실제 종료 상태를 확인할 수 있습니다."
        };
        // A pending clock confirmation replaces the phase text, except while a shutdown is
        // requested or the first policy is awaited.
        if (status.Protection?.Warnings.Contains("clock-confirmation-required") == true
            && status.Shutdown?.Phase != "requested" && status.Shutdown?.Phase != "awaiting-first-policy")
        {
            ShutdownStatusText.Text = "PC 시각을 확인하기 전까지 제한을 유지합니다. PC 상태에서 서버 확인 또는 부모 시각 승인을 진행하세요.";
        }
        // Banner priority: expired session, awaiting first policy, clock confirmation, unknown
        // boot, bypassed boot, disabled, then enabled.
        ModeBanner.Text = !status.SessionValid
            ? "부모 재인증이 필요합니다. 기존 종료 설정은 관리 서비스에서 계속 적용됩니다."
            : enabled && status.Shutdown?.Phase == "awaiting-first-policy"
                ? "첫 시간표를 기다리고 있습니다. 등록 전에는 시간표에 따른 종료를 요청하지 않습니다."
                : enabled && status.Protection?.Warnings.Contains("clock-confirmation-required") == true
                    ? "PC 시각 확인이 필요합니다. 웹 변경 확인 또는 부모 시각 승인 전까지 제한을 유지합니다."
                : enabled && status.Boot is { Known: false }
                    ? "부팅 정보를 확인할 수 없어 실제 종료를 보류하고 있습니다."
                : enabled && status.Boot?.Bypassed == true
                    ? "이번 부팅만 해제되어 있습니다. 다음 부팅에서 일정 제어를 다시 적용합니다."
                : !enabled
                    ? "실제 종료가 꺼져 있습니다. 시간표 동기화는 유지되며 부모 설정에서 다시 켤 수 있습니다."
                    : "실제 종료가 켜져 있습니다. 설정 창을 닫아도 적용됩니다. 변경 사항을 저장해도 기존 실제 종료 설정을 유지합니다.";
        ControlModeText.Text = !status.SessionValid ? "재인증 필요" : enabled ? "실제 종료 켜짐" : "실제 종료 꺼짐";
        // With shutdown enabled, an unknown or bypassed boot puts the boot text into the shutdown
        // status and marks control as held.
        if (enabled && status.Boot is { Known: false } or { Bypassed: true })
        {
            ShutdownStatusText.Text = BootStatusText.Text;
            ControlModeText.Text = "종료 제어 보류";
        }
        if (status.SessionValid && remote.ShowBanner)
        {
            ModeBanner.Text = remote.Text;
            ControlModeText.Text = remote.Label;
        }
        // Precedence of the shutdown status: a final warning overrides earlier text, and a
        // non-None delivery state from the child control state overrides the warning.
        var finalShutdownWarning = FinalShutdownWarning(status, DateTimeOffset.UtcNow);
        if (finalShutdownWarning is not null) ShutdownStatusText.Text = finalShutdownWarning;
        var shutdownDelivery = ShutdownDeliveryPresentation.FromControlState(status.ChildTimeInfo?.ControlState);
        if (shutdownDelivery != ShutdownDeliveryState.None)
            ShutdownStatusText.Text = ShutdownDeliveryPresentation.ParentMessage(shutdownDelivery);
        AuthStateText.Text = status.SessionValid
            ? "부모 인증 완료"
            : "부모 재인증 필요";
        AuthPolicySummary.Text =
            $"빈 비밀번호: {(status.AllowEmptyPassword ? "허용" : "허용 안 함")} · 복구 코드: {(status.RecoveryEnabled ? "사용" : "사용 안 함")}";
        PresentHomeStatus(status);
        PresentUsageAccounting(status);
        UpdateContextualOptions();
        RefreshWebManagementState();
        PresentControlRecovery(status); PresentBootControlPending();
        // Time-info is requested only after load, with a valid session, no required recovery and
        // certain shutdown history.
        if (IsLoaded && status.SessionValid && !_controlRecoveryRequired && !_shutdownHistoryUncertain) RefreshAppliedTime();
    }

    /// <summary>
    /// Picks the most urgent shutdown text; an invalid session yields null. A real-shutdown warning
    /// notification gives a countdown rounded up and clamped at zero: a deadline 10.2 seconds ahead
    /// shows 11, and a passed one shows 0. Otherwise a listed control state uses its control
    /// message, and a blocked state uses its general message. The next blocked time, formatted in
    /// the reply's time context, or its label is appended when present.
    /// </summary>
    internal static string? FinalShutdownWarning(RuntimeReply status, DateTimeOffset observedOsUtc)
    {
        if (!status.SessionValid) return null;
        if (status.Notification is { RealShutdown: true, Phase: "warning", DeadlineUtc: { } notificationDeadline })
        {
            var seconds = (long)Math.Ceiling((notificationDeadline - observedOsUtc).TotalSeconds);
            return (status.Notification.Remote ? "부모의 웹 종료 요청 · " : "시간표·하루 한도 · ")
                + "종료 요청까지 " + Math.Max(0, seconds) + "초";
        }
        if (status.ChildTimeInfo is not { } info) return null;
        var raw = info.ControlState switch
        {
            "remote-waiting" or "boot-preparing"
                or "emergency-hold" or "editing-grace"
                or "remote-clock-check" or "clock-confirmation"
                or "shutdown-requested" or "shutdown-uncertain"
                or "needs-setup" or "legacy-time-check"
                or "awaiting-first-policy" or "shutdown-failed"
                or "shutdown-warning" => info.ControlMessage,
            _ => info.State == "blocked" ? info.Message : null
        };
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var until = info.NextBlockedAtUtc is { } next
            ? ServiceTimePresentation.Format(next, status.TimeContext, "MM-dd HH:mm:ss")
            : info.NextBlockedLabel;
        return raw.Trim() + (string.IsNullOrWhiteSpace(until) ? "" : " · 사용 종료 예정: " + until);
    }

    /// <summary>
    /// Fills the home protection warnings, the clock and policy repair buttons, and the usage
    /// texts. An expired session writes re-authentication texts and stops there. Without usage
    /// data, the usage area shows as unknown.
    /// </summary>
    private void PresentHomeStatus(RuntimeReply status)
    {
        HomeProtectionWarningText.Text = status.Protection?.Warnings is { Length: > 0 } warnings
            ? string.Join("\n", warnings.Select(ProtectionWarningLabel))
            : "";
        HomeProtectionWarningText.Visibility = HomeProtectionWarningText.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        AcknowledgeClockButton.Visibility = status.Protection?.TimeIntegrityWarning == true
            ? Visibility.Visible : Visibility.Collapsed;
        AcknowledgeClockButton.IsEnabled = status.SessionValid;
        ProtectionRepairCard.Visibility = status.Protection is { TimeIntegrityWarning: true }
            or { PolicyUnavailable: true } or { SettingsRecovered: true }
                ? Visibility.Visible : Visibility.Collapsed;
        ParentProtectionWarningText.Text = HomeProtectionWarningText.Text;
        ParentAcknowledgeClockButton.Visibility = AcknowledgeClockButton.Visibility;
        ParentAcknowledgeClockButton.IsEnabled = status.SessionValid;
        RepairPolicyButton.Visibility = status.Protection?.PolicyUnavailable == true
            ? Visibility.Visible : Visibility.Collapsed;
        RepairPolicyButton.IsEnabled = status.SessionValid;
        if (!status.SessionValid)
        {
            HomeUsageStateText.Text = "부모 재인증 필요";
            HomeDeadlineText.Text = "종료 예정: 인증 후 확인할 수 있습니다.";
            HomeControlDetailText.Text = "기존 제한은 서비스에서 계속 적용됩니다. 부모 설정에서 재인증하세요.";
            HomeSyncText.Text = "부모 인증이 만료되어 최근 웹 적용 상태를 확인할 수 없습니다.";
            PresentHomeUsageUnavailable();
            return;
        }
        HomeUsageStateText.Text = "관리 서비스의 현재 사용 상태 확인 중";
        HomeDeadlineText.Text = "관리 서비스에 적용된 종료 예정 확인 중";
        HomeControlDetailText.Text = "시간표·하루 한도·추가 허용·긴급 보류·웹 종료 요청을 함께 확인합니다. "
            + "이 창의 미저장 편집 내용은 포함하지 않습니다.";
        var usage = status.Usage;
        if (usage is null)
        {
            PresentHomeUsageUnavailable();
            return;
        }
        // Example: 3700 seconds used and 1800 remaining with a 90-minute limit shows 61 and 30
        // minutes. A ready carryover shows the total remaining instead.
        HomeDailyUsageText.Text = usage.Enabled
            ? $"{MinutesLabel(usage.UsedSeconds)} 사용 · {MinutesLabel(usage.RemainingSeconds)} 남음 / {usage.LimitMinutes}분"
            : $"하루 한도 사용 안 함 · 오늘 {MinutesLabel(usage.UsedSeconds)} 사용";
        if (usage.Enabled && usage.CarryState is "ready")
            HomeDailyUsageText.Text = $"{MinutesLabel(usage.UsedSeconds)} 사용 · 총 {MinutesLabel(usage.RemainingSeconds)} 남음";
        HomeCarryoverText.Text = CarryoverPresentation.From(usage, status.TimeContext);
        // A pending usage confirmation replaces the daily text. It also replaces the carryover
        // text, unless carryover is null or disabled.
        if (status.UsageAccounting?.RequiresConfirmation == true)
        {
            HomeDailyUsageText.Text = "오늘 사용량과 하루 한도 남음을 확정하지 않았습니다. 아래 ‘사용 기록 확인’에서 부모가 확인·정정해 주세요.";
            if (usage.CarryState is not (null or "disabled"))
                HomeCarryoverText.Text = "사용 기록 확인 전에는 이월 잔액을 확정하지 않습니다.";
        }
        HomeExtraTimeText.Text = usage is { State: "extra", ExtraUntilUtc: { } until }
            ? "추가 허용 마감: " + ServiceTimePresentation.Format(until, status.TimeContext, "MM.dd HH:mm:ss")
            : "로그인 상태에서 PC가 깨어 있는 시간을 셉니다. 화면 잠금·자리 비움·같은 PC에서 부모가 사용하는 시간도 포함합니다. 절전·로그아웃·전원 꺼짐은 제외합니다.";
        PresentExtraTimeReadiness(status);
    }

    /// <summary>
    /// Applies extra-time readiness to the buttons and hint, and returns the presentation so
    /// callers can test CanGrant or CanCancel. A null status yields the presentation for no status.
    /// </summary>
    private ExtraTimePresentation PresentExtraTimeReadiness(RuntimeReply? status)
    {
        var presentation = ExtraTimePresentation.From(status);
        Extra15Button.IsEnabled = Extra30Button.IsEnabled = presentation.CanGrant;
        CancelAllExtraButton.IsEnabled = presentation.CanCancel;
        ExtraTimeReadinessText.Text = presentation.HoldMessage;
        ExtraTimeReadinessText.Visibility = presentation.HoldMessage.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
        return presentation;
    }

    /// <summary>
    /// Resets the usage texts and extra-time controls to unknown, including earlier grant feedback.
    /// </summary>
    private void PresentHomeUsageUnavailable()
    {
        HomeDailyUsageText.Text = "현재 사용량 확인 필요";
        HomeCarryoverText.Text = "";
        HomeExtraTimeText.Text = "최신 사용량과 추가 허용 마감은 관리 서비스 연결·부모 인증 확인 후 표시됩니다.";
        ExtraGrantFeedbackText.Text = "";
        PresentExtraTimeReadiness(null);
    }

    /// <summary>
    /// Start of any authentication. Bumping the generation drops in-flight polls, and clearing the
    /// status blocks readiness checks until a new reply arrives.
    /// </summary>
    private void BeginRuntimeAuthentication()
    {
        _runtimePresentationGeneration++;
        _lastRuntimeStatus = null;
        PresentHomeUsageUnavailable();
    }

    /// <summary>
    /// Maps protection warning codes to texts. An unknown code is shown as the raw code.
    /// </summary>
    private static string ProtectionWarningLabel(string warning) => warning switch
    {
        "clock-changed" => "PC 시계 또는 시간대 변경을 감지했습니다. 현재 날짜·시각·시간대가 맞는지 확인해 주세요.",
        "clock-confirmation-required" => "승인된 PC 시각을 확인해야 합니다. 마지막 승인 후 72시간이 지났거나 시각·시간대가 바뀌었을 수 있습니다. 인터넷 연결 후 ‘웹 변경 지금 확인’을 누르거나 부모가 ‘시계 변경 확인 · 부모 승인’으로 현재 날짜·시간대를 승인하세요. 확인 전까지 제한을 유지합니다.",
        "settings-recovered" => "손상된 설정을 승인된 사본에서 복구했습니다. 사용 시간 설정을 확인해 주세요.",
        "policy-unavailable" => "사용 시간 설정의 승인된 사본을 읽지 못했습니다. 부모 설정에서 손상된 시간표를 복구해 주세요.",
        "control-recovery-required" => "종료 제어 기록을 확인하지 못했습니다. 이 창 위쪽의 ‘종료 제어 기록 복구 · 부모 승인’을 사용하세요. 기존 제한이 정상 실행 중이라고 판단하지 마세요.",
        "shutdown-history-unknown" => "이 부팅의 이전 종료 전달 여부를 확인할 수 없습니다. 중복 요청을 보류합니다. 문서를 저장하고 PC를 다시 시작해 주세요.",
        "usage-unavailable" => "오늘 사용한 시간 기록을 읽거나 저장하지 못했습니다. 부모 설정과 실행 기록을 확인해 주세요.",
        "boot-unavailable" => "Windows 부팅 정보를 확인하지 못했습니다. 부모 설정에서 부팅 상태를 확인해 주세요.",
        "boot-control-pending" => "현재 부팅의 제어 기록을 읽거나 저장하는 중입니다. 잠시 후 자동으로 다시 시도합니다. 저장 공간과 파일 잠금 상태를 확인해 주세요. 저장이 완료될 때까지 종료 요청과 추가 시간 허용·취소를 보류합니다.",
        "shutdown-failed" => "Windows 종료 요청이 실패했거나 결과를 확인할 수 없습니다. 부모 설정에서 종료 상태를 확인해 주세요.",
        "shutdown-still-running" => "종료 요청 후에도 PC가 실행 중입니다. 열려 있는 앱과 부모 설정의 종료 상태를 확인해 주세요.",
        _ => warning,
    };

    /// <summary>
    /// Grants extra minutes from the button tag, accepting only 15, 30 or 60, so a tag of "45" does
    /// nothing. Readiness is checked before and after authorization because the dialog refreshes
    /// status. The feedback shows the resulting deadline from the reply when one is present.
    /// </summary>
    private void OnGrantExtraTime(object sender, RoutedEventArgs args)
    {
        if (sender is not Button { IsEnabled: true, Tag: string tag }
            || !int.TryParse(tag, out var minutes)
            || minutes is not (15 or 30 or 60))
            return;
        if (!PresentExtraTimeReadiness(_lastRuntimeStatus).CanGrant) return;
        if (!AuthorizeAction("grant-extra-time")) return;
        if (!PresentExtraTimeReadiness(_lastRuntimeStatus).CanGrant) return;
        try
        {
            var reply = _client.Require(new RuntimeRequest
            {
                Command = "grant-extra-time",
                ExtraMinutes = minutes
            });
            ShowRuntimeStatus(reply);
            ExtraGrantFeedbackText.Text = reply.Usage?.ExtraUntilUtc is { } until
                ? "추가 허용 적용 완료 · 최종 허용 마감 "
                    + ServiceTimePresentation.Format(until, reply.TimeContext, "MM.dd HH:mm:ss")
                    + " · 남은 추가 시간에 이어서 누적하며 앞으로 최대 24시간입니다."
                : "추가 허용을 적용했습니다. 위의 최종 허용 마감을 확인해 주세요.";
            _viewModel.RefreshCurrentTime();
        }
        catch (IOException exception)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
        }
    }

    /// <summary>
    /// Approves the current Windows time and time zone. The dialog shows the local time and the
    /// zone display name so the parent can check them. The mutation block is checked before the
    /// dialog and again after authorization.
    /// </summary>
    private void OnAcknowledgeClock(object sender, RoutedEventArgs args)
    {
        if (ControlMutationBlocked) return;
        if (!ThemedDialog.ConfirmAction(this, _theme, "현재 Windows 시각·시간대를 승인할까요?",
            "현재 날짜·시각: " + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss")
            + "\n시간대: " + TimeZoneInfo.Local.DisplayName
            + "\n\n올바른 날짜와 시간대인지 확인한 뒤 부모 비밀번호로 승인하세요. 남아 있던 준비시간은 늘리지 않습니다.",
            "확인 후 부모 승인"))
            return;
        if (!AuthorizeAction("acknowledge-clock"))
            return;
        if (ControlMutationBlocked) return;
        try
        {
            ShowRuntimeStatus(_client.Require(new RuntimeRequest { Command = "acknowledge-clock" }));
        }
        catch (IOException exception)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
        }
    }

    /// <summary>
    /// Resets a damaged policy after confirmation and authorization, then explains the short window
    /// for saving a proper schedule.
    /// </summary>
    private void OnRepairPolicy(object sender, RoutedEventArgs args)
    {
        if (!ThemedDialog.ConfirmAction(this, _theme, "손상된 시간표를 복구할까요?",
            "마지막 승인본도 없을 때 기본 전체 차단 설정으로 복구합니다. 기존 실제 종료 설정과 종료 마감은 "
            + "유지합니다.\n\n복구용 준비시간 5분 안에 이 창을 닫고 다시 열어 원하는 시간표를 저장해 주세요. "
            + "웹의 명시적 종료 요청은 이 준비시간으로 취소하지 않습니다.",
            "부모 승인 후 복구"))
            return;
        if (!AuthorizeAction("repair-policy"))
            return;
        try
        {
            ShowRuntimeStatus(_client.Require(new RuntimeRequest { Command = "repair-policy" }));
            ThemedDialog.ShowInfo(this, _theme,
                "시간표를 기본 전체 차단 상태로 복구했습니다. 복구용 준비시간 5분 안에 이 창을 닫고 다시 열어 원하는 일정과 하루 사용 한도를 저장해 주세요. 기존 실제 종료 설정과 웹 종료 요청은 유지됩니다.");
        }
        catch (IOException exception)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
        }
    }

    /// <summary>
    /// A null property name means all properties changed, so both refreshes run.
    /// </summary>
    private void OnDraftPresentationChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is null or nameof(MainViewModel.CanSave)
            or nameof(MainViewModel.HasUnsavedChanges))
            UpdateContextualOptions();
        if (args.PropertyName is null or nameof(MainViewModel.HasUnsavedChanges))
            RefreshWebManagementState();
    }

    /// <summary>
    /// Management status is shown only while unlocked, with a session-valid reply that has
    /// management data. When recovery is required, a hold text replaces the update description.
    /// </summary>
    private void PresentManagementStatus(RuntimeReply? status)
    {
        var visible = !_parentViewLocked && status?.SessionValid == true && status.Management is not null;
        ManagementStatusText.Text = visible
            ? _controlRecoveryRequired
                ? "자동 업데이트 준비 보류 · 종료 제어 기록 복구 필요\n이 창 위쪽의 ‘종료 제어 기록 복구 · 부모 승인’을 완료한 뒤 상태를 다시 확인해 주세요. 기존 업데이트 기록은 그대로 보관합니다."
                : UpdatePresentation.Describe(status!.Management!) : "";
        ManagementStatusNotice.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    internal static Visibility VisibleWhen(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Whole minutes rounded down and never negative: 59 gives 0, 125 gives 2, and -30 gives 0.
    /// </summary>
    internal static string MinutesLabel(long seconds) => Math.Max(0, seconds / 60) + "분";

    /// <summary>
    /// Sets the shutdown, boot and service options from the last status and the draft. Without a
    /// status, service mode comes from the client. Enabling shutdown requires a session, shutdown
    /// currently off, service mode, CanControlShutdown, editable settings, a ready saved schedule
    /// and no unsaved changes. The prerequisite text walks through the same conditions. Required
    /// recovery disables all four buttons; uncertain history disables only enable and bypass, so
    /// turning shutdown off stays available.
    /// </summary>
    private void UpdateContextualOptions()
    {
        static Visibility Show(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
        var status = _lastRuntimeStatus;
        var protectedService = status?.ProtectedService ?? _client.IsService;
        var enabled = status?.Shutdown?.Enabled == true;
        var authenticated = status?.SessionValid == true;
        var allowed = _viewModel.Draft.UseSchedule || DailyAllowancePolicy.HasConfiguredLimit(_viewModel.Draft);
        var offCanBeEnabled = authenticated && status?.Shutdown is { Enabled: false };
        ShutdownEnableOptions.Visibility = Show(protectedService && allowed && offCanBeEnabled);
        EnableShutdownButton.IsEnabled = offCanBeEnabled
            && protectedService
            && status!.CanControlShutdown
            && _viewModel.CanEditSettings && _viewModel.SavedScheduleReady
            && !_viewModel.HasUnsavedChanges;
        DisableShutdownButton.Visibility = Show(enabled || !offCanBeEnabled);
        DisableShutdownButton.IsEnabled = enabled
            && authenticated
            && status!.CanControlShutdown;
        ShutdownPrerequisiteText.Text = authenticated
            ? enabled ? "아래 버튼으로 실제 종료 제어를 끌 수 있습니다."
            : protectedService
                ? _viewModel.CanEditSettings
                    ? allowed
                        ? _viewModel.HasUnsavedChanges
                            ? "변경한 설정을 먼저 저장해 주세요. 저장 후 실제 종료를 켤 수 있습니다."
                            : _viewModel.SavedUseSchedule || _viewModel.SavedDailyLimitEnabled
                                ? _viewModel.SavedScheduleReady
                                    ? "준비 시간과 저장한 시간표를 확인한 뒤 실제 종료를 켤 수 있습니다."
                                    : "기본 주간 일정을 하나 이상 켜고 저장해 주세요."
                                : "변경한 설정을 먼저 저장해 주세요. 저장 후 실제 종료를 켤 수 있습니다."
                        : "사용 시간에서 시간표 또는 하루 사용 한도를 켜고 저장해 주세요."
                    : "설정 읽기를 확인해야 합니다. ‘PC 적용본 다시 읽기’에 성공한 뒤 실제 종료를 켤 수 있습니다."
                : "아래에서 서비스를 설치하면 실제 종료 옵션을 사용할 수 있습니다."
            : "실행 상태를 확인하려면 아래에서 부모 재인증을 진행해 주세요.";
        ServiceOptions.Visibility = Show(protectedService);
        ServiceOptionsHint.Visibility = Show(!protectedService);
        BootScheduleOptions.Visibility = Show(protectedService && (allowed || enabled)
            && status?.Boot is { Bypassed: false });
        BypassBootButton.Visibility = Show(enabled
            && status?.Boot is { Known: true, Bypassed: false });
        ResumeBootButton.Visibility = Show(status?.Boot is { Known: true, Bypassed: true });
        InstallServiceButton.Visibility = Show(!protectedService);
        RemoveServiceButton.Visibility = Show(protectedService);
        if (_controlRecoveryRequired)
        {
            EnableShutdownButton.IsEnabled = DisableShutdownButton.IsEnabled = false;
            BypassBootButton.IsEnabled = ResumeBootButton.IsEnabled = false;
            ShutdownPrerequisiteText.Text = "먼저 이 창 위쪽의 ‘종료 제어 기록 복구 · 부모 승인’을 완료해 주세요. 복구하면 실제 종료를 끕니다.";
        }
        else if (_shutdownHistoryUncertain)
        {
            EnableShutdownButton.IsEnabled = BypassBootButton.IsEnabled = false;
            ShutdownPrerequisiteText.Text = "이전 종료 전달 여부를 확인할 수 없습니다. 문서를 저장하고 PC를 다시 시작한 뒤 실제 종료 상태를 확인해 주세요. 실제 종료 끄기와 기존 요청 취소는 사용할 수 있습니다.";
        }
    }

    /// <summary>
    /// Ensures a parent session. The flag pauses polls, and BeginRuntimeAuthentication clears the
    /// last status. Without force or change, a valid session is accepted after its status is shown.
    /// Otherwise AuthWindow runs modally, optionally bound to an action, and status is read again
    /// whatever the result. Read failures of the caught types show a message and return false.
    /// </summary>
    private bool Authenticate(bool force = false, bool change = false, string? action = null)
    {
        _authDialogOpen = true;
        BeginRuntimeAuthentication();
        try
        {
            var before = _client.Require(new RuntimeRequest { Command = "status" });
            if (!force && !change && before.SessionValid)
            {
                ShowRuntimeStatus(before);
                return true;
            }
            var auth = new AuthWindow(_client, before, _theme, this, change);
            if (action is not null) auth.RequestActionAuthentication(action);
            var accepted = auth.ShowDialog() == true;
            ShowRuntimeStatus(_client.Require(new RuntimeRequest { Command = "status" }));
            return accepted;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
            return false;
        }
        finally
        {
            _authDialogOpen = false;
        }
    }

    /// <summary>
    /// Per-action authorization always opens the dialog, even when a session is valid.
    /// </summary>
    private bool AuthorizeAction(string command)
        => Authenticate(force: true, action: command);

    private void OnAuthenticate(object sender, RoutedEventArgs args) => Authenticate(force: true);
    /// <summary>
    /// Authenticates normally first, then opens the dialog in change mode.
    /// </summary>
    private void OnChangePassword(object sender, RoutedEventArgs args)
    {
        if (Authenticate())
            Authenticate(change: true);
    }

    /// <summary>
    /// Exports the service's saved settings, not the draft. The text is written to a uniquely named
    /// temporary file beside the target and then moved over it, so a failed write leaves the target
    /// as it was. The finally block removes the temporary file if it still exists.
    /// </summary>
    private void OnExportSettings(object sender, RoutedEventArgs args)
    {
        if (!Authenticate()) return;
        var dialog = new SaveFileDialog
        {
            Title = "저장된 시간표 내보내기",
            Filter = "Galnolio 설정 (*.json)|*.json",
            FileName = "Galnolio-settings.json",
            DefaultExt = ".json",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var savedDraft = _client.Require(new RuntimeRequest { Command = "get-settings" })
                .Draft ?? throw new IOException("저장된 설정을 읽지 못했습니다.");
            var temporary = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, ScheduleProfile.Export(savedDraft));
                File.Move(temporary, dialog.FileName, true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            ThemedDialog.ShowInfo(this, _theme,
                "저장된 시간표와 날짜 예외를 내보냈습니다. 요일별 하루 한도와 주간 이월 선택도 포함합니다. 적립 잔액·기존 공통 하루 한도·부모 비밀번호·복구 코드·실행 상태는 포함하지 않았습니다.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
        }
    }

    /// <summary>
    /// Imports settings into the draft after authorization. Files larger than 64 KB (65536 bytes)
    /// are refused before reading. ScheduleProfile.Import merges the file with the current draft,
    /// and the confirmation summarizes the schedule, day boundary and carryover. Nothing reaches
    /// the service until the draft is saved.
    /// </summary>
    private void OnImportSettings(object sender, RoutedEventArgs args)
    {
        if (!_viewModel.CanEditSettings || !Authenticate()) return;
        var dialog = new OpenFileDialog
        {
            Title = "시간표 설정 가져오기",
            Filter = "Galnolio 설정 (*.json)|*.json",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            using var stream = new FileStream(
                dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 64 * 1024)
                throw new IOException("설정 파일은 64KB 이하여야 합니다.");
            using var reader = new StreamReader(stream);
            var imported = ScheduleProfile.Import(reader.ReadToEnd(), _viewModel.Draft);
            var carry = imported.WeeklyCarryover;
            var carryText = carry is { Enabled: true }
                ? "주간 이월 사용 · 매주 "
                    + _viewModel.WeeklyCarryoverResetChoices.Single(choice => choice.Value == carry.ResetWeekday).Label
                    + " " + imported.DayBoundary + " 초기화" : "주간 이월 사용 안 함";
            if (!ThemedDialog.ConfirmAction(this, _theme, "가져온 설정을 초안에 표시할까요?",
                $"가져온 결과 · {MainViewModel.ScheduleSummary(imported)}\n"
                + $"하루 시작 기준 {imported.DayBoundary}\n{carryText}\n\n"
                + "파일에 요일별 한도 목록이 포함되면 목록을 바꿉니다. 목록이 없으면 이 PC의 한도를 유지합니다. "
                + "주간 이월 선택이 포함되면 그 선택을 가져오고, 없으면 이 PC의 선택을 유지합니다. 적립 잔액은 가져오지 않습니다.\n"
                + "현재 작성 중인 초안은 대체됩니다. 저장 전에는 관리 서비스에 적용하지 않으며 부모 비밀번호는 유지됩니다.",
                "초안으로 가져오기"))
                return;
            _viewModel.StageImported(imported);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or InvalidDataException)
        {
            ThemedDialog.ShowInfo(this, _theme, "가져오지 못했습니다. 기존 초안은 유지됩니다.\n" + exception.Message);
        }
    }

    /// <summary>
    /// Turns real shutdown on. Unsaved edits block it, because shutdown follows the saved schedule.
    /// After authorization, the block, editability and button state are checked again. The
    /// confirmation shows the grace seconds and whether forced shutdown is chosen. The notice
    /// process is started before the enable request is sent.
    /// </summary>
    private void OnEnableShutdown(object sender, RoutedEventArgs args)
    {
        if (ControlMutationBlocked || !EnableShutdownButton.IsEnabled) return;
        if (_viewModel.HasUnsavedChanges)
        {
            ThemedDialog.ShowInfo(this, _theme, "변경한 초안을 먼저 저장해 주세요. 실제 종료는 저장된 일정에만 적용됩니다.");
            return;
        }
        if (!AuthorizeAction("enable-shutdown")) return;
        if (ControlMutationBlocked || !_viewModel.CanEditSettings || !EnableShutdownButton.IsEnabled) return;
        if (!ThemedDialog.ConfirmAction(this, _theme, "실제 종료를 켤까요?",
            $"저장한 시간표·하루 한도에 따라 PC 종료를 요청합니다. 켜기 후 {_viewModel.Draft.ActivationGraceSeconds}초의 준비 시간이 있습니다.\n\n"
            + (_viewModel.Draft.ForceShutdown
                ? "강제 종료가 선택되어 있습니다. 열린 앱을 강제로 닫으며 저장하지 않은 문서·게임 진행 내용이 사라질 수 있습니다."
                : "정상 종료를 사용합니다. 다른 앱이 종료를 지연하거나 취소할 수 있습니다.")
            + " 설정 창을 닫아도 적용됩니다.",
            "실제 종료 켜기"))
            return;
        try
        {
            NoticeLauncher.Start(_client);
            ShowRuntimeStatus(_client.Require(new RuntimeRequest
                { Command = "enable-shutdown", ConfirmNormalShutdown = true }));
        }
        catch (Exception exception) when (exception is IOException or Win32Exception)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
        }
    }

    /// <summary>
    /// Cancels a remote shutdown. The request is built from the receipt's id and revision before
    /// authorization, so it names the request the parent saw.
    /// </summary>
    private void OnCancelRemoteShutdown(object sender, RoutedEventArgs args)
    {
        if (!CancelRemoteShutdownButton.IsEnabled || _lastRuntimeStatus is null
            || !RemoteShutdownStates.CanCancel(_lastRuntimeStatus.RemoteShutdown?.State))
            return;
        var request = RemoteCancellationRequest(_lastRuntimeStatus.RemoteShutdown!);
        if (!AuthorizeAction("cancel-remote-shutdown"))
            return;
        try { ShowRuntimeStatus(_client.Require(request)); }
        catch (IOException exception)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
            RefreshRuntime();
        }
    }

    /// <summary>
    /// Builds the cancel request with the expected remote shutdown id and revision.
    /// </summary>
    internal static RuntimeRequest RemoteCancellationRequest(RemoteShutdownReceipt receipt)
    {
        return new RuntimeRequest
        {
            Command = "cancel-remote-shutdown",
            ExpectedRemoteShutdownId = receipt.Id,
            ExpectedRemoteShutdownRevision = receipt.Revision
        };
    }

    /// <summary>
    /// Turns real shutdown off after authorization. The mutation block is checked both before and
    /// after the dialog.
    /// </summary>
    private void OnDisableShutdown(object sender, RoutedEventArgs args)
    {
        if (ControlMutationBlocked) return;
        // Turning automatic shutdown off must remain available even when the time
        // schedule editor has an unsaved draft or an incomplete safety edit.
        if (!AuthorizeAction("disable-shutdown")) return;
        // Checked again because authorization refreshes status.
        if (ControlMutationBlocked) return;
        try
        {
            ShowRuntimeStatus(_client.Require(new RuntimeRequest { Command = "disable-shutdown" }));
        }
        catch (IOException exception)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
        }
    }

    /// <summary>
    /// Installs the service. Unsaved edits are saved first, and a failed save stops the install.
    /// </summary>
    private async void OnInstallService(object sender, RoutedEventArgs args)
    {
        if (_serviceSetupBusy || !InstallServiceButton.IsEnabled || !Authenticate()) return;
        if (_viewModel.HasUnsavedChanges && !TrySaveSettings()) return;
        await ManageService("install");
    }

    /// <summary>
    /// Removes the service after authorization and confirmation.
    /// </summary>
    private async void OnRemoveService(object sender, RoutedEventArgs args)
    {
        if (_serviceSetupBusy || !_client.IsService || !Authenticate()) return;
        if (!ThemedDialog.ConfirmAction(this, _theme, "Galnolio을 제거할까요?",
            "다음 화면에서 부모 비밀번호를 다시 확인합니다. 서비스·자동 시작·설치 파일을 제거하고 저장된 일정과 부모 비밀번호는 보존합니다. 저장하지 않은 변경 사항은 버립니다.",
            "계속")) return;
        await ManageService("remove");
    }

    /// <summary>
    /// After authorization, starts the console executable from the application directory with
    /// "--maintenance" and no window. The process handle is disposed at once, without waiting for
    /// the process.
    /// </summary>
    private void OnMaintenance(object sender, RoutedEventArgs args)
    {
        if (!Authenticate()) return;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(
                Path.Combine(AppContext.BaseDirectory, "Galnolio.Console.exe"))
            { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "--maintenance" } });
        }
        catch (Exception exception) when (exception is IOException or Win32Exception)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
        }
    }

    /// <summary>
    /// Turns automatic start on; it needs service mode and a session.
    /// </summary>
    private async void OnAutoOn(object sender, RoutedEventArgs args)
    {
        if (!_client.IsService || !Authenticate()) return;
        await ManageService("auto-on");
    }

    private async void OnAutoOff(object sender, RoutedEventArgs args)
    {
        if (!_client.IsService || !Authenticate()) return;
        await ManageService("auto-off");
    }

    private void OnBypassBoot(object sender, RoutedEventArgs args) => ChangeBoot("bypass-boot");
    private void OnResumeBoot(object sender, RoutedEventArgs args) => ChangeBoot("resume-boot");

    /// <summary>
    /// Bypasses or resumes boot control. The block is checked before and after authorization, and
    /// resuming also needs a confirmation.
    /// </summary>
    private void ChangeBoot(string command)
    {
        if (ControlMutationBlocked) return;
        if (!AuthorizeAction(command)) return;
        if (ControlMutationBlocked) return;
        if (command == "resume-boot" && !ThemedDialog.ConfirmAction(this, _theme, "이번 부팅의 제어를 다시 적용할까요?",
            "추가 준비 시간 없이 저장된 일정과 기존 마감으로 돌아갑니다. 현재 차단 시간이면 정상 종료를 요청할 수 있습니다.",
            "다시 적용"))
            return;
        try
        {
            ShowRuntimeStatus(_client.Require(new RuntimeRequest { Command = command }));
        }
        catch (IOException exception)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
        }
    }

    /// <summary>
    /// Runs a setup action while the whole window is disabled. A false launch result returns and
    /// re-enables the window. After an install, the runtime used by this window is stopped with its
    /// own authorization, and a failed stop is ignored. The token is then dropped and the window
    /// closed. Failures show a message, with native code 1223 reported as cancelled administrator
    /// approval.
    /// </summary>
    private async Task ManageService(string action)
    {
        _serviceSetupBusy = true;
        IsEnabled = false;
        try
        {
            if (!await ServiceSetup.LaunchAsync(action, _paths.Root))
                return;
            if (action == "install")
            {
                try
                {
                    if (AuthorizeAction("stop-runtime"))
                        _client.Require(new RuntimeRequest { Command = "stop-runtime" });
                }
                catch (IOException) { }
            }
            _client.Token = null;
            _closingAfterStop = true;
            Close();
        }
        catch (Exception exception) when (exception is IOException or Win32Exception)
        {
            ThemedDialog.ShowInfo(this, _theme, exception is Win32Exception { NativeErrorCode: 1223 }
                ? "Windows 관리자 승인이 취소되었습니다." : exception.Message);
        }
        finally
        {
            _serviceSetupBusy = false;
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Stops the runtime and closes the window. With unsaved edits, the parent picks save, discard
    /// or cancel, and a failed save also cancels. The block is checked before and after
    /// authorization. On success the token is dropped and _closingAfterStop set, so no logout is
    /// attempted and OnClosing does not prompt.
    /// </summary>
    private void OnStopRuntime(object sender, RoutedEventArgs args)
    {
        if (ControlMutationBlocked) return;
        if (_viewModel.HasUnsavedChanges)
        {
            var unsavedChoice = ThemedDialog.ConfirmSave(this, _theme, null);
            if (unsavedChoice == MessageBoxResult.Cancel ||
                (unsavedChoice == MessageBoxResult.Yes && !TrySaveSettings()))
                return;
        }
        if (!AuthorizeAction("stop-runtime")) return;
        if (ControlMutationBlocked) return;
        try
        {
            _client.Require(new RuntimeRequest { Command = "stop-runtime" });
            _client.Token = null;
            _closingAfterStop = true;
            Close();
        }
        catch (IOException exception)
        {
            ThemedDialog.ShowInfo(this, _theme, exception.Message);
        }
    }

    /// <summary>
    /// Shows the page named by the radio button's tag and hides the others. An unknown tag hides
    /// every page and shows the default breadcrumb. The logs and server pages reload their data
    /// when opened.
    /// </summary>
    private void OnNavigate(object sender, RoutedEventArgs args)
    {
        if (sender is not RadioButton { Tag: string page }) return;
        HomePage.Visibility = page == "home" ? Visibility.Visible : Visibility.Collapsed;
        WebPage.Visibility = page == "web" ? Visibility.Visible : Visibility.Collapsed;
        SchedulePage.Visibility = page == "schedule" ? Visibility.Visible : Visibility.Collapsed;
        ParentPage.Visibility = page == "parent" ? Visibility.Visible : Visibility.Collapsed;
        LogsPage.Visibility = page == "logs" ? Visibility.Visible : Visibility.Collapsed;
        ServerPage.Visibility = page == "server" ? Visibility.Visible : Visibility.Collapsed;
        HelpPage.Visibility = page == "help" ? Visibility.Visible : Visibility.Collapsed;
        Breadcrumb.Text = page switch
        {
            "web" => "웹 관리",
            "schedule" => "PC에서 직접 수정",
            "parent" => "부모 설정",
            "logs" => "활동 기록",
            "server" => "연결·동기화 설정",
            "help" => "도움말",
            _ => "PC 상태"
        };
        PageScroll.ScrollToTop();
        if (page == "logs") _viewModel.RefreshLogs();
        if (page == "server" && IsLoaded) RefreshServerLocal();
    }

    private void OnOpenSchedule(object sender, RoutedEventArgs args) => ScheduleNav.IsChecked = true;
    private void OnOpenParent(object sender, RoutedEventArgs args) => ParentNav.IsChecked = true;
    private void OnOpenServer(object sender, RoutedEventArgs args) => ServerNav.IsChecked = true;
    private void OnOpenActivity(object sender, RoutedEventArgs args) => LogsNav.IsChecked = true;
    private void OnOpenHelpPage(object sender, RoutedEventArgs args) => OpenHelp();

    internal void OpenHelp() => HelpNav.IsChecked = true;
    private void OnHelpCommand(object sender, ExecutedRoutedEventArgs args) => OpenHelp();

    private void OnRefreshLogs(object sender, RoutedEventArgs args) => _viewModel.RefreshLogs();
    private static string UpdateStateLabel(string state) => UpdatePresentation.StateLabel(state);
    private void OnExit(object sender, RoutedEventArgs args) => Close();

    /// <summary>
    /// A false result from Select means the theme was applied but not saved, and the message says
    /// the choice lasts until the app closes.
    /// </summary>
    private void OnThemeSelected(object sender, SelectionChangedEventArgs args)
    {
        if (_themeReady && ThemePicker.SelectedValue is string selection && !_theme.Select(selection))
            ThemedDialog.ShowInfo(this, _theme,
                "테마는 적용했지만 저장하지 못했습니다. 기존 화면 설정 파일과 폴더의 쓰기 권한을 확인해 주세요. 이번 선택은 앱을 닫을 때까지 유지됩니다.");
    }

    /// <summary>
    /// Opens the log folder through the shell. A failure shows the folder path instead.
    /// </summary>
    private void OnOpenLogs(object sender, RoutedEventArgs args)
    {
        try
        {
            Process.Start(new ProcessStartInfo(_paths.Logs) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            ThemedDialog.ShowInfo(this, _theme,
                "기록 폴더를 열지 못했습니다.\n" + _paths.Logs);
        }
    }

    /// <summary>
    /// Decides whether the window may close. During service setup, closing is refused unless it
    /// follows a stop. Closing after a stop, or with no unsaved changes, passes straight through.
    /// Incomplete input that cannot be saved only asks whether to discard it. Otherwise ConfirmSave
    /// offers save, discard or cancel, with an extra note when time windows are off but input is
    /// pending. Cancel or a failed save keeps the window open.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs args)
    {
        if (_serviceSetupBusy && !_closingAfterStop)
        {
            args.Cancel = true;
            return;
        }
        if (_closingAfterStop || !_viewModel.HasUnsavedChanges)
            return;
        if (!_viewModel.CanSave && _viewModel.HasPendingScheduleInput)
        {
            args.Cancel = !ThemedDialog.ConfirmAction(this, _theme, "미완성 입력을 지우고 닫을까요?",
                "PC에 적용된 설정은 유지됩니다. 저장하지 않은 변경과 목록에 넣지 않은 입력은 창을 닫으면 사라집니다. 이어서 수정하려면 취소해 주세요.",
                "입력 지우고 닫기");
            return;
        }
        var result = ThemedDialog.ConfirmSave(this, _theme,
            !_viewModel.Draft.UseSchedule && _viewModel.HasPendingScheduleInput
                ? "허용·차단 시간대 제한은 끈 상태로 저장합니다. 하루 한도 일정은 저장 대상이며, 꺼 둔 시간대의 미완성 시각·미등록 입력은 저장하지 않고 창을 닫습니다."
                : null);
        if (result == MessageBoxResult.Cancel || (result == MessageBoxResult.Yes && !TrySaveSettings()))
            args.Cancel = true;
    }

    /// <summary>
    /// Attaches the theme once the native window exists.
    /// </summary>
    private void OnSourceInitialized(object? sender, EventArgs args)
    {
        _theme.Attach(this);
    }
}
