/*
 * Turns evidence about a shutdown request into one of four delivery states, then maps each state
 * to a control-state string and to short and long display texts. Classify decides the state,
 * FromControlState and ControlState convert between states and strings, and the remaining methods
 * only pick text.
 */
namespace Galnolio.Shared;

/// <summary>Converts shutdown delivery evidence into parent and child copy.</summary>
public static class ShutdownDeliveryPresentation
{
    public static ShutdownDeliveryState Classify(
        bool intentRecorded,
        bool confirmedForBoot,
        string localOutcome,
        string remoteOutcome)
    {
        // Evidence is ranked: any confirmation wins, then any in-progress or uncertain outcome,
        // then failure. For example, local failed with remote requested is Confirmed, and local
        // requesting with remote failed is Uncertain.
        if (confirmedForBoot || localOutcome == "accepted" || remoteOutcome == "requested") return ShutdownDeliveryState.Confirmed;
        if (localOutcome == "requesting" || remoteOutcome is "requesting" or "uncertain") return ShutdownDeliveryState.Uncertain;
        if (localOutcome == "failed" || remoteOutcome == "failed") return ShutdownDeliveryState.Failed;
        // With no outcome evidence, a recorded intent alone still counts as Uncertain rather than
        // None.
        return intentRecorded ? ShutdownDeliveryState.Uncertain : ShutdownDeliveryState.None;
    }

    /// <summary>
    /// Inverse of ControlState for the three named states; null and unknown strings give None.
    /// </summary>
    public static ShutdownDeliveryState FromControlState(string? state) => state switch
    {
        "shutdown-requested" => ShutdownDeliveryState.Confirmed,
        "shutdown-uncertain" => ShutdownDeliveryState.Uncertain,
        "shutdown-failed" => ShutdownDeliveryState.Failed,
        _ => ShutdownDeliveryState.None,
    };

    /// <summary>
    /// None maps to null, so FromControlState(ControlState(s)) returns s for every state.
    /// </summary>
    public static string? ControlState(ShutdownDeliveryState state) => state switch
    {
        ShutdownDeliveryState.Confirmed => "shutdown-requested",
        ShutdownDeliveryState.Uncertain => "shutdown-uncertain",
        ShutdownDeliveryState.Failed => "shutdown-failed",
        _ => null,
    };

    public static string Message(ShutdownDeliveryState state) => state switch
    {
        ShutdownDeliveryState.Confirmed => "Windows에 종료를 요청했어요. 열려 있는 문서를 지금 저장해 주세요.",
        ShutdownDeliveryState.Uncertain => "종료 요청이 Windows에 전달됐는지 확인할 수 없어요. 문서를 저장하고 부모님께 알려 주세요.",
        ShutdownDeliveryState.Failed => "Windows 종료 요청에 실패했어요. 부모님의 확인이 필요해요.",
        _ => "종료 요청 상태를 확인하고 있어요.",
    };

    public static string Title(ShutdownDeliveryState state) => state switch
    {
        ShutdownDeliveryState.Confirmed => "Windows에 종료를 요청했어요",
        ShutdownDeliveryState.Uncertain => "종료 요청 전달 여부를 확인해야 해요",
        ShutdownDeliveryState.Failed => "종료 요청을 확인해 주세요",
        _ => "종료 상태 확인 중",
    };

    public static string Summary(ShutdownDeliveryState state) => state switch
    {
        ShutdownDeliveryState.Confirmed => "종료 요청 전달 확인됨",
        ShutdownDeliveryState.Uncertain => "종료 요청 전달 여부 확인 필요",
        ShutdownDeliveryState.Failed => "부모가 종료 상태를 확인해야 해요.",
        _ => "종료 상태 확인 중",
    };

    /// <summary>
    /// Same text as Summary for every state.
    /// </summary>
    public static string OutcomeTitle(ShutdownDeliveryState state) => Summary(state);

    /// <summary>
    /// Longer text than Message. The Confirmed text states that the request was delivered, not that
    /// power-off finished.
    /// </summary>
    public static string ParentMessage(ShutdownDeliveryState state) => state switch
    {
        ShutdownDeliveryState.Confirmed => "Windows에 종료 요청을 전달했습니다. 전달 결과가 확인된 상태이며 전원 꺼짐이 완료됐다는 뜻은 아닙니다. 문서를 지금 저장해 주세요.",
        ShutdownDeliveryState.Uncertain => "종료 요청이 Windows에 전달됐는지 확인하지 못했습니다. 문서를 저장하고 실행 기록과 Windows 상태를 확인해 주세요. 전달된 요청이 있다면 이 앱에서 취소할 수 없습니다.",
        ShutdownDeliveryState.Failed => "Windows 종료 요청이 실패했습니다. 실행 기록과 Windows 상태를 확인해 주세요.",
        _ => "종료 요청 상태를 확인하고 있습니다.",
    };
}
