/*
 * Builds the child-facing time summary for one moment. It reports a state and message, the
 * schedule's allowed windows across the current logical day, and the next instant when use must
 * stop or may start again. A DailyAllowanceForecast supplies the logical day and the quota
 * answers, while the weekly plan supplies schedule state. allowsTime combines the two, and active
 * extra time overrides both. The next change is the first instant after now, among candidates
 * collected in a sorted set, whose allowance differs from the current one.
 */
using System.Globalization;
using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Models;
using Galnolio.Shared;

namespace Bralazo.Runtime;

public static class ChildScheduleProjection
{
    public static ChildTimeInfo Create(WeeklySchedulePlan plan, DateTimeOffset now,
        TimeZoneInfo zone, string dayBoundary, bool scheduleEnabled,
        UsageSnapshot usage, bool controlling, bool waiting,
        string serverState, DateTimeOffset? serverCheckedAt, DateTimeOffset? scheduleUpdatedAt,
        DateTime? usageLogicalDay = null, SettingsDraft? policy = null)
    {
        DailyAllowanceForecast quota = new(usage, now, zone, dayBoundary,
            usageLogicalDay, policy);
        // An unparsable boundary leaves midnight, so boundaryMinutes is 0; a boundary of "06:30"
        // gives 390.
        TimeOnly boundary = default;
        ScheduleRule.TryTime(dayBoundary, out boundary);
        int boundaryMinutes = boundary.Hour * 60 + boundary.Minute;
        DateTime dayStart = quota.LogicalDay;
        DateTime local(DateTimeOffset instant) =>
            TimeZoneInfo.ConvertTime(instant, zone).DateTime;
        DateTime localNow = local(now);
        // Shows only the time for today, the month and day for another date this year, and the
        // full date for another year. The invariant culture keeps the digits stable.
        string label(DateTimeOffset instant)
        {
            DateTime value = local(instant);
            return value.Year == localNow.Year
                ? (value.Date == localNow.Date
                    ? value.ToString("HH:mm", CultureInfo.InvariantCulture)
                    : value.ToString("M월 d일 HH:mm", CultureInfo.InvariantCulture))
                : value.ToString("yyyy년 M월 d일 HH:mm", CultureInfo.InvariantCulture);
        }
        bool scheduleAllows(DateTimeOffset instant)
        {
            ScheduleState state = plan.StateAt(instant, zone);
            return state == ScheduleState.Allowed || state == ScheduleState.Unlimited;
        }
        // Active extra time allows use regardless of quota and schedule; otherwise both must
        // allow. continuousUse is passed to the quota check unchanged.
        bool allowsTime(DateTimeOffset instant, bool continuousUse)
        {
            if (usage.ExtraUntilUtc is { } extra && instant < extra) return true;
            return quota.Allows(instant, continuousUse) && scheduleAllows(instant);
        }
        LogicalDayInterval current = LogicalDayInterval.Resolve(now, zone, boundaryMinutes);
        // When the usage day is the current logical day, its resolved interval is used. Otherwise
        // the span runs from that day's boundary to the next day's boundary in local time.
        DateTimeOffset from = dayStart == current.Date
            ? current.Start
            : LocalInstant(dayStart.AddMinutes(boundaryMinutes), zone);
        DateTimeOffset through = dayStart == current.Date
            ? current.End
            : LocalInstant(dayStart.AddDays(1).AddMinutes(boundaryMinutes), zone);
        var windows = new List<ChildTimeWindow>();
        DateTimeOffset? start = null;
        // Steps minute by minute and keeps each unbroken run of schedule-allowed minutes, ignoring
        // quota. Example: allowed from 15:00 to 17:00 gives one window ending at 17:00, the first
        // disallowed minute. A run still open at the end closes at through.
        for (var instant = from; instant < through; instant = instant.AddMinutes(1))
        {
            var scheduleAllowed = scheduleAllows(instant);
            if (scheduleAllowed && start is null) start = instant;
            if (!scheduleAllowed && start is { } startedAt)
            {
                windows.Add(new(startedAt, instant, label(startedAt), label(instant)));
                start = null;
            }
        }
        if (start is { } open)
            windows.Add(new(open, through, label(open), label(through)));
        DateTimeOffset? nextEvent = null, nextConfirmation = null;
        long? nextEventInSeconds = null;
        var state = plan.StateAt(now, zone);
        string childState, message;
        // Waiting and needs-setup hide the windows, while unrestricted keeps them.
        if (waiting)
        {
            childState = "waiting";
            message = "사용 시간을 확인하고 있어요. 잠시 기다려 주세요.";
            windows.Clear();
        }
        else if (!controlling)
        {
            childState = "unrestricted";
            message = "지금은 PC 사용 제한이 해제되어 있어요.";
        }
        else if ((state == ScheduleState.Unconfigured || state == ScheduleState.Disabled)
            && !(usage.ExtraUntilUtc is { } planned && planned > now))
        {
            // Reached only with an unconfigured or disabled schedule and no active extra time.
            childState = "needs-setup";
            message = "부모님의 시간표 확인이 필요해요.";
            windows.Clear();
        }
        else
        {
            var allowedNow = allowsTime(now, false);
            childState = allowedNow ? "allowed" : "blocked";
            // The blocked message names quota exhaustion only when a quota is enabled, nothing
            // remains and no extra time is active.
            message = allowedNow ? "지금 사용할 수 있어요."
                : usage.Enabled && usage.RemainingSeconds <= 0 &&
                  !(usage.ExtraUntilUtc is { } earned && earned > now) ?
                "오늘 사용 가능한 시간을 모두 썼어요." : "지금은 PC를 쉬는 시간이에요.";
            var candidates = new SortedSet<DateTimeOffset>();
            // Candidates start with every whole minute from the next minute through eight days
            // ahead, about 11,520 entries. For example, a now of 10:15:42 gives 10:16:00 as the
            // first.
            var minuteStart = new DateTimeOffset(
                now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerMinute,
                TimeSpan.Zero);
            for (var minute = minuteStart.AddMinutes(1); minute <= now.AddDays(8);
                 minute = minute.AddMinutes(1)) candidates.Add(minute);
            var cursor = localNow;
            // Follows the plan's local change times for up to 512 steps and stops when a change
            // fails to move forward. Only changes beyond the eight-day minute grid are added, and
            // the walk ends at the first of those that flips the current allowance.
            for (var guard = 0; guard < 512; guard++)
            {
                var plannedChange = plan.Evaluate(cursor).NextChange;
                if (plannedChange is not { } changeValue || changeValue <= cursor) break;
                var next = LocalInstant(changeValue, zone);
                if (next > now.AddDays(8)) candidates.Add(next);
                cursor = changeValue;
                if (next > now.AddDays(8) && allowsTime(next, allowedNow) != allowedNow) break;
            }
            // The quota run-out and the end of extra time are exact instants that can fall between
            // minute marks.
            if (usage.Enabled && usage.RemainingSeconds > 0)
                candidates.Add(now.AddSeconds(usage.RemainingSeconds));
            if (usage.ExtraUntilUtc is { } extra && extra > now)
                candidates.Add(extra);
            if (quota.HasConfiguredLimit)
            {
                // Each of the next eight logical-day boundaries becomes a candidate, together with
                // the forecast's exhaustion instant at that boundary.
                for (var day = 1; day <= 8; day++)
                {
                    DateTimeOffset boundInstant =
                        LocalInstant(dayStart.AddDays(day).AddMinutes(boundaryMinutes), zone);
                    quota.SelectionAt(boundInstant);
                    candidates.Add(boundInstant);
                    if (quota.ExhaustionAt(boundInstant, allowedNow) is { } empty)
                        candidates.Add(empty);
                }
                var latest = candidates.Max;
                void addTransition(DateTime date)
                {
                    // Adds the boundaries of the day before, the day of and the day after a zone
                    // transition, with their exhaustion instants. Dates before yesterday, in years
                    // beyond the one after the latest candidate, or outside years 2 to 9998 are
                    // skipped. That range keeps AddDays(-1) and AddDays(1) valid.
                    if (date.Date < localNow.Date.AddDays(-1) ||
                        date.Year > latest.Year + 1 || date.Year is < 2 or > 9998) return;
                    for (var day = -1; day <= 1; day++)
                    {
                        DateTimeOffset instant = LocalInstant(date.Date.AddDays(day)
                            .AddMinutes(boundaryMinutes), zone);
                        candidates.Add(instant);
                        quota.SelectionAt(instant);
                        if (quota.ExhaustionAt(instant, allowedNow) is { } exhausted)
                            candidates.Add(exhausted);
                    }
                }
                // Each adjustment rule contributes its start and end dates. Rules with a daylight
                // shift also add their yearly transitions from this year up to the earlier of the
                // year after the latest candidate and the rule's last year.
                foreach (var rule in zone.GetAdjustmentRules())
                {
                    addTransition(rule.DateStart); addTransition(rule.DateEnd);
                    if (rule.DaylightDelta == TimeSpan.Zero) continue;
                    var lastYear = Math.Min(latest.Year + 1, rule.DateEnd.Year);
                    for (var year = Math.Max(localNow.Year, rule.DateStart.Year); year <= lastYear; year++)
                    {
                        addTransition(TransitionDate(year, rule.DaylightTransitionStart));
                        addTransition(TransitionDate(year, rule.DaylightTransitionEnd));
                    }
                }
            }
            // The set iterates in ascending order, so the first candidate after now that flips the
            // allowance wins. Allowed time reports when use ends, rounded up, so 90.2 s ahead
            // gives 91. Blocked time reports when use may resume. If nothing flips, both values
            // stay null.
            foreach (var candidate in candidates)
            {
                if (candidate <= now ||
                    allowsTime(candidate, allowedNow) == allowedNow) continue;
                if (allowedNow)
                {
                    nextEvent = candidate;
                    nextEventInSeconds = Math.Max(0L, (long)Math.Ceiling((candidate - now).TotalSeconds));
                }
                else nextConfirmation = candidate;
                break;
            }
        }
        // through and its label are withheld while waiting.
        return new(now, childState,
            message, dayStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), dayBoundary, scheduleEnabled,
            usage.Enabled, usage.LimitMinutes, usage.UsedSeconds, usage.RemainingSeconds,
            nextEventInSeconds, nextConfirmation, nextEvent,
            nextConfirmation is { } value ? label(value) : null,
            nextEvent is { } eventValue ? label(eventValue) : null, windows.ToArray(),
            serverState, serverCheckedAt, scheduleUpdatedAt,
            serverCheckedAt is { } checkedValue ? label(checkedValue) : null,
            scheduleUpdatedAt is { } updatedValue ? label(updatedValue) : null,
            null, null, null, waiting ? (DateTimeOffset?)null : through, waiting ? null : label(through),
            null, false, usage.CarriedSeconds, usage.CarryResetAtUtc,
            usage.CarryResetAtUtc is { } resetValue ? label(resetValue) : null,
            usage.CarryState);
    }
    private static DateTimeOffset LocalInstant(DateTime local, TimeZoneInfo zone) =>
        DailyAllowanceForecast.ToInstant(local, zone);
    /// <summary>
    /// Resolves a transition rule to a date in the given year, and fixed-date rules are clamped to
    /// the month length. Floating rules find the first matching weekday and add whole weeks; Week 5
    /// past the month's end steps back 7 days. Example: March 2024 starts on a Friday, so Week 2
    /// Sunday gives 1 + 2 + 7 = 10. October 2024's Week 5 Sunday gives 34, pulled back to 27.
    /// </summary>
    private static DateTime TransitionDate(int year, TimeZoneInfo.TransitionTime transition)
    {
        int day = transition.Day;
        if (!transition.IsFixedDateRule)
        {
            var first = new DateTime(year, transition.Month, 1);
            day = 1 + (int)((transition.DayOfWeek - first.DayOfWeek + 7) % 7)
                + (transition.Week - 1) * 7;
            if (day > DateTime.DaysInMonth(year, transition.Month)) day -= 7;
        }
        return new DateTime(year, transition.Month,
            Math.Min(day, DateTime.DaysInMonth(year, transition.Month)));
    }
}
