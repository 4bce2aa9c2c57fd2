namespace Bralazo.Runtime;

/// Durable reservation snapshot. NativeRequestIssued becomes true immediately before the native shutdown action
/// is asked to apply the reservation. Start is therefore retriable, while a started reservation
/// survives a launcher/native disagreement about whether the request was in flight.
public sealed record EmergencyPauseJournal(
    int Version = 1,
    string? BootId = null,
    bool Used = false,
    long? StartedTimestamp = null,
    long? TimestampFrequency = null,
    bool NativeRequestIssued = false,
    bool Ended = false,
    string? DeferredReservationId = null);
