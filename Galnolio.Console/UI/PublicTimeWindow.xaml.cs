/*
 * Polls a runtime client every three seconds with a "time-info" request and renders the reply as
 * Korean status text in a WPF window. A failed or non-Ok reply switches every field to a fixed
 * "unavailable" wording, but the label of the last good check is kept so the window can say how
 * stale it is. Present picks one of three layouts: control recovery, unknown shutdown history, or
 * the normal usage, interval and server view. The record below turns a remote shutdown status into
 * banner text, a label and cancel-button flags, and treats requests aimed at an earlier boot
 * differently from current ones.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Galnolio.Shared;

namespace KidTimeGuard.Win.UI;

public partial class PublicTimeWindow : Window
{
    private readonly RuntimeClient _client;
    private readonly Action? _openParent;
    /// <summary>
    /// The three-second interval is also written into the text that PresentUnavailable shows, so
    /// changing it means changing that text too.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// _busy stops a tick or button click from starting a second request while one is still
    /// awaited. _closed stops a late reply from writing to a window that has already closed.
    /// </summary>
    private bool _busy, _closed;
    /// <summary>
    /// Set only from a good reply and never cleared, so the unavailable view can still name the
    /// last successful check.
    /// </summary>
    private string? _lastSuccessfulCheckLabel;

    internal PublicTimeWindow(RuntimeClient client, Action? openParent = null)
    {
        _client = client; _openParent = openParent; InitializeComponent();
        // The pack URI is built from the assembly's own name, so the icon resource still resolves
        // if the assembly is renamed.
        BrandImage.Source = new BitmapImage(new Uri($"/{typeof(PublicTimeWindow).Assembly.GetName().Name};component/Assets/AppIcon.png", UriKind.Relative));
        WindowViewport.Attach(this);
        ParentSettingsButton.Visibility = openParent is null ? Visibility.Collapsed : Visibility.Visible;
        // The first Refresh runs on Loaded instead of waiting for the first three-second tick.
        Loaded += (_, _) => { _timer.Start(); Refresh(); };
        _timer.Tick += (_, _) => Refresh();
        // Stopping the timer only prevents new requests. The _closed flag is what guards a request
        // that is still in flight.
        Closed += (_, _) => { _closed = true; _timer.Stop(); };
    }

    /// <summary>
    /// async void because it is only called from event handlers. _busy is reset in finally, so one
    /// failure does not stop later polls.
    /// </summary>
    private async void Refresh()
    {
        if (_busy || _closed) return;
        _busy = true;
        try
        {
            // The listed transport, cancellation, access and parse exceptions show the unavailable
            // view. Any other exception is not caught here.
            var reply = await _client.SendAsync(new RuntimeRequest { Command = "time-info" }, 1500);
            if (!_closed) Present(reply);
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or UnauthorizedAccessException
            or InvalidDataException or System.Text.Json.JsonException)
        { if (!_closed) Present(null); }
        finally { _busy = false; }
    }

    internal void Present(RuntimeReply? reply)
    {
        // Cleared first because the unavailable path and both special-state paths return without
        // setting carryover text.
        CarryoverUsageText.Text = "";
        if (reply?.Ok != true || reply.ChildTimeInfo is not { } info)
        {
            PresentUnavailable();
            return;
        }
        // The freshness label is updated only here, after the reply is known to be Ok and to carry
        // time info.
        _lastSuccessfulCheckLabel = ServiceTimePresentation.CheckedAt(info);
        var presentation = TimeInfoPresentation.From(info);
        CurrentStateText.Text = presentation.State;
        CurrentDetailText.Text = presentation.Detail;
        RemainingText.Text = presentation.Remaining;
        FreshnessText.Text = $"마지막 표시 확인: {_lastSuccessfulCheckLabel} · Ctrl + Alt + F9로 이 화면을 열 수 있어요.";
        // Either field can trigger this. Because this check comes before the shutdown-history one,
        // recovery wins when one field holds each value.
        if (info.State == "control-recovery" || info.ControlState == "control-recovery")
        {
            DailyUsageText.Text = "사용량과 허용 시간은 복구 후 다시 확인해 주세요.";
            DayContextText.Text = "";
            DayContextText.Visibility = Visibility.Collapsed;
            NextAllowedText.Text = "부모 설정 창의 ‘종료 제어 기록 복구 · 부모 승인’이 필요해요.";
            IntervalsItems.ItemsSource = Array.Empty<string>();
            IntervalsEmptyText.Visibility = Visibility.Visible;
            IntervalsEmptyText.Text = "기록을 복구하기 전에는 허용 구간을 표시하지 않아요.";
            WebStateText.Text = "종료 제어 기록 복구 필요 · 웹 설정만으로 복구되지 않아요.";
            WebAppliedText.Text = "최근 설정 반영: 복구 후 확인";
            ServerCheckedText.Text = "서버 최근 확인: 복구 후 다시 확인";
            return;
        }
        if (info.State == "shutdown-history-unknown" || info.ControlState == "shutdown-history-unknown")
        {
            // Usage numbers are never shown in this state. The text only explains why the
            // remaining time is not final.
            DailyUsageText.Text = info.UsageRequiresConfirmation ? "하루 사용량은 부모가 ‘사용 기록 확인’에서 확인해야 해요."
                : "종료 전달 여부를 확인하기 전에는 남은 허용 시간을 확정하지 않아요.";
            DayContextText.Text = "";
            DayContextText.Visibility = Visibility.Collapsed;
            NextAllowedText.Text = presentation.Next;
            IntervalsItems.ItemsSource = Array.Empty<string>();
            IntervalsEmptyText.Visibility = Visibility.Visible;
            IntervalsEmptyText.Text = "PC를 다시 시작한 뒤 새 사용 시간을 확인해 주세요.";
            WebStateText.Text = "이전 종료 전달 여부 확인 필요 · 웹에서 허용으로 바꿔도 이 확인을 대신하지 않아요.";
            WebAppliedText.Text = "최근 설정 반영: 새 상태 확인 필요";
            ServerCheckedText.Text = "서버 최근 확인: 재시작 후 확인";
            return;
        }
        // With a boundary other than midnight the logical day can differ from the calendar day, so
        // the label names the date. It falls back to "오늘" when the boundary is midnight or the day
        // does not parse.
        var logicalDayLabel = info.DayBoundary != "00:00" && DateOnly.TryParseExact(
            info.LogicalDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var logicalDay)
                ? logicalDay.ToString("M월 d일", System.Globalization.CultureInfo.InvariantCulture) : "오늘";
        DailyUsageText.Text = info.DailyLimitEnabled
            ? $"{logicalDayLabel} 사용 {DurationLabel(info.UsedSeconds)} · 하루 한도 남음 {DurationLabel(info.RemainingDailySeconds)}"
            : "하루 사용 한도는 사용하지 않아요.";
        // Replaces the usage line set just above. The carryover and day-context lines below are
        // still filled in.
        if (info.UsageRequiresConfirmation)
        {
            DailyUsageText.Text = "하루 사용량과 남은 한도를 아직 확정하지 않았어요. 부모 설정의 ‘사용 기록 확인’이 필요해요.";
        }
        CarryoverUsageText.Text = CarryoverPresentation.From(info);
        PresentDayContext(info);
        NextAllowedText.Text = presentation.Next;
        // A null window list is treated as empty.
        var intervals = info.TodayWindows ?? [];
        // Only the first 64 windows are considered, and any with a blank start or end label, or
        // one longer than 80 characters, is dropped. So the empty message can appear even when
        // windows exist.
        var labels = intervals.Take(64)
            .Where(window => SafeLabel(window.StartLabel, 80) is not null && SafeLabel(window.EndLabel, 80) is not null)
            .Select(window => $"{window.StartLabel} – {window.EndLabel}").ToArray();
        IntervalsItems.ItemsSource = labels;
        IntervalsEmptyText.Visibility = labels.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        IntervalsEmptyText.Text = info.State is "waiting" or "needs-setup" ? "시간표가 준비되면 허용 구간이 표시됩니다." : "오늘 시간표에 허용된 구간이 없어요.";
        // Server-supplied labels pass through SafeLabel, and a null result selects the fixed
        // fallback wording.
        WebStateText.Text = SafeLabel(info.ServerState, 180) ?? "PC에 저장된 시간표";
        var scheduleUpdated = SafeLabel(info.ScheduleUpdatedLabel, 80);
        WebAppliedText.Text = scheduleUpdated is null ? "최근 설정 반영: 아직 변경 기록이 없어요." : $"최근 설정 반영: {scheduleUpdated}";
        var serverChecked = SafeLabel(info.ServerCheckedLabel, 80);
        ServerCheckedText.Text = serverChecked is null ? "서버 최근 확인: 아직 확인하지 않았어요." : $"서버 최근 확인: {serverChecked}";
    }

    private void PresentUnavailable()
    {
        CurrentStateText.Text = "관리 서비스에 연결할 수 없어요";
        CurrentDetailText.Text = "현재 사용 가능 여부와 종료 예정 시각을 확인하지 못했어요. 부모에게 서비스 상태 확인을 부탁해 주세요. 저장된 제한은 계속 적용될 수 있어요.";
        RemainingText.Text = "현재 남은 사용 시간을 확인할 수 없어요";
        NextAllowedText.Text = "연결을 다시 확인한 뒤 사용 시간을 표시해요.";
        DailyUsageText.Text = "";
        DayContextText.Text = "";
        DayContextText.Visibility = Visibility.Collapsed;
        IntervalsItems.ItemsSource = Array.Empty<string>();
        IntervalsEmptyText.Visibility = Visibility.Visible;
        IntervalsEmptyText.Text = "현재 시간표를 읽지 못했어요. 이전 정보를 사용 가능 시간으로 표시하지 않아요.";
        WebStateText.Text = "현재 웹 시간표 적용 상태를 확인할 수 없어요.";
        WebAppliedText.Text = "최근 설정 반영: 연결 후 확인";
        ServerCheckedText.Text = "서버 최근 확인: 연결 후 확인";
        FreshnessText.Text = _lastSuccessfulCheckLabel is null
            ? "아직 정상 응답을 받지 못했어요. 3초마다 재연결을 시도해요. ‘표시 새로고침’으로 다시 확인할 수 있어요."
            : $"마지막 정상 표시 확인: {_lastSuccessfulCheckLabel} · 이후 정보는 확인되지 않았어요. 3초마다 재연결을 시도해요.";
    }

    private void PresentDayContext(ChildTimeInfo info)
    {
        // The day context stays hidden unless both fields parse, the boundary is not midnight, and
        // a schedule or a daily limit is enabled.
        if (!DateOnly.TryParseExact(info.LogicalDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var logicalDay) ||
            !TimeOnly.TryParseExact(info.DayBoundary, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) ||
            info.DayBoundary == "00:00" || (!info.ScheduleEnabled && !info.DailyLimitEnabled))
        {
            DayContextText.Text = ""; DayContextText.Visibility = Visibility.Collapsed; return;
        }
        var contextLabel = info.ScheduleEnabled && info.DailyLimitEnabled ? "시간표·사용량 기준"
            : info.ScheduleEnabled ? "시간표 기준" : "사용량 기준";
        // The next boundary is shown only when it lies after the check time and its label passes
        // SafeLabel. Otherwise a placeholder asks for a PC clock check.
        var nextLabel = info.NextDayBoundaryAtUtc is { } nextBoundary && nextBoundary > info.CheckedAtUtc &&
            SafeLabel(info.NextDayBoundaryLabel, 80) is { } label
            ? $"다음 하루 시작: {label}{(info.DailyLimitEnabled ? " · 사용량 초기화" : "")}"
            : "다음 하루 시작은 PC 시각 확인 후 표시해요.";
        DayContextText.Text = $"{contextLabel}: {logicalDay.ToString("yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture)} {info.DayBoundary}부터\n{nextLabel}";
        DayContextText.Visibility = Visibility.Visible;
    }

    internal static string DurationLabel(long seconds)
    {
        // Negative input clamps to 0, which gives "0분". Worked examples: 45 gives "45초"; 119 gives
        // "1분" because leftover seconds are dropped; 3,725 is 62 minutes and gives "1시간 2분";
        // 90,000 is 1,500 minutes and gives "1일 1시간 0분".
        seconds = Math.Clamp(seconds, 0, 315_537_897_599L);
        if (seconds > 0 && seconds < 60) return seconds + "초";
        var minutes = seconds / 60;
        return minutes < 1440 ? minutes < 60 ? minutes + "분" : (minutes / 60) + "시간 " + (minutes % 60) + "분"
            : (minutes / 1440) + "일 " + (minutes % 1440 / 60) + "시간 " + (minutes % 60) + "분";
    }

    /// <summary>
    /// Returns null for null, whitespace-only, or over-length text, and callers use that null to
    /// choose their fallback wording.
    /// </summary>
    private static string? SafeLabel(string? value, int maximum) => string.IsNullOrWhiteSpace(value) || value.Length > maximum ? null : value;
    private void OnRefresh(object sender, RoutedEventArgs args) => Refresh();
    /// <summary>
    /// Does nothing without a callback. The button is already collapsed in that case.
    /// </summary>
    private void OnParentSettings(object sender, RoutedEventArgs args) => _openParent?.Invoke();
    private void OnClose(object sender, RoutedEventArgs args) => Close();
}
/// <summary>
/// Holds the banner text, banner label, visibility flags and cancel-button state for a remote
/// shutdown status.
/// </summary>
internal sealed record RemoteShutdownPresentation(string Text, string Label, bool ShowBanner, bool ShowCancel, bool CanCancel, string CancelLabel)
{
    internal static RemoteShutdownPresentation From(RuntimeReply status)
    {
        var receipt = status.RemoteShutdown;
        var state = receipt?.State;
        var control = status.RemoteShutdownControl;
        // A missing control block is treated as belonging to the current boot.
        var currentPending = control?.ActiveForBoot ?? true;
        var pending = currentPending && RemoteShutdownStates.IsPending(state);
        // The control's flag wins when a control block is present. Otherwise the state string
        // decides whether the request already reached the native shutdown call.
        var nativeOutcome = control?.NativeRequestIssued ?? RemoteShutdownStates.IsNativeOutcome(state);
        // Time counts as uncertain if either the control block or a protection warning asks for
        // clock confirmation.
        var uncertainTime = control?.CalendarVerificationRequired == true
            || status.Protection?.Warnings.Contains("clock-confirmation-required") == true;
        var deadline = ServiceTimePresentation.Format(receipt?.DeadlineUtc, status.TimeContext);
        // A null or unrecognised state falls to the generic default text.
        var text = state switch
        {
            "waiting" => $"예약 종료 대기 · {deadline} 예정. 시간표·하루 한도와 별개의 웹 종료 예약입니다.",
            "countdown" => $"웹 종료 전 알림 중 · {deadline} 예정. 추가 허용을 받아도 이 종료 요청은 유지됩니다.",
            "clock-paused" => "웹 종료 요청을 PC 시각 차이로 적용하지 못했습니다. 서버 확인 또는 부모 시각 승인 후 웹에서 새로 요청해 주세요.",
            "requested" => ShutdownDeliveryPresentation.ParentMessage(ShutdownDeliveryState.RequestDelivered),
            "uncertain" or "requesting" => ShutdownDeliveryPresentation.ParentMessage(ShutdownDeliveryState.InDoubt),
            "failed" => $"웹 종료 요청 실패{(receipt?.ErrorCode is { } code ? $" (Windows 오류 {code})" : "")}. 실행 기록과 Windows 상태를 확인해 주세요.",
            "cancelled" => "웹 종료 예약·요청을 취소했습니다. 시간표와 하루 사용 한도는 계속 적용됩니다.",
            "expired" => "웹 종료 예약·요청이 만료되었습니다. 필요하면 웹에서 새로 요청해 주세요.",
            "wrong-boot" => "웹 종료 요청이 다른 부팅을 대상으로 하여 적용하지 않았습니다. 필요하면 웹에서 새로 요청해 주세요.",
            "auth-required" => "부모 인증 정보가 변경되어 웹 종료 요청을 적용하지 않았습니다. 웹에서 현재 비밀번호로 새로 요청해 주세요.",
            "connection-changed" => "웹 연결이 변경되어 이전 종료 예약·요청을 취소했습니다.",
            "superseded" => "시간표·하루 한도의 종료가 먼저 진행되어 별도의 웹 종료 요청을 종료했습니다.",
            "unavailable" => "웹 종료 요청을 적용할 수 없습니다. PC 관리 서비스의 설치·연결 상태를 확인해 주세요.",
            _ => "웹에서 부모 승인한 종료 예약·요청은 시간표 설정과 별개로 한 번 실행됩니다."
        };
        // For an earlier boot, the per-state text is replaced so the banner says the request will
        // not run again now.
        if (!currentPending && RemoteShutdownStates.IsNativeOutcome(state))
        {
            var outcome = state switch
            {
                "requested" => ShutdownDeliveryPresentation.OutcomeTitle(ShutdownDeliveryState.RequestDelivered),
                "failed" => "종료 요청 실패",
                "requesting" => ShutdownDeliveryPresentation.OutcomeTitle(ShutdownDeliveryState.InDoubt),
                _ => ShutdownDeliveryPresentation.OutcomeTitle(ShutdownDeliveryState.Unknown)
            };
            text = $"이전 부팅의 웹 종료 처리 기록 · {outcome}. 현재 부팅에서 이 종료 요청을 다시 실행하지 않습니다.";
        }
        else if (!currentPending && RemoteShutdownStates.IsPending(state)) text = "이전 부팅을 대상으로 한 웹 종료 요청입니다. 현재 부팅에는 적용하지 않습니다.";
        // The hold note is added only while the request is still pending for this boot.
        if (pending && uncertainTime)
        {
            text += " PC 시각 확인 전까지 실행을 보류합니다. 예약은 아래에서 취소할 수 있습니다.";
        }
        var label = pending ? uncertainTime ? "예약 시각 확인 대기" : state == "waiting" ? "예약 종료 대기" : "웹 종료 전 알림"
            : nativeOutcome ? "웹 종료 요청 결과" : "웹 종료 상태";
        // The banner and the cancel row use the same condition, but the button is enabled only
        // when canCancel also holds.
        var show = pending || nativeOutcome;
        var showCancel = pending || nativeOutcome;
        // Cancelling needs a valid session, the protected service and a pending request. The
        // control's own CanCancel is used when present, otherwise the state decides.
        var canCancel = status.SessionValid && status.ProtectedService && pending && (control?.CanCancel ?? RemoteShutdownStates.CanCancel(state));
        // After a native outcome, the label explains why cancelling is impossible instead of
        // offering it.
        var cancelLabel = nativeOutcome
            ? state is "requesting" or "uncertain" ? "전달 여부 확인 필요 · 취소로 되돌릴 수 없음" : "처리된 종료 요청은 취소할 수 없음"
            : state == "waiting" ? "웹 종료 예약 취소" : "웹 종료 요청 취소";
        return new(text, label, show, showCancel, canCancel, cancelLabel);
    }
}
