using System.Windows;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Galnolio.Shared;

namespace KidTimeGuard.Win.UI;

public partial class PublicTimeWindow : Window
{
    private readonly RuntimeClient _client;
    private readonly Action? _openParent;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private bool _busy;
    private bool _closed;
    private string? _lastSuccessfulCheckLabel;

    internal PublicTimeWindow(RuntimeClient client, Action? openParent = null)
    {
        _client = client;
        _openParent = openParent;
        InitializeComponent();
        BrandImage.Source = new BitmapImage(new Uri(
            $"/{typeof(PublicTimeWindow).Assembly.GetName().Name};component/Assets/AppIcon.png",
            UriKind.Relative));
        WindowViewport.Attach(this);
        ParentSettingsButton.Visibility = openParent is null ? Visibility.Collapsed : Visibility.Visible;
        Loaded += (_, _) => { _timer.Start(); Refresh(); };
        _timer.Tick += (_, _) => Refresh();
        Closed += (_, _) => { _closed = true; _timer.Stop(); };
    }

    private async void Refresh()
    {
        if (_busy || _closed) return;
        _busy = true;
        try
        {
            var reply = await _client.SendAsync(new() { Command = "time-info" }, 1500);
            if (!_closed) Present(reply);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            if (!_closed) Present(null);
        }
        finally { _busy = false; }
    }

    internal void Present(RuntimeReply? reply)
    {
        CarryoverUsageText.Text = "";
        if (reply?.Ok != true || reply.ChildTimeInfo is not { } info)
        {
            PresentUnavailable();
            return;
        }

        _lastSuccessfulCheckLabel = ServiceTimePresentation.CheckedAt(info);
        var presentation = TimeInfoPresentation.From(info);
        CurrentStateText.Text = presentation.State;
        CurrentDetailText.Text = presentation.Detail;
        RemainingText.Text = presentation.Remaining;
        FreshnessText.Text = $"마지막 표시 확인: {_lastSuccessfulCheckLabel} · Ctrl + Alt + F9로 이 화면을 열 수 있어요.";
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
            DailyUsageText.Text = info.UsageRequiresConfirmation
                ? "하루 사용량은 부모가 ‘사용 기록 확인’에서 확인해야 해요."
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

        // With a day boundary other than midnight, name the logical day instead of saying "today".
        var todayLabel = info.DayBoundary != "00:00" && DateOnly.TryParseExact(
            info.LogicalDay, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var logicalDay)
            ? logicalDay.ToString("M월 d일", CultureInfo.InvariantCulture) : "오늘";
        DailyUsageText.Text = info.DailyLimitEnabled
            ? $"{todayLabel} 사용 {DurationLabel(info.UsedSeconds)} · 하루 한도 남음 {DurationLabel(info.RemainingDailySeconds)}"
            : "하루 사용 한도는 사용하지 않아요.";
        if (info.UsageRequiresConfirmation)
        {
            DailyUsageText.Text = "하루 사용량과 남은 한도를 아직 확정하지 않았어요. 부모 설정의 ‘사용 기록 확인’이 필요해요.";
        }
        CarryoverUsageText.Text = CarryoverPresentation.From(info);
        PresentDayContext(info);
        NextAllowedText.Text = presentation.Next;
        var intervals = (info.TodayWindows ?? Array.Empty<ChildTimeWindow>())
            .Take(64)
            .Where(w => SafeLabel(w.StartLabel, 80) is not null
                     && SafeLabel(w.EndLabel, 80) is not null)
            .Select(w => $"{w.StartLabel} – {w.EndLabel}")
            .ToArray();
        IntervalsItems.ItemsSource = intervals;
        IntervalsEmptyText.Visibility = intervals.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        IntervalsEmptyText.Text = info.State is "waiting" or "needs-setup"
            ? "시간표가 준비되면 허용 구간이 표시됩니다."
            : "오늘 시간표에 허용된 구간이 없어요.";
        WebStateText.Text = SafeLabel(info.ServerState, 180) ?? "PC에 저장된 시간표";
        WebAppliedText.Text = SafeLabel(info.ScheduleUpdatedLabel, 80) is { } applied
            ? $"최근 설정 반영: {applied}" : "최근 설정 반영: 아직 변경 기록이 없어요.";
        ServerCheckedText.Text = SafeLabel(info.ServerCheckedLabel, 80) is { } checkedAt
            ? $"서버 최근 확인: {checkedAt}" : "서버 최근 확인: 아직 확인하지 않았어요.";
    }

    private void PresentUnavailable()
    {
        // Do not display stale or hard-coded schedule state as permission to use the PC.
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
        FreshnessText.Text = _lastSuccessfulCheckLabel is { } last
            ? $"마지막 정상 표시 확인: {last} · 이후 정보는 확인되지 않았어요. 3초마다 재연결을 시도해요."
            : "아직 정상 응답을 받지 못했어요. 3초마다 재연결을 시도해요. ‘표시 새로고침’으로 다시 확인할 수 있어요.";
    }

    private void PresentDayContext(ChildTimeInfo info)
    {
        if (!DateOnly.TryParseExact(info.LogicalDay, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var logicalDay)
            || !TimeOnly.TryParseExact(info.DayBoundary, "HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
            || info.DayBoundary == "00:00"
            || (!info.ScheduleEnabled && !info.DailyLimitEnabled))
        {
            DayContextText.Text = "";
            DayContextText.Visibility = Visibility.Collapsed;
            return;
        }

        var scope = info.ScheduleEnabled && info.DailyLimitEnabled ? "시간표·사용량 기준"
            : info.ScheduleEnabled ? "시간표 기준" : "사용량 기준";
        var next = info.NextDayBoundaryAtUtc is { } nextAt
            && nextAt > info.CheckedAtUtc
            && SafeLabel(info.NextDayBoundaryLabel, 80) is { } nextLabel
            ? $"다음 하루 시작: {nextLabel}{(info.DailyLimitEnabled ? " · 사용량 초기화" : "")}"
            : "다음 하루 시작은 PC 시각 확인 후 표시해요.";
        DayContextText.Text = $"{scope}: {logicalDay.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture)} {info.DayBoundary}부터\n{next}";
        DayContextText.Visibility = Visibility.Visible;
    }

    internal static string DurationLabel(long seconds)
    {
        seconds = Math.Clamp(seconds, 0, 315537897599L);
        if (seconds is > 0 and < 60)
            return $"{seconds}초";
        var minutes = seconds / 60;
        if (minutes < 60 * 24)
            return minutes < 60 ? $"{minutes}분" : $"{minutes / 60}시간 {minutes % 60}분";
        return $"{minutes / (60 * 24)}일 {minutes % (60 * 24) / 60}시간 {minutes % 60}분";
    }

    private static string? SafeLabel(string? value, int maximum)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum ? value : null;
    private void OnRefresh(object sender, RoutedEventArgs args) => Refresh();
    private void OnParentSettings(object sender, RoutedEventArgs args) => _openParent?.Invoke();
    private void OnClose(object sender, RoutedEventArgs args) => Close();
}

internal sealed record TimeInfoPresentation(
    string State,
    string Detail,
    string Remaining,
    string Next)
{
    internal static TimeInfoPresentation From(ChildTimeInfo info)
    {
        if (info.State == "control-recovery" || info.ControlState == "control-recovery")
        {
            const string title = "부모가 종료 제어 기록을 복구해야 해요";
            const string baseDetail = "현재 사용 가능 시간과 종료 예정을 확정할 수 없어요. 부모에게 기록 복구를 부탁해 주세요.";
            var recoveryDetail = info.ControlMessage is { } controlRecoveryDetail && SafeLabel(controlRecoveryDetail, 500) is { } safeControlRecoveryDetail
                ? $"{baseDetail}\n{safeControlRecoveryDetail}" : baseDetail;
            return new(title, recoveryDetail,
                "현재 사용 가능 시간은 부모에게 확인해 주세요.",
                "부모 설정 창의 ‘종료 제어 기록 복구 · 부모 승인’이 필요해요.");
        }
        if (info.State == "shutdown-history-unknown" || info.ControlState == "shutdown-history-unknown")
        {
            const string title = "이전 종료 전달 여부를 확인해야 해요";
            const string baseDetail = "이 부팅의 이전 종료 전달 여부를 확인할 수 없어 추가 종료 요청을 보류하고 있어요. 실제 전달 완료로 확인한 상태는 아니에요. 문서를 저장하고 부모님과 PC를 다시 시작해 주세요.";
            var unknownDetail = info.ControlMessage is { } unknownStateDetail && SafeLabel(unknownStateDetail, 500) is { } safeUnknownStateDetail
                ? $"{baseDetail}\n{safeUnknownStateDetail}" : baseDetail;
            return new(title, unknownDetail,
                "현재 종료 예정은 확정할 수 없어요.",
                "문서를 저장하고 PC를 다시 시작한 뒤 새 상태를 확인해 주세요.");
        }

        var shutdownState = ShutdownDeliveryPresentation.FromControlState(info.ControlState);
        if (shutdownState is ShutdownDeliveryState.Unknown)
        {
            shutdownState = ShutdownDeliveryPresentation.FromControlState(info.State);
        }
        if (shutdownState is not ShutdownDeliveryState.Unknown)
        {
            var title = ShutdownDeliveryPresentation.Title(shutdownState);
            var shutdownDetail = SafeLabel(info.ControlMessage, 500) is { } controlDetail
                ? controlDetail
                : SafeLabel(info.Message, 500)
                    ?? ShutdownDeliveryPresentation.Message(shutdownState);
            var shutdownRemaining = ShutdownDeliveryPresentation.Summary(shutdownState);
            var shutdownNext = shutdownState switch
            {
                ShutdownDeliveryState.CancellationRequested => "부모와 실행 기록을 확인해 주세요. 이미 전달된 요청이 있다면 이 화면에서 취소할 수 없어요.",
                ShutdownDeliveryState.ShutdownAccepted => "Windows 종료 요청은 이 화면에서 취소할 수 없어요.",
                _ => "부모 설정에서 종료 상태를 확인해 주세요."
            };
            return new(title, shutdownDetail, shutdownRemaining, shutdownNext);
        }

        var title2 = info.State switch
        {
            "allowed" => "지금 사용할 수 있어요",
            "blocked" => "지금은 쉬는 시간이에요",
            "unrestricted" => "현재 제한이 꺼져 있어요",
            "needs-setup" => "부모 설정 확인이 필요해요",
            "emergency-hold" => "긴급 보류 중이에요",
            "control-recovery" => "부모가 종료 제어 기록을 복구해야 해요",
            "awaiting-first-policy" => "첫 시간표 등록 대기",
            "boot-preparing" => "부팅 후 설정을 확인하고 있어요",
            "editing-grace" => "부모 설정 준비 시간이에요",
            "clock-confirmation" => "PC 시각 확인이 필요해요",
            "shutdown-warning" => "곧 PC가 종료돼요",
            "remote-waiting" => "부모의 웹 종료 요청이 대기 중이에요",
            "remote-clock-check" => "예약 종료 시각 확인이 필요해요",
            _ => "시간 정보를 확인하고 있어요"
        };
        var detail = SafeLabel(info.ControlMessage, 240) ?? SafeLabel(info.Message, 240) ?? "PC에 적용된 상태를 표시합니다.";
        var remaining = info.State switch
        {
            "emergency-hold" => $"긴급 보류 {PublicTimeWindow.DurationLabel(info.HoldRemainingSeconds ?? 0)} 남음 · 부모 인증을 마쳐 주세요.",
            "clock-confirmation" => "부모가 PC 시각을 확인해야 해요.",
            "blocked" => "지금은 사용할 수 없어요",
            "control-recovery" => "현재 사용 가능 시간은 부모에게 확인해 주세요.",
            "awaiting-first-policy" => "첫 시간표를 저장하기 전에는 종료를 요청하지 않아요.",
            "shutdown-warning" when info.RemainingContinuousSeconds is { } deadline => $"PC 종료까지 남은 시간 {PublicTimeWindow.DurationLabel(deadline)}",
            _ when info.RemainingContinuousSeconds is { } remainingSeconds => $"계속 사용하면 남은 시간 {PublicTimeWindow.DurationLabel(remainingSeconds)}",
            "unrestricted" => "사용 시간 제한 없음",
            "allowed" => "현재 예정된 사용 제한 없음",
            "remote-clock-check" => "예약 종료 시각을 확인해야 해요.",
            _ => "남은 사용 시간은 부모에게 확인해 주세요."
        };
        var next = info.State is "allowed" or "unrestricted" or "shutdown-warning" or "boot-preparing" or "editing-grace" or "remote-waiting"
            ? SafeLabel(info.NextBlockedLabel, 80) is { } blocked
                ? $"사용 종료 예정: {blocked}" : "현재 예정된 제한 시각이 없어요."
            : SafeLabel(info.NextAllowedLabel, 80) is { } allowed
                ? $"다음 사용 가능: {allowed}" : "다음 사용 시간을 부모에게 확인해 주세요.";
        next = info.State switch
        {
            "emergency-hold" => "보류가 끝나면 이전 제한을 다시 적용해요.",
            "clock-confirmation" => "인터넷 연결 후 웹 변경 확인 또는 부모 시각 승인이 필요해요.",
            "control-recovery" => "부모 설정 창의 ‘종료 제어 기록 복구 · 부모 승인’이 필요해요.",
            "remote-clock-check" => "인터넷 연결 또는 부모의 PC 시각 승인 후 예약을 확인해요.",
            "awaiting-first-policy" => "웹에서 이 PC를 연결하고 시간표를 저장해 주세요.",
            _ => next
        };
        return new(title2, detail, remaining, next);
    }

    internal static string? SafeLabel(string? value, int maximum)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum ? value : null;
}
