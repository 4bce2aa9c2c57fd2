/*
 * Wall-clock time and the time zone come from the ShutdownController's trusted values, while
 * timestamps and their frequency come from the wrapped source provider.
 */
using System;
using Galnolio.Shared;

namespace Bralazo.Runtime;

internal sealed class EnforcementTimeProvider(TimeProvider source, ShutdownController control) : TimeProvider {
    public override DateTimeOffset GetUtcNow()
        => control.TrustedNowUtc;

    public override TimeZoneInfo LocalTimeZone
        => control.TrustedTimeZone;

    public override long GetTimestamp()
        => source.GetTimestamp();

    public override long TimestampFrequency
        => source.TimestampFrequency;
}
