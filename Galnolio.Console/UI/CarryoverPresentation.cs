/*
 * Turns carry-over state from a usage snapshot or from child time info into one status line, with
 * both sources passed through Describe.
 */
using Galnolio.Shared;
namespace KidTimeGuard.Win.UI;

internal static class CarryoverPresentation
{
    /// <summary>
    /// Returns null for ready, disabled or missing state (a null usage counts as missing), so
    /// nothing extra is shown after saving.
    /// </summary>
    internal static string? SaveResult(UsageSnapshot? usage) => usage?.CarryState is "ready" or "disabled" or null ? null : "설정은 저장됐습니다. " + From(usage, null);
    internal static string From(UsageSnapshot usage, ControlTimeContext? time) => Describe(usage.CarriedSeconds, usage.Enabled, usage.LimitMinutes, usage.CarryState, usage.CarryResetAtUtc is null ? null : ServiceTimePresentation.Format(usage.CarryResetAtUtc, time, "MM.dd HH:mm"));
    internal static string From(ChildTimeInfo info)
    {
        var carried = info.CarriedSeconds;
        // A pending usage confirmation overrides any reported state except disabled or none; for
        // example, ready becomes recovery-check.
        var state = info.UsageRequiresConfirmation && info.CarryState is not null and not "disabled" ? "recovery-check" : info.CarryState;
        // The reset label is used only if it is 1 to 600 characters long with no control
        // characters; otherwise the missing-reset note is appended.
        var reset = info.CarryResetLabel is { Length: > 0 and <= 600 } value && !value.Any(char.IsControl) ? value : null;
        return Describe(carried, info.DailyLimitEnabled, info.DailyLimitMinutes, state, reset);
    }
    private static string Describe(long? carried, bool limited, int baseMinutes, string? state, string? reset)
    {
        if (state is null && carried is null) return "";
        if (state == "disabled") return "주간 이월 사용 안 함";
        if (state == "pending") return "이월 기록은 준비 중입니다. 확인 전에는 이월 시간을 사용할 수 없습니다.";
        if (state == "clock-check") return "날짜·시각 확인 전에는 이월 잔액을 확정하지 않습니다.";
        if (state == "recovery-check") return "사용 기록 확인 전에는 이월 잔액을 확정하지 않습니다.";
        // Any other state, or a carried amount outside 0 to 604,800 seconds (seven days), is
        // reported as unconfirmed.
        if (state != "ready" || carried is not ( >= 0 and <= 604800)) return "이월 기록 확인 필요 · 적립 잔액은 확정하지 않습니다.";
        var carry = PublicTimeWindow.DurationLabel(carried.Value);
        return (limited ? $"오늘 적용: 기본 {baseMinutes}분 + 이월 {carry}" : $"오늘 하루 한도 없음 · 이월 {carry} 보관 (오늘은 적립하거나 사용하지 않음)")
            + (string.IsNullOrWhiteSpace(reset) ? " · 주간 초기화 시각 확인 필요" : $" · 주간 초기화: {reset}");
    }
}
