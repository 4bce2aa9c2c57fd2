/*
 * Turns update and management status codes into the Korean status text shown to users. StateLabel
 * and Waiting map known codes to fixed messages and fall back to a message that quotes the code
 * through Code. Describe joins the sync mode, pending log count, update state and any target
 * version, then appends lines for the wait reason, errors and recovery guidance that apply.
 */
using Galnolio.Shared;

namespace KidTimeGuard.Win.UI;

internal static class UpdatePresentation {
    internal static string StateLabel(string state) => state switch {
        "disabled" => "꺼짐",
        "idle" => "최신 버전 확인 대기",
        "up-to-date" => "최신 버전",
        "downloading" => "다운로드 중",
        "waiting" => "안전한 적용 시점 대기",
        "applying" => "업데이트 적용 중",
        "completed" => "업데이트 성공",
        "rolled-back" => "실패 · 이전 버전 복구",
        "failed" => "실패 · 현재 버전 유지",
        "recovery-required" => "서비스 복구 필요",
        _ => "상태 확인 필요 (" + Code(state) + ")"
    };

    internal static string Describe(ManagementStatus management) {
        var update = management.Update;
        // Any SyncMode other than "events" is shown as periodic checking.
        var mode = management.SyncMode == "events" ? "이벤트 동기화" : "주기 확인";
        var text = $"{mode} · 전송 대기 기록 {management.PendingLogs}건\n" +
                   $"자동 업데이트: {StateLabel(update.State)}" +
                   (string.IsNullOrEmpty(update.TargetVersion) ? "" : " · " + update.TargetVersion);
        // Extra lines follow a fixed order: wait reason, update error, guidance for failed or
        // rolled-back, recovery-required guidance, then server error. Only the parts whose
        // condition holds are added.
        if (update.State == "waiting") {
            text += "\n" + Waiting(update.WaitReason);
        }
        if (!string.IsNullOrWhiteSpace(update.Error)) {
            text += "\n업데이트 오류: " + update.Error;
        }
        if (update.State is "failed" or "rolled-back") {
            text += "\n인터넷 연결과 여유 공간을 확인한 뒤 ‘웹 변경 지금 확인’으로 다시 확인하세요. 계속 실패하면 설치·복구가 필요합니다. 부모 설정 → PC에서 직접 수정 · 세부 설정 → 업데이트·복구·유지 관리를 열어 관리 서비스를 복구해 주세요.";
        }
        if (update.State == "recovery-required") {
            text += "\n설치·복구가 필요합니다. 부모 설정 → PC에서 직접 수정 · 세부 설정 → 업데이트·복구·유지 관리를 열어 관리 서비스를 복구해 주세요.";
        }
        if (!string.IsNullOrWhiteSpace(management.Error)) {
            text += "\n서버 확인: " + management.Error;
        }
        return text;
    }

    /// <summary>
    /// Null and empty reasons get a generic message. A whitespace-only reason falls to the default
    /// branch, where Code shows the no-code placeholder.
    /// </summary>
    internal static string Waiting(string? reason) => reason switch {
        "parent-settings" =>
            "부모 설정 창이 열려 있어 기다립니다. 변경한 내용을 저장한 뒤 설정 창을 닫으면 자동으로 적용합니다.",
        "clock-confirmation" =>
            "시각 또는 사용 기록 확인이 필요합니다. PC 상태의 경고를 확인하고 ‘웹 변경 지금 확인’ 또는 부모 시각 승인을 진행해 주세요. 사용 기록 확인 안내가 있으면 부모 설정에서 확인·정정해 주세요.",
        "control-recovery" =>
            "종료 제어 기록을 확인하지 못해 새 업데이트 준비를 보류합니다. PC 설정 창 위쪽의 ‘종료 제어 기록 복구 · 부모 승인’을 완료한 뒤 다시 확인해 주세요.",
        "shutdown-history-unknown" =>
            "이 부팅의 이전 종료 전달 여부를 확인할 수 없어 업데이트 준비를 보류합니다. 실제 전달 완료로 확정한 상태는 아닙니다. 문서를 저장하고 PC를 다시 시작한 뒤 상태를 확인해 주세요.",
        "shutdown-pending" =>
            "종료 요청이나 예약이 진행 중입니다. 부모 설정에서 예약 취소 여부를 확인해 주세요. 이미 Windows에 전달한 종료 요청은 취소할 수 없습니다.",
        "schedule" =>
            "현재 사용 제한 또는 곧 예정된 종료 때문에 기다립니다. 사용 가능한 시간에 종료가 임박하지 않으면 자동으로 적용합니다.",
        "" or null =>
            "적용할 수 있는 시점을 확인하고 있습니다. 잠시 후 ‘웹 변경 지금 확인’으로 상태를 확인해 주세요.",
        _ => "대기 이유를 확인해 주세요 (" + Code(reason) + "). ‘웹 변경 지금 확인’으로 최신 상태를 확인할 수 있습니다."
    };

    /// <summary>
    /// Limits a quoted code to 160 characters, so a 200-character code keeps its first 160; blank
    /// input gives a placeholder.
    /// </summary>
    private static string Code(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "코드 없음" : value[..Math.Min(value.Length, 160)];
}
