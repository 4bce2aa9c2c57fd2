using Galnolio.Shared;

namespace Bralazo.Runtime;

// 런타임은 각 호출의 UTC 시점만 제공하므로, 마지막 실패·성공 확인으로부터의 경과를
// 이 객체 안에서 고정해 재시도 제한을 계산한다.
public sealed class UpdateRetryGate
{
    private readonly TimeProvider _source;
    private readonly Dictionary<string, (long Start, TimeSpan Window)> _observed;

    public UpdateRetryGate(TimeProvider? source = null)
    {
        _source = source ?? TimeProvider.System;
        _observed = new();
    }

    public bool IsDeferred(UpdateReport report, DateTimeOffset trustedNow, string? targetVersion = null)
    {
        // Failed with no target defers 5 minutes. Failed, rolled-back or recovery-required for the
        // same target defers a day. Anything else never defers.
        var window = targetVersion is null && report.State == "failed" ? TimeSpan.FromMinutes(5)
            : targetVersion is not null && targetVersion == report.TargetVersion &&
              report.State is "failed" or "rolled-back" or "recovery-required" ? TimeSpan.FromDays(1)
            : TimeSpan.Zero;
        if (window == TimeSpan.Zero) return false;
        var key = $"{report.State}|{report.TargetVersion}|{report.CheckedAt:O}|{targetVersion}";
        if (!_observed.TryGetValue(key, out var observed))
        {
            // A CheckedAt more than 5 minutes past trustedNow expires at once, and a missing one
            // gets the full window. Checked 2h ago with a 1-day window leaves 22h.
            var remaining = report.CheckedAt is { } checkedAt
                ? (checkedAt > trustedNow.AddMinutes(5) ? TimeSpan.Zero : window - (trustedNow - checkedAt))
                : window;
            // 관측 전에 오래된 기록은 바로 복구하고, 미래 값은 정상 최대 경계까지만 둔다.
            if (remaining > window) remaining = window;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            // 확인ID·상태·필수 변경까지 붙어 무제한으로 누적되지 않도록 작은 집합을 지킨다.
            if (_observed.Count > 8) _observed.Clear();
            // Remaining time is fixed at first sight, then counted on the monotonic source.
            _observed[key] = observed = (_source.GetTimestamp(), remaining);
        }
        return _source.GetElapsedTime(observed.Start, _source.GetTimestamp()) < observed.Window;
    }
}
