/*
 * Projects a usage snapshot forward to any instant, answering how much allowance remains, when it
 * runs out, whether use is allowed, and what the snapshot would look like then. Every public query
 * maps the instant to a logical day through the cached Interval lookup and picks that day's
 * allowance with SelectionAt. When weekly carryover is active, queries go through BudgetAt, which
 * rolls unused seconds forward day by day and memoizes each opening balance. Otherwise days up to
 * LogicalDay use the snapshot's remaining seconds, and later days start from a fresh allowance.
 */
using Galnolio.Shared;
using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Models;

namespace Bralazo.Runtime;

/// Deterministic projection of a complete settlement snapshot. Service forecasts and presentation
/// read this without owning their caller's settlement transaction.
internal sealed class DailyAllowanceForecast
{
    /// <summary>
    /// One local calendar date can overlap two logical days when the boundary is not midnight, so
    /// each date keeps a list of resolved intervals.
    /// </summary>
    private readonly Dictionary<DateTime, List<LogicalDayInterval>> _intervals = [];
    /// <summary>
    /// Memoized opening balances for future days, keyed separately for continuous and idle
    /// projections because the two roll forward differently.
    /// </summary>
    private readonly Dictionary<(DateTime Day, bool Continuous), double> _opening = [];
    private readonly UsageSnapshot _usage;
    private readonly DateTimeOffset _now;
    private readonly TimeZoneInfo _zone;
    private readonly int _boundaryMinutes;
    private readonly SettingsDraft? _policy;
    private readonly DailyAllowanceSelection[] _selections;
    public DateTime LogicalDay { get; }

    public DailyAllowanceForecast(UsageSnapshot usage, DateTimeOffset now, TimeZoneInfo zone,
        string boundary, DateTime? usageDay, SettingsDraft? policy = null)
    {
        // _selections is set only when a policy is given; BudgetAt reads it unguarded, but it is
        // reached only through CarryEnabled, which requires a policy.
        _usage = usage; _now = now; _zone = zone; _policy = policy;
        if (policy != null)
            _selections = Enumerable.Range(0, 7)
                .Select(i => DailyAllowancePolicy.Resolve(policy, new DateTime(2024, 1, 1).AddDays(i))).ToArray();
        TimeOnly parsedBoundary = default;
        // The parse result is ignored; a boundary of 06:30 gives 390 minutes past local midnight.
        ScheduleRule.TryTime(boundary, out parsedBoundary);
        _boundaryMinutes = parsedBoundary.Hour * 60 + parsedBoundary.Minute;
        DateTime current = Day(now);
        // The snapshot's own day wins when it is later than the logical day of now, so usage
        // already recorded for that day is not treated as a new day.
        LogicalDay = usageDay is { } last && last.Date > current ? last.Date : current;
    }

    private LogicalDayInterval Interval(DateTimeOffset at)
    {
        DateTime local = TimeZoneInfo.ConvertTime(at, _zone).Date;
        // Returns a cached interval only if it contains the instant; otherwise the newly resolved
        // interval is appended to the date's list.
        if (_intervals.TryGetValue(local, out List<LogicalDayInterval>? known))
        {
            foreach (LogicalDayInterval interval in known)
                if (at >= interval.Start && at < interval.End) return interval;
        }
        else
            known = [];
        LogicalDayInterval resolved = LogicalDayInterval.Resolve(at, _zone, _boundaryMinutes);
        known.Add(resolved); _intervals[local] = known;
        return resolved;
    }

    private DateTime Day(DateTimeOffset at) => Interval(at).Date;
    public bool HasConfiguredLimit => _policy != null ? DailyAllowancePolicy.HasConfiguredLimit(_policy) : _usage.Enabled;

    /// <summary>
    /// Selections are indexed with Monday as 0: ((int)DayOfWeek + 6) % 7 maps Monday (1) to 0 and
    /// Sunday (0) to 6.
    /// </summary>
    public DailyAllowanceSelection SelectionAt(DateTimeOffset at)
        => _policy == null ? new DailyAllowanceSelection(_usage.Enabled, _usage.LimitMinutes)
            : _selections[((int)Day(at).DayOfWeek + 6) % 7];

    /// <summary>
    /// With daily limits, remaining is the limit minus used seconds, floored at zero: a 60-minute
    /// limit with 3000 s used leaves 600 s.
    /// </summary>
    private double CurrentRemaining(DailyAllowanceSelection selected)
        => _policy?.DailyLimits == null ? _usage.RemainingSeconds
            : Math.Max(0, selected.Minutes * 60L - _usage.UsedSeconds);

    private bool CarryEnabled => _policy != null && WeeklyCarryoverPolicy.IsEnabled(_policy) && _usage.CarryState == "ready";

    /// Roll accepted disables/configured codes day-by-day, capped at one scheduled week.
    private (double Opening, double Active) BudgetAt(DateTimeOffset at, bool continuousUse)
    {
        LogicalDayInterval target = Interval(at);
        double opening = _usage.CarriedSeconds ?? 0;
        // On or before LogicalDay the snapshot's carry is the opening balance, and continuous use
        // adds the seconds elapsed since now.
        if (target.Date <= LogicalDay) return (opening, _usage.UsedSeconds + (continuousUse ? Math.Max(0, (at - _now).TotalSeconds) : 0));
        if (_opening.TryGetValue((target.Date, continuousUse), out double cached))
            return (cached, continuousUse ? Math.Max(0, (at - target.Start).TotalSeconds) : 0);
        DateTime weekStart = WeeklyCarryoverPolicy.WeekStart(target.Date, WeeklyCarryoverPolicy.ResetWeekday(_policy));
        DateTime from = LogicalDay;
        // A logical day before the target's week start means the carry was reset, so rolling
        // starts at zero from that week start.
        if (from < weekStart) { opening = 0; from = weekStart; }
        for (DateTime day = from; day < target.Date; day = day.AddDays(1))
        {
            DailyAllowanceSelection selected = _selections[((int)day.DayOfWeek + 6) % 7];
            if (selected.Enabled)
            {
                DateTimeOffset boundary = ToInstant(day.AddMinutes(_boundaryMinutes), _zone);
                DateTimeOffset end = ToInstant(day.AddDays(1).AddMinutes(_boundaryMinutes), _zone);
                if (end > boundary)
                {
                    double consumed = day == LogicalDay ? _usage.UsedSeconds : 0;
                    // Continuous projection assumes the whole remaining day is consumed, from now
                    // on LogicalDay and from the boundary otherwise, which usually drains that
                    // day's contribution.
                    if (continuousUse) consumed += Math.Max(0, (end - (day == LogicalDay ? _now : boundary)).TotalSeconds);
                    // Idle example: 600 s carried, a 60-minute day with 1200 s used gives 600 +
                    // 3600 - 1200 = 3000 s, clamped to the carry cap.
                    opening = Math.Clamp(opening + selected.Minutes * 60L - consumed, 0, UsageController.MaximumCarriedSeconds);
                }
            }
        }
        _opening[(target.Date, continuousUse)] = opening;
        return (opening, continuousUse ? Math.Max(0, (at - target.Start).TotalSeconds) : 0);
    }

    public DateTimeOffset? ExhaustionAt(DateTimeOffset start, bool continuousUse)
    {
        DailyAllowanceSelection selected = SelectionAt(start);
        if (!selected.Enabled) return null;
        if (!CarryEnabled) return start.AddSeconds(RemainingAt(start, continuousUse));
        var budget = BudgetAt(start, continuousUse);
        // Exhaustion is the start instant plus the day's allowance plus opening carry minus
        // seconds already active.
        return start.AddSeconds(Math.Max(0, selected.Minutes * 60L + budget.Opening - budget.Active));
    }

    public UsageSnapshot SnapshotAt(DateTimeOffset at, bool continuousUse)
    {
        DailyAllowanceSelection selected = SelectionAt(at);
        // Without carry, active use is derived back from remaining, so UsedSeconds and
        // RemainingSeconds stay consistent with RemainingAt.
        var budget = CarryEnabled ? BudgetAt(at, continuousUse) : (Opening: 0d, Active: Math.Max(0, selected.Minutes * 60L - RemainingAt(at, continuousUse)));
        long carried = (long)Math.Floor(budget.Opening);
        long remaining = CarryEnabled ? Math.Max(0, (long)Math.Ceiling(selected.Minutes * 60L + carried - budget.Active)) : RemainingAt(at, continuousUse);
        DateTimeOffset? reset = _usage.CarryResetAtUtc;
        if (CarryEnabled)
        {
            // With carry the reset instant is recomputed as the boundary time of the next week
            // start after the instant's logical day.
            DateTime next = WeeklyCarryoverPolicy.WeekStart(Day(at), WeeklyCarryoverPolicy.ResetWeekday(_policy)).AddDays(7);
            reset = ToInstant(next.AddMinutes(_boundaryMinutes), _zone);
        }
        return _usage with { Enabled = selected.Enabled, LimitMinutes = selected.Minutes,
            CarriedSeconds = _usage.CarriedSeconds is null ? null : carried, UsedSeconds = (long)Math.Floor(budget.Active),
            RemainingSeconds = remaining, CarryResetAtUtc = reset };
    }

    public long RemainingAt(DateTimeOffset at, bool continuousUse = true)
    {
        LogicalDayInterval target = Interval(at);
        DailyAllowanceSelection selected = SelectionAt(at);
        if (CarryEnabled)
        {
            var budget = BudgetAt(at, continuousUse);
            return Math.Max(0, (long)Math.Ceiling(selected.Minutes * 60L + budget.Opening - budget.Active));
        }
        // For example 600 s remaining now, queried 90 s later with continuous use, yields 510; a
        // future day starts from its full allowance.
        double raw = target.Date <= LogicalDay ? CurrentRemaining(selected) - (continuousUse ? (at - _now).TotalSeconds : 0)
            : selected.Minutes * 60 - (continuousUse ? (at - target.Start).TotalSeconds : 0);
        return Math.Max(0, (long)Math.Ceiling(raw));
    }

    public bool Allows(DateTimeOffset at, bool continuousUse)
    {
        DailyAllowanceSelection selected = SelectionAt(at);
        if (!selected.Enabled) return true;
        if (CarryEnabled)
        {
            var budget = BudgetAt(at, continuousUse);
            return selected.Minutes * 60L + budget.Opening - budget.Active > 0;
        }
        LogicalDayInterval target = Interval(at);
        if (target.Date <= LogicalDay)
            return CurrentRemaining(selected) > 0 && (!continuousUse || at < _now.AddSeconds(CurrentRemaining(selected)));
        if (selected.Minutes <= 0) return false;
        // Future days run out at the interval start plus the day's minutes when used continuously.
        return !continuousUse || at < target.Start.AddMinutes(selected.Minutes);
    }

    internal static DateTimeOffset ToInstant(DateTime local, TimeZoneInfo zone) => LogicalDayInterval.ToInstant(local, zone);
}
