namespace KidTimeGuard.Win.UI;

internal sealed record ExtraTimePresentation(bool CanGrant, bool CanCancel, string HoldMessage);
