/*
 * A TimeProvider that fixes wall-clock time to the service's confirmed UtcNow at construction and
 * advances it by the source's monotonic timestamp, so later system clock changes do not move it.
 */
using Galnolio.Shared;

namespace Bralazo.Runtime;

public sealed class UpdateExecutionClock : TimeProvider
{
    private readonly TimeProvider _source;
    private readonly DateTimeOffset _utc;
    private readonly long _stamp;

    public UpdateExecutionClock(ControlTimeContext context, TimeProvider? source = null)
    {
        if (!context.CalendarReady || string.IsNullOrEmpty(context.BootId))
            throw new InvalidOperationException("서비스 시각·사용 기록 확인 후 업데이트를 진행할 수 있습니다. PC 상태의 경고를 확인해 주세요.");
        _source = source ?? TimeProvider.System;
        _utc = context.UtcNow;
        _stamp = _source.GetTimestamp();
    }

    /// <summary>
    /// For example, an anchor of 10:00:00 followed by 90 seconds of elapsed ticks returns 10:01:30.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => _utc + _source.GetElapsedTime(_stamp, _source.GetTimestamp());
    public override long GetTimestamp() => _source.GetTimestamp();
    public override long TimestampFrequency => _source.TimestampFrequency;
}
