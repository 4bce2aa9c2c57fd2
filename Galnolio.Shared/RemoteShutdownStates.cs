/*
 * Classifies remote shutdown state strings. "waiting" and "countdown" are pending and cancellable.
 * Null or unrecognised strings are neither pending nor terminal.
 */
namespace Galnolio.Shared;

/// <summary>
/// Shared remote-command state vocabulary.
/// </summary>
public static class RemoteShutdownStates
{
    public static bool IsPending(string? state) =>
        state is "waiting" or "countdown";

    public static bool IsCountingDown(string? state) =>
        state is "countdown";

    public static bool CanCancel(string? state) =>
        IsPending(state);

    public static bool IsNativeOutcome(string? state) =>
        state is "requesting" or "requested" or "failed" or "uncertain";

    public static bool IsKnown(string? state) =>
        IsPending(state)
        || IsNativeOutcome(state)
        || state is "cancelled" or "expired" or "wrong-boot"
           or "superseded" or "auth-required" or "unavailable"
           or "clock-paused" or "connection-changed";

    /// <summary>
    /// Any known state other than the two pending ones counts as terminal, including the native
    /// outcomes.
    /// </summary>
    public static bool IsTerminal(string? state) =>
        IsKnown(state) && !IsPending(state);

    /// <summary>
    /// Countdown maps to "warning" and four states pass through unchanged. All others yield null.
    /// </summary>
    public static string? NoticePhase(string? state) =>
        state switch
        {
            "countdown" => "warning",
            "requested" or "failed" or "uncertain" or "clock-paused" => state,
            _ => null,
        };
}
