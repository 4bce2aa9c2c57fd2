namespace Galnolio.Shared;

/// <summary>Minimal response affordances for native remote shutdown controls.</summary>
public sealed record RemoteShutdownControlSnapshot(
    bool ActiveForBoot,
    bool NativeRequestIssued,
    bool CalendarVerificationRequired,
    bool CanCancel);
