/*
 * Turns activity-log event codes into Korean sentences for display and sorts them into display
 * groups. Both methods are pure lookups on the code string. Describe matches whole codes exactly,
 * while Category matches by prefix, so a code such as "auth.unknown" gets the authentication group
 * but only the fallback sentence.
 */
using System;

namespace KidTimeGuard.Win.UI;

internal static class ActivityPresentation
{
    /// <summary>
    /// Matches exact, case-sensitive codes, and "shutdown.off" and "shutdown.disabled" share one
    /// sentence. Any other code, including null, reaches the last arm, which builds a fallback. For
    /// example, "Agent.Started" differs only in case and comes back with "Agent.Started" embedded
    /// in the text. Null, empty or whitespace-only input shows a fixed placeholder word instead of
    /// the code.
    /// </summary>
    internal static string Describe(string eventName)
    {
        // A new code written to the log needs an arm here, or users see the fallback text with the
        // raw code. Its prefix separately decides its group in Category, so both methods must
        // agree on naming.
        return eventName switch
        {
            "agent.started" => "Windows Galnolio을 열었습니다.",
            "agent.stopped" => "Windows Galnolio을 종료했습니다.",
            "draft.saved" => "시간표와 설정을 저장했습니다.",
            "agent.failed" => "앱 실행 중 오류가 발생했습니다.",
            "console.started" => "Galnolio 설정 창을 열었습니다.",
            "console.stopped" => "설정 창을 닫았습니다.",
            "runtime.started" => "관리 서비스를 시작했습니다.",
            "runtime.recovered" => "정상 종료 기록이 없어 실행 상태를 복구했습니다.",
            "simulation.warning" => "모의 종료 경고가 시작되었습니다.",
            "simulation.blocked" => "모의 종료 시각에 도달했습니다. 실제 PC 종료는 실행하지 않았습니다.",
            "simulation.idle" => "모의 경고가 해제되었습니다.",
            "runtime.stopped" => "관리 서비스가 종료되었습니다.",
            "runtime.stop-requested" => "부모 인증으로 관리 서비스 정상 종료를 요청했습니다.",
            "runtime.failed" => "관리 서비스에 오류가 발생했습니다.",
            "auth.registered" => "부모 비밀번호와 정책을 등록했습니다.",
            "auth.changed" => "부모 비밀번호 또는 인증 정책을 변경했습니다.",
            "auth.recovered" => "복구 코드로 비밀번호를 재설정했습니다.",
            "auth.action-approved" => "부모 비밀번호로 개별 작업을 승인했습니다.",
            "usage.extra-granted" => "부모 승인으로 추가 사용 시간을 더했습니다. 기존 남은 추가 시간에 누적합니다.",
            "usage.extra-cancelled" => "부모 승인으로 추가 허용을 모두 취소했습니다. 저장된 시간표와 하루 한도를 다시 적용합니다.",
            "remote-extra.applied" => "웹에서 부모가 승인한 추가 사용 시간을 적용했습니다.",
            "remote-extra.cancelled" => "웹에서 부모가 승인한 추가 허용 취소를 적용했습니다.",
            "remote-extra.superseded" => "추가 허용이 그 뒤 PC나 웹에서 변경되어 이전 웹 취소는 적용하지 않았습니다.",
            "remote-extra.expired" => "웹 추가 허용 요청의 유효 시간이 지나 적용하지 않았습니다.",
            "remote-extra.wrong-boot" => "이전 부팅에서 전달한 웹 추가 허용 요청이어서 적용하지 않았습니다.",
            "remote-extra.auth-required" => "웹 추가 허용 요청의 부모 인증 정보가 현재 PC와 달라 적용하지 않았습니다.",
            "remote-extra.unavailable" => "PC 준비 상태 또는 사용 기록을 확인할 수 없어 웹 추가 허용을 적용하지 않았습니다.",
            "remote-extra.rejected" => "웹 추가 허용 요청의 형식이나 시각이 올바르지 않아 적용하지 않았습니다.",
            "remote-extra.already-requested" => "종료 요청 기록이 있어 웹 추가 허용을 적용하지 않았습니다. 전달 여부는 현재 종료 상태를 확인해 주세요.",
            "remote-extra.ended" => "웹에서 더 준 추가 허용 시간이 끝났습니다. 기존 시간표와 하루 한도를 다시 적용합니다.",
            "auth.succeeded" => "부모 인증에 성공했습니다.",
            "auth.failed" => "부모 인증에 실패했거나 잠금 중입니다.",
            "preview.allowed" => "시간표 계산 결과가 사용 가능으로 바뀌었습니다.",
            "preview.blocked" => "시간표 계산 결과가 사용 차단으로 바뀌었습니다.",
            "shutdown.enabled" => "부모 인증으로 실제 정상 종료 제어를 켰습니다.",
            "shutdown.off" or "shutdown.disabled" => "실제 종료 제어가 꺼졌습니다.",
            "shutdown.disabled-on-save" => "초안 저장에 앞서 실제 종료 제어를 껐습니다.",
            "shutdown.watching" => "저장된 일정에 따라 실제 종료 시각을 확인하고 있습니다.",
            "shutdown.grace" => "실제 종료 켜기 후 준비 시간이 적용 중입니다.",
            "shutdown.warning" => "실제 정상 종료 전 경고가 시작되었습니다.",
            "shutdown.requested" => "Windows가 정상 종료 요청을 접수했습니다. 종료 완료 여부는 확인되지 않았습니다.",
            "shutdown.failed" => "정상 종료 요청에 실패했습니다. 같은 차단 구간의 자동 재시도는 보류합니다.",
            "shutdown.uncertain" => "이전 정상 종료 요청의 결과를 확인하지 못해 중복 요청을 보류합니다.",
            "shutdown.clock-paused" => "시계 또는 시간대 변경으로 실제 종료를 보류합니다.",
            "shutdown.needs-schedule" => "유효한 일정이 없어 실제 종료를 보류합니다.",
            "preview.disabled" => "시간표 계산이 꺼져 있습니다.",
            "preview.needssetup" => "계산할 일정 등록이 필요합니다.",
            "preview.invalid" => "시간표 계산에 필요한 설정을 읽을 수 없습니다.",
            "protection.settings-recovered" => "저장된 설정이나 사용 기록을 승인된 복구본에서 불러왔습니다. PC 상태를 확인해 주세요.",
            "protection.policy-unavailable" => "승인된 시간표를 읽지 못했습니다. 기존 제한을 유지하며 부모 설정에서 복구가 필요합니다.",
            "protection.usage-unavailable" => "사용 시간을 읽거나 저장하지 못했습니다. 기존 하루 한도를 보호하며 부모의 기록 확인이 필요합니다.",
            "protection.clock-changed" => "Windows 시각 또는 시간대가 승인된 기준과 다릅니다. 관리 서비스 기준으로 제한을 유지합니다.",
            "protection.clock-approved" => "부모가 현재 PC 시각과 시간대를 승인했습니다. 사용 기록과 남은 시간을 다시 확인했습니다.",
            "protection.server-time-confirmed" => "서버에서 받은 시각을 확인해 관리 서비스의 시간 기준과 사용 기록을 정리했습니다.",
            "protection.policy-repaired" => "부모 승인으로 읽을 수 없던 시간표를 복구했습니다. 새 시간표와 종료 상태를 확인해 주세요.",
            "protection.control-recovery-required" => "종료 제어 기록을 확인하지 못했습니다. PC 설정 창에서 부모 승인으로 복구해야 합니다.",
            "protection.control-repaired" => "부모 승인으로 종료 제어 기록을 복구하고 실제 종료를 껐습니다. 이번 부팅의 준비 시간과 긴급 보류 기회는 다시 지급하지 않았습니다.",
            "usage.confirmed" => "부모가 오늘 사용 기록을 확인·정정했습니다. 입력하는 동안 사용한 시간도 더해 저장했습니다.",
            "auth.action-denied" => "개별 작업의 부모 비밀번호 확인에 실패했거나 인증이 잠겨 작업을 승인하지 않았습니다.",
            "auth.remote-changed" => "웹에서 승인한 새 부모 비밀번호를 적용하고 기존 부모 인증과 작업 승인을 만료했습니다.",
            "boot.started" => "새 부팅을 확인하고 저장된 시간표와 부팅 준비 시간을 적용했습니다.",
            "server.connection-saved" => "부모 승인으로 웹 연결 정보를 이 PC에 보호 저장했습니다.",
            "server.connection-forgotten" => "부모 승인으로 이 PC의 웹 연결 정보를 지웠습니다. PC에 저장된 시간표는 유지합니다.",
            "server.schedule-applied" => "웹에서 변경한 시간표를 PC에 저장하고 적용했습니다.",
            "server.schedule-rejected" => "웹 시간표를 적용하지 못했습니다. 마지막 저장 설정을 유지하며 부모의 확인이 필요합니다.",
            "shutdown.first-policy-activated" => "첫 시간표를 저장해 실제 종료 제어를 시작했습니다. 설정된 준비 시간을 적용합니다.",
            "shutdown.awaiting-first-policy" => "첫 시간표를 기다리고 있습니다. 등록 전에는 시간표에 따른 종료를 요청하지 않습니다.",
            "shutdown.unavailable" => "관리 서비스의 실제 종료 기능을 사용할 수 없습니다. 설치·복구 상태를 확인해 주세요.",
            "shutdown.control-recovery" => "종료 제어 기록을 확인하지 못해 새 종료 실행을 보류했습니다. PC 설정 창에서 부모 승인으로 복구해 주세요.",
            "shutdown.shutdown-history-unknown" => "이 부팅의 이전 종료 전달 여부를 확인할 수 없어 새 종료 실행을 보류했습니다. 문서를 저장하고 PC를 다시 시작해 주세요.",
            "shutdown.due" => "시간표 또는 하루 한도의 종료 시각에 도달했습니다. 유예·보류가 없으면 종료를 요청합니다.",
            "shutdown.boot-bypassed" => "부모가 이번 부팅의 시간표·하루 한도 종료를 해제했습니다. 웹 종료 요청은 별도 확인해 주세요.",
            "shutdown.boot-resumed" => "부모가 이번 부팅 해제를 취소했습니다. 저장된 시간표와 하루 한도 제한을 다시 적용합니다.",
            "remote-shutdown.requesting" => "부모의 웹 종료 요청을 Windows에 전달하고 있습니다.",
            "remote-shutdown.requested" => "부모의 웹 종료 요청을 Windows가 접수했습니다. 종료가 완료되었다는 뜻은 아닙니다.",
            "remote-shutdown.failed" => "부모의 웹 종료 요청을 Windows에 전달하지 못했습니다. 부모 설정에서 오류를 확인해 주세요.",
            "remote-shutdown.cancelled" => "부모 승인으로 아직 전달하지 않은 웹 종료 요청을 취소했습니다.",
            _ => "알 수 없는 활동 기록입니다 (코드: " + (string.IsNullOrWhiteSpace(eventName) ? "없음" : eventName) + ")."
        };
    }

    /// <summary>
    /// Groups a code by prefix using ordinal, case-sensitive checks in a fixed order, and the first
    /// matching rule wins. Every input gets exactly one label, so callers never receive null.
    /// </summary>
    internal static string Category(string name)
    {
        // Null goes to the separate "other" group rather than the system group that unknown
        // non-null codes get.
        if (name is null) return "기타";
        // Every auth.* code lands here, including auth.action-denied and auth.remote-changed.
        if (name.StartsWith("auth.", StringComparison.Ordinal)) return "인증";
        // usage.confirmed is the one usage code placed with protection and recovery. Other usage
        // codes need the usage.extra- prefix on the next rule, or they fall through to the system
        // group.
        if (name.StartsWith("protection.", StringComparison.Ordinal) || name == "usage.confirmed") return "보호·복구";
        // Local extra-time changes (usage.extra-granted, usage.extra-cancelled) and web-delivered
        // ones (remote-extra.*) share one group.
        if (name.StartsWith("remote-extra.", StringComparison.Ordinal) || name.StartsWith("usage.extra-", StringComparison.Ordinal)) return "추가 허용";
        // Local shutdown control and web shutdown requests share one group. The two prefixes don't
        // overlap, so their order within this check doesn't matter.
        if (name.StartsWith("remote-shutdown.", StringComparison.Ordinal) || name.StartsWith("shutdown.", StringComparison.Ordinal)) return "종료 제어";
        // server.* codes cover saved or cleared web connection details and the results of applying
        // a web schedule.
        if (name.StartsWith("server.", StringComparison.Ordinal)) return "웹 연결";
        // draft.saved is the only code with the settings label.
        if (name == "draft.saved") return "설정";
        // Everything else ends up here: agent.*, console.*, runtime.*, simulation.*, preview.* and
        // boot.started, plus unknown codes and mismatched case such as "AUTH.failed".
        return "시스템";
    }
}
