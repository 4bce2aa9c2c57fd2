/*
 * Decides when the runtime attempts a synchronization cycle and how long it waits before the next
 * one, counting consecutive failures up to a cap of five. A caller starts with BeginCycle, uses
 * PolicyDue or ManagementDue with the matching Attempted mark for each half of the cycle, reports
 * the outcome through CompleteCycle, and then asks NextDelay for the wait. The failure count is
 * the state these calls share.
 */
namespace Bralazo.Runtime;

internal sealed class RuntimeSynchronizationSchedule
{
    /// <summary>
    /// Failures 1 to 4 keep retrying every 30 seconds. At 5 the retry window closes, and only an
    /// explicit request or periodic sync starts another attempt, which then waits 60 seconds
    /// between periodic runs.
    /// </summary>
    private const int FailureLimit = 5;

    private int _failures;
    private bool _first = true;
    private readonly MonotonicCadence _policy;
    private readonly MonotonicCadence _management;

    public RuntimeSynchronizationSchedule(TimeProvider clock)
    {
        _policy = new MonotonicCadence(clock, TimeSpan.FromSeconds(30));
        _management = new MonotonicCadence(clock, TimeSpan.FromMinutes(1));
    }

    internal RuntimeSynchronizationCycle BeginCycle(RuntimeEngine engine)
    {
        engine.RetryServerConnectionRead();
        var initial = _first;
        var requested = engine.BeginSynchronizationCycle(initial);
        _first = false;
        if (requested || engine.ServerConnectionProvenAbsent)
            _failures = 0;
        var shouldAttempt = requested
            || engine.PeriodicSync
            || _failures is > 0 and < FailureLimit;
        return new RuntimeSynchronizationCycle(initial, requested, shouldAttempt);
    }

    internal bool PolicyDue(bool requested) => requested || _policy.IsDue;

    internal bool ManagementDue(bool requested) => requested || _management.IsDue;

    internal void PolicyAttempted() => _policy.Mark();

    internal void ManagementAttempted() => _management.Mark();

    internal void CompleteCycle(RuntimeEngine engine, bool success, bool networkAttempted)
    {
        if (engine.ServerConnectionProvenAbsent)
        {
            _failures = 0;
            return;
        }
        if (!success)
        {
            _failures = Math.Min(_failures + 1, FailureLimit);
            return;
        }
        if (networkAttempted)
            _failures = 0;
    }

    internal TimeSpan NextDelay(RuntimeEngine engine)
    {
        if (engine.SyncPending)
            return TimeSpan.FromSeconds(1);
        if (engine.ServerConnectionReadPending || _failures is > 0 and < FailureLimit)
            return TimeSpan.FromSeconds(30);
        if (!engine.PeriodicSync)
            return Timeout.InfiniteTimeSpan;
        return TimeSpan.FromSeconds(_failures > 0 ? 60 : 5);
    }
}

internal readonly record struct RuntimeSynchronizationCycle(bool Initial, bool Requested, bool ShouldAttempt);
