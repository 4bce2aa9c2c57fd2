namespace Galnolio.Shared;

/// <summary>
/// 부모 승인이 필요한 관리 명령의 표시 이름을 한곳에서 고정합니다.
/// </summary>
public static class ParentActions
{
    /// <summary>
    /// 부모 승인이 필요한 관리 명령 목록입니다.
    /// </summary>
    /// <param name="command">
    /// 검사할 명령입니다.
    /// </param>
    /// <returns>
    /// 부모 승인이 필요한 경우 <see langword="true"/>입니다.
    /// </returns>
    public static bool RequiresApproval(string command) => command is
        "save-settings" or "repair-policy" or "confirm-usage" or
        "enable-shutdown" or "preview-warning" or "disable-shutdown"
        or "grant-extra-time" or "cancel-remote-shutdown"
        or "save-server-connection" or "bypass-boot" or "resume-boot"
        or "stop-runtime" or "stop-preview"
        or "cancel-warning" or "forget-server-connection"
        or "cancel-extra-time" or "acknowledge-clock"
        or "repair-control-state";

    /// <summary>
    /// 부모 승인이 필요한 관리 명령의 표시 이름입니다.
    /// </summary>
    /// <param name="command">
    /// 표시 이름을 만들 명령입니다.
    /// </param>
    /// <returns>
    /// 승인 화면에 표시할 명령 이름입니다.
    /// </returns>
    public static string Label(string command) => command switch
    {
        "save-settings" => "시간표·설정 저장",
        "enable-shutdown" => "실제 종료 켜기",
        "disable-shutdown" => "실제 종료 끄기",
        "cancel-remote-shutdown" => "웹 종료 요청 취소",
        "grant-extra-time" => "임시 추가 시간 허용",
        "cancel-extra-time" => "현재 추가 시간 모두 취소",
        "acknowledge-clock" => "현재 시각·시간대 승인",
        "repair-policy" => "손상된 시간표 복구",
        "repair-control-state" => "제어 기록 복구 · 실제 종료 끄기",
        "confirm-usage" => "하루 사용 기록 확인·정정",
        "bypass-boot" => "이번 부팅만 해제",
        "resume-boot" => "이번 부팅 해제 취소",
        "stop-runtime" or "stop-preview" => "실행부 정상 종료",
        "preview-warning" => "모의 경고 시작",
        "cancel-warning" => "모의 경고 취소",
        "save-server-connection" => "서버 연결 정보 저장",
        "forget-server-connection" => "서버 연결 정보 삭제",
        _ => "설정 변경",
    };
}
