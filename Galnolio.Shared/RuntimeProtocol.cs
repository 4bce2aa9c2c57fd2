using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Models;
using System.Text.Json.Serialization;

namespace Galnolio.Shared;

/// <summary>
/// 서버 동기화와 업데이트 관리 상태입니다.
/// </summary>
public sealed record ManagementStatus(
    string SyncMode, bool SyncPending, int PendingLogs,
    DateTimeOffset? LastSuccess, string? Error,
    UpdateReport Update,
    DateTimeOffset? EditingUntil);

/// <summary>
/// 자녀 화면에 표시할 읽기 전용 사용량과 상태입니다.
/// </summary>
public sealed record PublicControlReport(
    DateTimeOffset CheckedAtUtc, string State, string Message,
    long? RemainingContinuousSeconds,
    DateTimeOffset? NextBlockedAtUtc,
    DateTimeOffset? NextAllowedAtUtc,
    string? NextBlockedLabel, string? NextAllowedLabel,
    string? ControlState = null,
    string? ControlMessage = null,
    int HoldRemainingSeconds = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool UsageRequiresConfirmation = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string[]? RecoveryStores = null);

/// <summary>
/// 앱과 실행부 사이에서 주고받는 요청입니다.
/// </summary>
public sealed class RuntimeRequest
{
    /// <summary>
    /// 프로토콜 버전입니다.
    /// </summary>
    public int Protocol { get; set; } = 1;

    /// <summary>
    /// 세션 토큰입니다.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// 실행할 명령입니다.
    /// </summary>
    public string Command { get; set; } = "status";

    /// <summary>
    /// 부모 비밀번호입니다.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// 승인할 관리 동작입니다.
    /// </summary>
    public string? Action { get; set; }

    /// <summary>
    /// 부모 승인에 포함된 서명입니다.
    /// </summary>
    public string? ActionApproval { get; set; }

    /// <summary>
    /// 새 시간표 본문입니다.
    /// </summary>
    public SettingsDraft? Draft { get; set; }

    /// <summary>
    /// 빈 비밀번호 허용 여부입니다.
    /// </summary>
    public bool? AllowEmptyPassword { get; set; }

    /// <summary>
    /// 서버 연결 정보입니다.
    /// </summary>
    public ServerConnection? ServerConnection { get; set; }

    /// <summary>
    /// 서버에서 전달된 사용량 확인 키입니다.
    /// </summary>
    public string? UsageConfirmationId { get; set; }

    /// <summary>
    /// 부모가 확인한 사용량입니다.
    /// </summary>
    public long? ConfirmedUsageSeconds { get; set; }

    /// <summary>
    /// 관측한 사용량의 틱 단위 값입니다.
    /// </summary>
    public long? ObservedUsageTicks { get; set; }

    /// <summary>
    /// 새 비밀번호입니다.
    /// </summary>
    public string? NewPassword { get; set; }

    /// <summary>
    /// 복구를 켤지 여부입니다.
    /// </summary>
    public bool? RecoveryEnabled { get; set; }

    /// <summary>
    /// 부모 복구 코드입니다.
    /// </summary>
    public string? RecoveryCode { get; set; }

    /// <summary>
    /// 실제 종료 명령을 한 번 더 확정하는지 여부입니다.
    /// </summary>
    public bool ConfirmNormalShutdown { get; set; }

    /// <summary>
    /// 추가 시간(분)입니다.
    /// </summary>
    public int ExtraMinutes { get; set; }

    /// <summary>
    /// 화면에 보이는 추가 시간의 종료 시각입니다.
    /// </summary>
    public DateTimeOffset? ExpectedExtraUntilUtc { get; set; }

    /// <summary>
    /// 화면에 보이는 추가 시간 항목의 버전입니다.
    /// </summary>
    public long? ExpectedExtraRevision { get; set; }

    /// <summary>
    /// 원격 종료 요청 식별자입니다.
    /// </summary>
    public string? ExpectedRemoteShutdownId { get; set; }

    /// <summary>
    /// 원격 종료 요청 버전입니다.
    /// </summary>
    public long? ExpectedRemoteShutdownRevision { get; set; }

    /// <summary>
    /// 부모 비밀번호 대신 보내는 일회용 승인 식별자입니다.
    /// </summary>
    public string? ShutdownTicket { get; set; }

    /// <summary>
    /// 화면에 보이는 제어 기록 복구 항목의 식별자입니다.
    /// </summary>
    public string? ExpectedControlRecoveryId { get; set; }

    /// <summary>
    /// 제어 기록 복구를 확정하는지 여부입니다.
    /// </summary>
    public bool ConfirmControlRecovery { get; set; }
}

/// <summary>
/// 실행부의 응답입니다.
/// </summary>
public sealed class RuntimeReply
{
    /// <summary>
    /// 요청이 성공했는지 여부입니다.
    /// </summary>
    public bool Ok { get; set; } = true;

    /// <summary>
    /// 실패 종류를 구별하기 위한 짧은 코드입니다.
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// 실패 이유를 담은 오류 내용입니다.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// 부모 비밀번호 설정이 필요한지 여부입니다.
    /// </summary>
    public bool RequiresSetup { get; set; }

    /// <summary>
    /// 실행부의 앱 버전입니다.
    /// </summary>
    public string Version { get; set; } = ProductInfo.Version;

    /// <summary>
    /// 실행부의 프로세스 ID입니다.
    /// </summary>
    public int ProcessId { get; set; } = Environment.ProcessId;

    /// <summary>
    /// 보호된 서비스로 실행 중인지 여부입니다.
    /// </summary>
    public bool ProtectedService { get; set; }

    /// <summary>
    /// 시작 상태가 정상인지 여부입니다.
    /// </summary>
    public bool StartupHealthy { get; set; } = true;

    /// <summary>
    /// 빈 비밀번호를 관리 명령에 사용할 수 있는지 여부입니다.
    /// </summary>
    public bool AllowEmptyPassword { get; set; }

    /// <summary>
    /// 복구가 활성화되어 있는지 여부입니다.
    /// </summary>
    public bool RecoveryEnabled { get; set; } = true;

    /// <summary>
    /// 서버 연결 정보입니다.
    /// </summary>
    public ServerConnection? ServerConnection { get; set; }

    /// <summary>
    /// 세션이 아직 유효한지 여부입니다.
    /// </summary>
    public bool SessionValid { get; set; }

    /// <summary>
    /// 입력 제한이 끝나는 시각입니다.
    /// </summary>
    public DateTimeOffset? LockedUntil { get; set; }

    /// <summary>
    /// 새로 발급한 세션 토큰입니다.
    /// </summary>
    public string? Token { get; set; }

    /// <summary>
    /// 부모 승인 값입니다.
    /// </summary>
    public string? ActionApproval { get; set; }

    /// <summary>
    /// 복구 코드 원문입니다.
    /// </summary>
    public string? RecoveryCode { get; set; }

    /// <summary>
    /// 인증 창에 보여 줄 오류 또는 새 복구 코드입니다.
    /// </summary>
    [JsonIgnore]
    public string? Message => Ok ? RecoveryCode : Error;

    /// <summary>
    /// 현재 시간표 본문입니다.
    /// </summary>
    public SettingsDraft? Draft { get; set; }

    /// <summary>
    /// 시간표 평가 결과입니다.
    /// </summary>
    public ScheduleEvaluation? Evaluation { get; set; }

    /// <summary>
    /// 안내 문구입니다.
    /// </summary>
    public string? Notice { get; set; }

    /// <summary>
    /// 시간표가 이전 형식에서 변환되었으면 <see langword="true"/>입니다.
    /// </summary>
    public bool WasMigrated { get; set; }

    /// <summary>
    /// 서버 동기화와 관리 상태입니다.
    /// </summary>
    public ManagementStatus? Management { get; set; }

    /// <summary>
    /// 활동 기록 목록입니다.
    /// </summary>
    public List<ActivityEvent>? Events { get; set; }

    /// <summary>
    /// 알림 상태입니다.
    /// </summary>
    public NoticeSnapshot? Notification { get; set; }

    /// <summary>
    /// 실제 종료 상태입니다.
    /// </summary>
    public ShutdownSnapshot? Shutdown { get; set; }

    /// <summary>
    /// 실제 종료를 켜거나 끌 수 있는지 여부입니다.
    /// </summary>
    public bool CanControlShutdown { get; set; }

    /// <summary>
    /// 실제 종료가 부모 승인으로 켜져 있는지 여부입니다.
    /// </summary>
    public bool ShutdownApproved { get; set; }

    /// <summary>
    /// 마지막으로 발견한 원격 종료 요청 상태입니다.
    /// </summary>
    public RemoteShutdownReceipt? RemoteShutdown { get; set; }

    /// <summary>
    /// 원격 종료 취소 버튼 표시용 상태입니다.
    /// </summary>
    public RemoteShutdownControlSnapshot? RemoteShutdownControl { get; set; }

    /// <summary>
    /// 비정상 종료 후 복구되었는지 여부입니다.
    /// </summary>
    public bool RecoveredFromUncleanExit { get; set; }

    /// <summary>
    /// 설정 변경 이력입니다.
    /// </summary>
    public List<SettingsChange>? History { get; set; }

    /// <summary>
    /// 종료 이력이 불확실한지 여부입니다.
    /// </summary>
    public bool ShutdownHistoryUncertain { get; set; }

    /// <summary>
    /// 부팅 차단 상태입니다.
    /// </summary>
    public BootSnapshot? Boot { get; set; }

    /// <summary>
    /// 단축키입니다.
    /// </summary>
    public string? ShortcutKey { get; set; }

    /// <summary>
    /// 웹 동기화 진단 상태입니다.
    /// </summary>
    public WebSyncStatus? WebSync { get; set; }

    /// <summary>
    /// 사용량 상태입니다.
    /// </summary>
    public UsageSnapshot? Usage { get; set; }

    /// <summary>
    /// 로컬 사용량 정산 상태입니다.
    /// </summary>
    public UsageAccountingSnapshot? UsageAccounting { get; set; }

    /// <summary>
    /// 추가 시간 목록의 버전입니다.
    /// </summary>
    public long? ExtraTimeRevision { get; set; }

    /// <summary>
    /// 제어 기록 복구 상태입니다.
    /// </summary>
    public ControlRecoverySnapshot? ControlRecovery { get; set; }

    /// <summary>
    /// 제어 준비 상태입니다.
    /// </summary>
    public ControlReadinessSnapshot? ControlReadiness { get; set; }

    /// <summary>
    /// 자녀에게 보이는 시간 정보입니다.
    /// </summary>
    public ChildTimeInfo? ChildTimeInfo { get; set; }

    /// <summary>
    /// 현재 시간 맥락입니다.
    /// </summary>
    public ControlTimeContext? TimeContext { get; set; }

    /// <summary>
    /// 임시 중지 상태입니다.
    /// </summary>
    public EmergencyPauseSnapshot? EmergencyPause { get; set; }

    /// <summary>
    /// 보호 장치 상태입니다.
    /// </summary>
    public ProtectionSnapshot? Protection { get; set; }
}
