/*
 * Turns a `ChildTimeInfo` status into four display strings: a title, a detail line, a
 * remaining-time line and a next-step line. States are checked in priority order: control
 * recovery, then unknown shutdown history, then any shutdown-delivery state found in
 * `ControlState` or else `State`, and only then the general per-state wording. Free text from the
 * status is shown only when `SafeLabel` accepts it.
 */
using Galnolio.Shared;

namespace KidTimeGuard.Win.UI;

internal sealed record TimeInfoPresentation(
    string State, string Detail, string Remaining, string Next)
{
    internal static TimeInfoPresentation From(ChildTimeInfo info)
    {
        // Either field can carry these special states, so both are checked, and they override
        // every other state.
        if (info.State == "control-recovery" || info.ControlState == "control-recovery")
        {
            return new("부모가 종료 제어 기록을 복구해야 해요",
                "현재 사용 가능 시간과 종료 예정을 확정할 수 없어요. 부모에게 기록 복구를 부탁해 주세요."
                + ((SafeLabel(info.ControlMessage, 500) is { } safeRecovery) ? "\n" + safeRecovery : ""),
                "현재 사용 가능 시간은 부모에게 확인해 주세요.",
                "부모 설정 창의 ‘종료 제어 기록 복구 · 부모 승인’이 필요해요.");
        }
        if (info.State == "shutdown-history-unknown" || info.ControlState == "shutdown-history-unknown")
        {
            return new("이전 종료 전달 여부를 확인해야 해요",
                "이 부팅의 이전 종료 전달 여부를 확인할 수 없어 추가 종료 요청을 보류하고 있어요. 실제 전달 완료로 확인한 상태는 아니에요. 문서를 저장하고 부모님과 PC를 다시 시작해 주세요." + ((SafeLabel(info.ControlMessage, 500) is { } safeHistory) ? "\n" + safeHistory : ""),
                "현재 종료 예정은 확정할 수 없어요.", "문서를 저장하고 PC를 다시 시작한 뒤 새 상태를 확인해 주세요.");
        }
        // `ControlState` takes precedence. `State` is consulted only when `ControlState` maps to
        // no delivery state.
        var shutdown = ShutdownDeliveryPresentation.FromControlState(info.ControlState);
        if (shutdown == ShutdownDeliveryState.None)
            shutdown = ShutdownDeliveryPresentation.FromControlState(info.State);
        if (shutdown != ShutdownDeliveryState.None)
        {
            var summary = ShutdownDeliveryPresentation.Summary(shutdown);
            string advice = shutdown switch
            {
                ShutdownDeliveryState.DeliveryUnknown =>
                    "부모와 실행 기록을 확인해 주세요. 이미 전달된 요청이 있다면 이 화면에서 취소할 수 없어요.",
                ShutdownDeliveryState.DeliveredCannotCancel =>
                    "Windows 종료 요청은 이 화면에서 취소할 수 없어요.",
                _ => "부모 설정에서 종료 상태를 확인해 주세요."
            };
            return new(ShutdownDeliveryPresentation.Title(shutdown),
                SafeLabel(info.ControlMessage, 500) ?? SafeLabel(info.Message, 500)
                    ?? ShutdownDeliveryPresentation.Message(shutdown), summary, advice);
        }
        var label = info.State switch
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
        // Arm order matters. The explicit states above the `_ when` arm win even when
        // `RemainingContinuousSeconds` is set, while "unrestricted", "allowed" and
        // "remote-clock-check" are reached only when it is null.
        var remaining = info.State switch
        {
            "emergency-hold" => "긴급 보류 " + PublicTimeWindow.DurationLabel(
                info.HoldRemainingSeconds ?? 0) + " 남음 · 부모 인증을 마쳐 주세요.",
            "clock-confirmation" => "부모가 PC 시각을 확인해야 해요.",
            "blocked" => "지금은 사용할 수 없어요",
            "control-recovery" => "현재 사용 가능 시간은 부모에게 확인해 주세요.",
            "awaiting-first-policy" => "첫 시간표를 저장하기 전에는 종료를 요청하지 않아요.",
            "shutdown-warning" when info.RemainingContinuousSeconds is { } wait =>
                "PC 종료까지 남은 시간 " + PublicTimeWindow.DurationLabel(wait),
            _ when info.RemainingContinuousSeconds is { } seconds =>
                "계속 사용하면 남은 시간 " + PublicTimeWindow.DurationLabel(seconds),
            "unrestricted" => "사용 시간 제한 없음",
            "allowed" => "현재 예정된 사용 제한 없음",
            "remote-clock-check" => "예약 종료 시각을 확인해야 해요.",
            _ => "남은 사용 시간은 부모에게 확인해 주세요."
        };
        // In these states the next line shows when use ends, and in all others it shows when use
        // may start again.
        var available = info.State is "allowed" or "unrestricted" or "shutdown-warning"
            or "boot-preparing" or "editing-grace" or "remote-waiting";
        var next = available
            ? SafeLabel(info.NextBlockedLabel, 80) is { } end
                ? "사용 종료 예정: " + end
                : "현재 예정된 제한 시각이 없어요."
            : SafeLabel(info.NextAllowedLabel, 80) is { } start
                ? "다음 사용 가능: " + start
                : "다음 사용 시간을 부모에게 확인해 주세요.";
        // Most states fall back to the next-time line computed above.
        var guidance = info.State switch
        {
            "emergency-hold" => "보류가 끝나면 이전 제한을 다시 적용해요.",
            "clock-confirmation" => "인터넷 연결 후 웹 변경 확인 또는 부모 시각 승인이 필요해요.",
            "control-recovery" => "부모 설정 창의 ‘종료 제어 기록 복구 · 부모 승인’이 필요해요.",
            "remote-clock-check" => "인터넷 연결 또는 부모의 PC 시각 승인 후 예약을 확인해요.",
            "awaiting-first-policy" => "웹에서 이 PC를 연결하고 시간표를 저장해 주세요.",
            _ => next
        };
        // The general case caps free text at 240 characters, tighter than the 500 used for the
        // special states above.
        return new(label, SafeLabel(info.ControlMessage, 240) ?? SafeLabel(info.Message, 240)
            ?? "PC에 적용된 상태를 표시합니다.", remaining, guidance);
    }

    /// <summary>
    /// Overlong text is dropped rather than cut. For example, an 81-character label with a limit of
    /// 80 returns null, and callers then fall back to fixed wording.
    /// </summary>
    internal static string? SafeLabel(string? value, int maximum) =>
        string.IsNullOrWhiteSpace(value) || value.Length > maximum ? null : value;
}
