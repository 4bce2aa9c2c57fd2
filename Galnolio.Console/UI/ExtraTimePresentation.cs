/*
 * Works out from a runtime status reply whether the extra-time grant and cancel actions are usable
 * and which block message to show.
 */
using Galnolio.Shared;

namespace KidTimeGuard.Win.UI;

internal sealed record ExtraTimePresentation(bool CanGrant, bool CanCancel, string HoldMessage)
{
    internal static ExtraTimePresentation From(RuntimeReply? status)
    {
        if (status is not { Ok: true, SessionValid: true, Usage: { } usage }) return new(false, false, "");
        var readiness = status.ControlReadiness;
        // Missing readiness data allows both actions. The ! below holds because false only comes
        // from a non-null readiness, and a grant block message takes precedence over a cancel one.
        var canGrant = readiness?.CanGrantExtraTime ?? true;
        var hasExtra = usage.ExtraUntilUtc is not null && status.ExtraTimeRevision is not null;
        var canCancel = hasExtra && (readiness?.CanCancelExtraTime ?? true);
        var hold = !canGrant ? readiness!.GrantExtraTimeBlockMessage ?? ""
            : hasExtra && !canCancel ? readiness!.CancelExtraTimeBlockMessage ?? "" : "";
        return new(canGrant, canCancel, hold);
    }
}
