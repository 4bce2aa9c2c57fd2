/*
 * Defines an IOException subtype that carries the counter value and time of a delayed usage
 * measurement, plus three immutable records for backed-up usage, observed time spans and baseline
 * bounds.
 */
namespace Bralazo.Runtime;

public sealed class UsageObservationDelayedException : IOException
{
    public UsageObservationDelayedException(long counter, DateTimeOffset observedAt)
        : base("사용 시간 측정이 지연되었습니다. 다음 확인에서 다시 측정합니다.")
    {
        Counter = counter;
        ObservedAt = observedAt;
    }

    public long Counter { get; }
    public DateTimeOffset ObservedAt { get; }
}

public sealed record ProvisionalUsageBackup(
    string Day, double UsedSeconds, double ConsumedSeconds, DateTimeOffset CalendarUtc,
    long Counter, long Frequency, string BootId, bool InitialBoot = false);
public sealed record ObservedUsageSpan(DateTimeOffset Start, DateTimeOffset End, double Seconds);
/// <summary>
/// Unconfirmed defaults to false, so a bound is marked unconfirmed only when a caller passes true.
/// </summary>
public sealed record UsageBaselineBound(DateTimeOffset Start, DateTimeOffset End, string BootId, bool Unconfirmed = false);
