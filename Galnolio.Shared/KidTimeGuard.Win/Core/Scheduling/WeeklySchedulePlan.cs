/*
 * Turns schedule rules, a day-boundary time and per-date exceptions into a minute-by-minute weekly
 * map of allowed and blocked time, then reports the state at a given moment and when it next
 * changes. CreateCore validates the input and either returns a plan pinned to one fixed state or
 * fills a 10,080-minute array indexed from logical Monday, where each logical day starts at the
 * boundary minute. Evaluate and StateAt read that array, let enabled date exceptions override
 * whole logical days, and scan forward for the next change. The WithLimits factories wrap an
 * existing plan in delegates that layer a quota deadline and an extra-time window over its
 * answers.
 */
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Core.Scheduling;

public sealed class WeeklySchedulePlan
{
    private const int MinutesPerDay = 24 * 60;
    private const int MinutesPerWeek = 7 * MinutesPerDay;
    /// <summary>
    /// One flag per minute of the week, indexed as Monday-first day × 1440 plus the minute of the
    /// logical day; empty for fixed-state and wrapper plans.
    /// </summary>
    private readonly bool[] _allowed;
    /// <summary>
    /// Ascending minute indexes whose flag differs from the minute before, with minute 0 compared
    /// to minute 10079; empty when the whole week has one state.
    /// </summary>
    private readonly int[] _transitions;
    private readonly int _warningSeconds;
    /// <summary>
    /// Minutes after midnight at which a logical day begins; subtracting it from a clock time gives
    /// the logical time used for every lookup.
    /// </summary>
    private readonly int _dayBoundaryMinute;
    /// <summary>
    /// Set for Invalid, Disabled and NeedsSetup plans, which skip the array and report this state
    /// at every time.
    /// </summary>
    private readonly ScheduleState? _fixedState;
    private readonly string? _error;
    private IReadOnlyDictionary<DateOnly, bool> _exceptions = new Dictionary<DateOnly, bool>();
    /// <summary>
    /// Sorted, distinct clock times at which enabled exception days start and end, used as
    /// candidate change points by EvaluateWithDates.
    /// </summary>
    private DateTime[] _dateBoundaries = [];
    /// <summary>
    /// Set only on plans built by WithLimitsCore; when present it replaces every other lookup in
    /// Evaluate.
    /// </summary>
    private Func<DateTime, ScheduleEvaluation>? _runtimeEvaluation;
    /// <summary>
    /// Set only by WithUtcLimitsCore; it compares instants directly instead of going through the
    /// zone's clock time.
    /// </summary>
    private Func<DateTimeOffset, TimeZoneInfo, ScheduleState>? _runtimeStateAt;

    /// <summary>
    /// Checks in order: the instant delegate, the local-time delegate after converting to the zone,
    /// a fixed state, an exception for the logical date, and finally the weekly array.
    /// </summary>
    public ScheduleState StateAt(DateTimeOffset instant, TimeZoneInfo zone)
    {
        if (_runtimeStateAt is not null)
        {
            return _runtimeStateAt(instant, zone);
        }

        if (_runtimeEvaluation is not null)
        {
            var local = TimeZoneInfo.ConvertTime(instant, zone);
            return Evaluate(local.DateTime).State;
        }

        if (_fixedState is { } state)
        {
            return state;
        }

        // The resolved date picks both the exception entry and the weekday row, while the minute
        // within the row comes from the clock time shifted back by the boundary.
        var interval = LogicalDayInterval.Resolve(instant, zone, _dayBoundaryMinute);
        if (_exceptions.TryGetValue(DateOnly.FromDateTime(interval.Date), out var allowed))
        {
            return allowed ? ScheduleState.Allowed : ScheduleState.Blocked;
        }
        var localInstant = TimeZoneInfo.ConvertTime(instant, zone);
        var logical = localInstant.DateTime.AddMinutes(-_dayBoundaryMinute);
        // Shifts DayOfWeek so Monday is 0 and Sunday is 6, matching the array layout.
        var index = ((int)interval.Date.DayOfWeek + 6) % 7;
        return _allowed[index * MinutesPerDay + logical.Hour * 60 + logical.Minute]
            ? ScheduleState.Allowed
            : ScheduleState.Blocked;
    }

    /// <summary>
    /// Adds a quota deadline and an extra-time end given as instants; with both null the basis plan
    /// itself is returned.
    /// </summary>
    public static WeeklySchedulePlan WithUtcLimits(
        WeeklySchedulePlan basis,
        DateTimeOffset? quotaDeadline,
        DateTimeOffset? extraUntil,
        TimeZoneInfo zone)
    {
        return WithUtcLimitsCore(basis, quotaDeadline, extraUntil, zone, false);
    }

    /// <summary>
    /// Same as WithUtcLimits, but always builds a wrapper, even when both limits are null.
    /// </summary>
    public static WeeklySchedulePlan WithConfiguredUtcLimits(
        WeeklySchedulePlan basis,
        DateTimeOffset? quotaDeadline,
        DateTimeOffset? extraUntil,
        TimeZoneInfo zone)
    {
        return WithUtcLimitsCore(basis, quotaDeadline, extraUntil, zone, true);
    }

    private static WeeklySchedulePlan WithUtcLimitsCore(
        WeeklySchedulePlan basis,
        DateTimeOffset? quotaDeadline,
        DateTimeOffset? extraUntil,
        TimeZoneInfo zone,
        bool configured)
    {
        if (quotaDeadline is null && extraUntil is null && !configured) return basis;
        // Converts each limit to the zone's clock time for the local-time delegate built by
        // WithLimitsCore.
        DateTime? Local(DateTimeOffset? at) => at.HasValue
            ? TimeZoneInfo.ConvertTime(at.Value, zone).DateTime
            : null;
        var result = WithLimitsCore(basis, Local(quotaDeadline), Local(extraUntil), configured);
        // Overrides StateAt so limits are compared as instants: extra time allows outright,
        // otherwise the basis must report Allowed or NeedsSetup before the quota deadline.
        result._runtimeStateAt = (instant, actualZone) =>
        {
            if (extraUntil is { } until && instant < until) return ScheduleState.Allowed;
            var quotaAvailable = quotaDeadline is null || instant < quotaDeadline.Value;
            if (quotaAvailable)
            {
                var basisState = basis.StateAt(instant, actualZone);
                if (basisState is ScheduleState.NeedsSetup or ScheduleState.Allowed)
                {
                    return ScheduleState.Allowed;
                }
            }
            return ScheduleState.Blocked;
        };
        return result;
    }

    public static WeeklySchedulePlan WithLimits(
        WeeklySchedulePlan basis,
        DateTime? quotaDeadline,
        DateTime? extraUntil)
    {
        return WithLimitsCore(basis, quotaDeadline, extraUntil, false);
    }

    private static WeeklySchedulePlan WithLimitsCore(
        WeeklySchedulePlan basis,
        DateTime? quotaDeadline,
        DateTime? extraUntil,
        bool configured)
    {
        if (quotaDeadline is null && extraUntil is null && !configured) return basis;
        // Time before extraUntil is allowed whatever the basis says; otherwise it is allowed only
        // before the quota deadline and only when the basis reports Allowed or NeedsSetup, so
        // Disabled, Invalid and Blocked all count as blocked.
        bool Allowed(DateTime at)
        {
            if (extraUntil is { } until && at < until) return true;
            // Cap only allowed time: quotaDeadline is an allowed segment's end or an allowed day's end.
            // Blocking before it (Sleep mode / Blocked exception) still blocks at its own time.
            var quotaAvailable = quotaDeadline is null || at < quotaDeadline.Value;
            if (quotaAvailable)
            {
                var schedule = basis.Evaluate(at);
                if (schedule.State is ScheduleState.NeedsSetup or ScheduleState.Allowed) return true;
            }
            return false;
        }
        // The wrapper has no minute array; only its delegate and the basis warning length are
        // used.
        var result = new WeeklySchedulePlan([], basis._warningSeconds);
        result._runtimeEvaluation = at =>
        {
            var schedule = basis.Evaluate(at);
            var allowedNow = Allowed(at);
            DateTime? next = null;
            var cursor = at;
            // Walks through the nearest of the basis's next change, the quota deadline and the
            // extra-time end, stopping where Allowed flips, when nothing lies ahead, or after 512
            // steps. Example: basis allowed 16:00-18:00, quota deadline 17:00, evaluated at 16:30:
            // candidates are 18:00 and 17:00, the minimum is 17:00, and Allowed(17:00) is false,
            // so next is 17:00.
            for (var steps = 0; steps < 512; steps++)
            {
                var boundaries = new[]
                {
                    basis.Evaluate(cursor).NextChange,
                    quotaDeadline,
                    extraUntil,
                }.Where(x => x > cursor).Select(x => x!.Value).ToArray();
                if (boundaries.Length == 0) break;
                var candidate = boundaries.Min();
                if (Allowed(candidate) != allowedNow)
                {
                    next = candidate;
                    break;
                }
                cursor = candidate;
            }
            // In the example, a 60-second warning falls at 16:59, and the final flag turns true
            // once the evaluated time reaches it.
            var warning = allowedNow && next.HasValue && basis._warningSeconds > 0
                ? next.Value.AddSeconds(-basis._warningSeconds)
                : (DateTime?)null;
            return new ScheduleEvaluation(
                allowedNow ? ScheduleState.Allowed : ScheduleState.Blocked,
                at,
                schedule.ScheduleDate,
                next,
                next.HasValue ? !allowedNow : null,
                warning,
                warning.HasValue && at >= warning.Value);
        };
        return result;
    }

    private WeeklySchedulePlan(
        bool[] allowed,
        int warningSeconds,
        ScheduleState? fixedState = null,
        string? error = null,
        int dayBoundaryMinute = 0)
    {
        _allowed = allowed;
        _warningSeconds = warningSeconds;
        _dayBoundaryMinute = dayBoundaryMinute;
        _fixedState = fixedState;
        _error = error;
        // Example: a week allowed only from Monday minute 960 through 1079 yields transitions
        // [960, 1080].
        _transitions = allowed.Length == 0
            ? []
            : Enumerable.Range(0, MinutesPerWeek)
                .Where(minute =>
                    allowed[minute] != allowed[(minute + MinutesPerWeek - 1) % MinutesPerWeek])
                .ToArray();
    }

    public static WeeklySchedulePlan Create(SettingsDraft draft)
    {
        return DailyAllowancePolicy.Compile(draft);
    }

    internal static WeeklySchedulePlan Invalid(string error)
    {
        return new WeeklySchedulePlan([], 0, ScheduleState.Invalid, error);
    }

    internal static WeeklySchedulePlan CreateCompiled(
        bool enabled,
        IEnumerable<ScheduleRule> rules,
        int warningSeconds,
        string dayBoundary,
        IEnumerable<DateException>? exceptions)
    {
        return CreateCore(enabled, rules, warningSeconds, dayBoundary, exceptions, true);
    }

    public static WeeklySchedulePlan Create(
        bool enabled,
        IEnumerable<ScheduleRule> rules,
        int warningSeconds,
        string dayBoundary = "00:00",
        IEnumerable<DateException>? exceptions = null)
    {
        return CreateCore(enabled, rules, warningSeconds, dayBoundary, exceptions, false);
    }

    private static WeeklySchedulePlan CreateCore(
        bool enabled,
        IEnumerable<ScheduleRule> rules,
        int warningSeconds,
        string dayBoundary,
        IEnumerable<DateException>? exceptions,
        bool compiled)
    {
        // Checks run in this order, and the first failure returns an Invalid plan carrying its
        // message: boundary format, rules, exceptions, warning length.
        if (!ScheduleRule.TryTime(dayBoundary, out var boundaryTime))
        {
            return new WeeklySchedulePlan(
                [],
                0,
                ScheduleState.Invalid,
                "하루 시작 기준을 HH:MM으로 입력해 주세요.");
        }
        var boundaryMinute = boundaryTime.Hour * 60 + boundaryTime.Minute;
        var source = rules?.ToArray();
        var validation = compiled
            ? ScheduleValidator.ValidateCompiled(source)
            : ScheduleValidator.Validate(source);
        if (validation is not null)
        {
            return new WeeklySchedulePlan([], 0, ScheduleState.Invalid, validation);
        }
        var exceptionArray = exceptions?.ToArray() ?? [];
        var exceptionError = DateException.Validate(exceptionArray);
        if (exceptionError is not null)
        {
            return new WeeklySchedulePlan([], 0, ScheduleState.Invalid, exceptionError);
        }

        if (warningSeconds is not (0 or 10 or 30 or 60))
        {
            return new WeeklySchedulePlan([], 0, ScheduleState.Invalid, "종료 전 알림 값이 올바르지 않습니다.");
        }
        // Disabled and NeedsSetup plans keep the boundary so their ScheduleDate still follows
        // logical days.
        if (!enabled)
        {
            return new WeeklySchedulePlan([], 0, ScheduleState.Disabled, null, boundaryMinute);
        }

        var active = source!.Where(rule => rule.Enabled).ToArray();
        // Enabled exceptions alone are enough to build a real plan; with no active rules the array
        // stays all allowed, so only exception days can block.
        if (active.Length == 0 && !exceptionArray.Any(item => item.Enabled))
        {
            return new WeeklySchedulePlan([], 0, ScheduleState.NeedsSetup, null, boundaryMinute);
        }

        var allowRules = new bool[MinutesPerWeek];
        var blockRules = new bool[MinutesPerWeek];
        foreach (var rule in active)
        {
            ScheduleRule.TryTime(rule.StartTime, out var start);
            ScheduleRule.TryTime(rule.EndTime, out var end);
            var startMinute = start.Hour * 60 + start.Minute;
            // Span in minutes, wrapping past midnight: 22:00-07:00 gives (420 - 1320 + 1440) %
            // 1440 = 540, while equal start and end give 0, so that rule marks nothing.
            var durationMinutes = (end.Hour * 60 + end.Minute - startMinute + MinutesPerDay) % MinutesPerDay;
            var target = rule.Mode == ScheduleMode.Whitelist ? allowRules : blockRules;

            for (var day = 0; day < 7; day++)
            {
                // Bit number day selects the same Monday-first day index the array uses.
                if (((int)rule.Days & 1 << day) == 0)
                {
                    continue;
                }

                // Rule days are logical days. With a boundary of 06:00 (360), the division is 0
                // and logicalDay equals day; a Monday rule at 02:00 starts (120 - 360 + 1440) %
                // 1440 = 1200 minutes into logical Monday, which is Tuesday 02:00 on the clock.
                var logicalDay = (day - boundaryMinute / MinutesPerDay + 7) % 7;
                var logicalStart = logicalDay * MinutesPerDay
                    + (startMinute - boundaryMinute + MinutesPerDay) % MinutesPerDay;
                for (var i = 0; i < durationMinutes; i++)
                {
                    // The modulo lets a span running past logical Sunday continue at the start of
                    // the week.
                    target[(logicalStart + i) % MinutesPerWeek] = true;
                }
            }
        }

        var hasWhitelist = active.Any(rule => rule.Mode == ScheduleMode.Whitelist);
        var allowed = new bool[MinutesPerWeek];
        for (var minute = 0; minute < MinutesPerWeek; minute++)
        {
            // Block rules always win; once any whitelist rule exists, only whitelisted minutes can
            // be allowed.
            allowed[minute] = (!hasWhitelist || allowRules[minute]) && !blockRules[minute];
        }

        return new WeeklySchedulePlan(allowed, warningSeconds, dayBoundaryMinute: boundaryMinute)
        {
            _exceptions = exceptionArray.Where(item => item.Enabled).ToDictionary(
                item => DateOnly.ParseExact(item.Date, "yyyy-MM-dd"),
                item => item.Allow),
            _dateBoundaries = exceptionArray.Where(item => item.Enabled)
                .SelectMany(item =>
                {
                    // Each exception day runs from its date at the boundary minute to the same
                    // time on the next day.
                    var start = DateOnly.ParseExact(item.Date, "yyyy-MM-dd")
                        .ToDateTime(TimeOnly.MinValue)
                        .AddMinutes(boundaryMinute);
                    return new[] { start, start.AddDays(1) };
                })
                .Distinct()
                .Order()
                .ToArray(),
        };
    }

    /// <summary>
    /// Returns the state at a clock time with the next change, the state after it and a warning
    /// time; wrapper delegates take precedence, and plans with enabled exceptions go through the
    /// date-aware scan.
    /// </summary>
    public ScheduleEvaluation Evaluate(DateTime localTime)
    {
        if (_runtimeEvaluation is not null)
        {
            return _runtimeEvaluation(localTime);
        }

        if (_exceptions.Count > 0 && _fixedState is null)
        {
            return EvaluateWithDates(localTime);
        }

        localTime = DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified);
        var logical = localTime.AddMinutes(-_dayBoundaryMinute);
        if (_fixedState is { } fixedState)
        {
            return new ScheduleEvaluation(
                fixedState,
                localTime,
                logical.Date,
                null,
                null,
                null,
                false,
                _error);
        }

        var day = ((int)logical.DayOfWeek + 6) % 7;
        var minute = day * MinutesPerDay + logical.Hour * 60 + logical.Minute;
        var allowedNow = _allowed[minute];
        if (_transitions.Length == 0)
        {
            // Disabled/NeedsSetup/Invalid states are fixed by earlier guards above.
            return new ScheduleEvaluation(
                allowedNow ? ScheduleState.Allowed : ScheduleState.Blocked,
                localTime,
                logical.Date,
                null,
                null,
                null,
                false);
        }

        // Strictly greater skips the current minute even if it is a transition, because allowedNow
        // already reflects it; with none left this week, the first transition of the next week is
        // used.
        var next = _transitions.FirstOrDefault(transition => transition > minute, -1);
        if (next < 0)
        {
            next = _transitions[0] + MinutesPerWeek;
        }

        // next is a transition minute that can wrap through Sunday into the
        // next boundary week.
        var week = logical.Date.AddDays(-day);
        // Converts the week minute back to clock time. Example: boundary 06:00, Monday 20:00 is
        // logical minute 840; with transitions [960, 1500] next is 960, so the result is Monday
        // 00:00 plus 960 + 360 minutes, Monday 22:00.
        var nextTime = week.AddMinutes(next + _dayBoundaryMinute);
        DateTime? warning = allowedNow && _warningSeconds > 0
            ? nextTime.AddSeconds(-_warningSeconds)
            : null;
        return new ScheduleEvaluation(
            allowedNow ? ScheduleState.Allowed : ScheduleState.Blocked,
            localTime,
            logical.Date,
            nextTime,
            _allowed[next % MinutesPerWeek],
            warning,
            warning.HasValue && localTime >= warning.Value);
    }

    /// <summary>
    /// An enabled exception for the logical date decides the whole day; otherwise the weekly array
    /// gives the flag for that minute.
    /// </summary>
    private bool AllowedAt(DateTime localTime)
    {
        var logical = localTime.AddMinutes(-_dayBoundaryMinute);
        if (_exceptions.TryGetValue(DateOnly.FromDateTime(logical), out var allowed))
        {
            return allowed;
        }
        var day = ((int)logical.DayOfWeek + 6) % 7;
        return _allowed[day * MinutesPerDay + logical.Hour * 60 + logical.Minute];
    }

    /// <summary>
    /// Finds the next change by stepping across candidate points, because exception days can hide
    /// template changes or create new ones at their edges.
    /// </summary>
    private ScheduleEvaluation EvaluateWithDates(DateTime localTime)
    {
        localTime = DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified);
        var logical = localTime.AddMinutes(-_dayBoundaryMinute);
        var allowedNow = AllowedAt(localTime);
        DateTime? next = null;
        var cursor = localTime;
        // The cap covers each exception day's start and end plus every template transition, with a
        // small margin; if no flip appears within it, next stays null.
        for (var steps = 0; steps < 2 * _exceptions.Count + _transitions.Length + 4; steps++)
        {
            var currentLogical = cursor.AddMinutes(-_dayBoundaryMinute);
            DateTime candidate;
            if (_exceptions.ContainsKey(DateOnly.FromDateTime(currentLogical)))
            {
                // The whole exception day has one state; resolve once at its end.
                candidate = currentLogical.Date.AddDays(1).AddMinutes(_dayBoundaryMinute);
            }
            else
            {
                // Outside exception days the candidate is the earlier of the next exception-day
                // edge and the next weekly transition.
                candidate = _dateBoundaries.FirstOrDefault(at => at > cursor, DateTime.MaxValue);
                if (_transitions.Length > 0)
                {
                    var day = ((int)currentLogical.DayOfWeek + 6) % 7;
                    var minute = day * MinutesPerDay + currentLogical.Hour * 60 + currentLogical.Minute;
                    var transition = _transitions.FirstOrDefault(at => at > minute, -1);
                    if (transition < 0)
                    {
                        transition = _transitions[0] + MinutesPerWeek;
                    }
                    var week = currentLogical.Date.AddDays(-day);
                    var templateNext = week.AddMinutes(transition + _dayBoundaryMinute);
                    if (templateNext < candidate)
                    {
                        candidate = templateNext;
                    }
                }
            }
            // MaxValue means no exception edge lies ahead and the week has no transitions, so the
            // state never changes.
            if (candidate == DateTime.MaxValue)
            {
                break;
            }
            // Candidates that keep the same state are stepped over, so runs of exception days or
            // template changes masked by an exception do not end the scan.
            if (AllowedAt(candidate) != allowedNow)
            {
                next = candidate;
                break;
            }
            cursor = candidate;
        }
        DateTime? warning = allowedNow && _warningSeconds > 0 && next.HasValue
            ? next.Value.AddSeconds(-_warningSeconds)
            : null;
        return new ScheduleEvaluation(
            allowedNow ? ScheduleState.Allowed : ScheduleState.Blocked,
            localTime,
            logical.Date,
            next,
            next.HasValue ? !allowedNow : null,
            warning,
            warning.HasValue && localTime >= warning.Value);
    }
}
