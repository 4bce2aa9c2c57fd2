/*
 * Keeps a running count of usage seconds for each logical day, taken from a monotonic counter, and
 * stores it as a small summary journal plus a separate file of exact usage spans. It also tracks
 * weekly carryover credit, extra-time grants and repairs after calendar corrections. The
 * constructor loads the last approved journal and its spans. TickCore samples the counter and
 * turns the change into a delta, appends exact spans, advances the carryover and builds the next
 * state. It then publishes Snapshot and saves through Commit. Any AccountingFault makes
 * RequiresConfirmation true, which stops span recording and makes ticks throw until
 * ConfirmAccounting clears it. Calendar corrections start from a checkpoint taken earlier by
 * CaptureCalendarCheckpoint or PrepareCalendarCheckpoint.
 */
using Galnolio.Shared;
using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Storage = KidTimeGuard.Win.Storage;

namespace Bralazo.Runtime;

public sealed partial class UsageController
{
    /// <summary>
    /// Upper bound for carried credit. AdvanceCarryover and TryCorrectSettledCarry clamp the
    /// opening balance to it, and ValidCarryover rejects stored balances above it.
    /// </summary>
    internal const long MaximumCarriedSeconds = 518400L;
    /// <summary>
    /// Cached weekday allowances plus the epoch, signature and boundary they were built from.
    /// RememberCarryoverPolicy sets it, and it is null when settings have neither carryover nor an
    /// accounting epoch. TryCorrectSettledCarry reads it to recompute credit after a clock shift.
    /// </summary>
    private CarryoverCorrectionPolicy? _carryCorrectionPolicy;
    private readonly string _file;
    /// <summary>
    /// Monotonic tick source. A delta in seconds is the counter change divided by _frequency, and
    /// only when boot, frequency and login state match the stored journal.
    /// </summary>
    private readonly Func<long> _counter;
    private readonly long _frequency;
    /// <summary>
    /// When present, SampleObservation reads the counter between two calendar reads so both values
    /// describe the same moment.
    /// </summary>
    private readonly Func<DateTimeOffset>? _captureCalendar;
    private readonly AncillaryReplayFence _recoveryFence;
    /// <summary>
    /// Working journal. TickCore and fault paths replace it before saving, and Commit replaces it
    /// again with the version actually written.
    /// </summary>
    private UsageJournal _state;
    /// <summary>
    /// Time passed to the last Commit. TickCore saves again once 30 seconds have passed since it.
    /// </summary>
    private DateTimeOffset _lastSave;
    /// <summary>
    /// True when the next counter delta may extend the last exact span instead of starting a new
    /// one.
    /// </summary>
    private bool _continuingSegment;
    /// <summary>
    /// Display-only values from a delayed sample. AccountingSnapshot and LogicalDay read them, and
    /// the next successful sample in TickCore clears them.
    /// </summary>
    private long _transientObservedTicks;
    private string? _transientLogicalDay;
    /// <summary>
    /// Memo for CaptureCalendarCheckpoint, keyed by reference identity of _state, so repeated
    /// captures of an unchanged state return the same snapshot object.
    /// </summary>
    private UsageJournal? _capturedState;
    private UsageJournal? _capturedSnapshot;
    /// <summary>
    /// Optional injected barrier used by Commit instead of the storage settings upgrade barrier. It
    /// is given the committed version and the candidate version.
    /// </summary>
    private readonly Func<int, int, IDisposable>? _usageUpgradeBarrier;
    /// <summary>
    /// Version of the last written journal. Commit never writes a lower version, and
    /// MinimumSettingsSchema depends on it.
    /// </summary>
    private int _committedUsageVersion;
    /// <summary>
    /// Set when a tick changed the carryover record. It forces an immediate save in TickCore,
    /// blocks checkpoint capture and is cleared only by a successful Commit.
    /// </summary>
    private bool _carryCommitPending;
    /// <summary>
    /// Exact usage spans of the current boot, in time order and without overlap. Commit writes them
    /// to the distribution file.
    /// </summary>
    private ObservedUsageSpan[] _exactSpans = [];
    public const int MaximumExactSpans = 8192;
    public const int MaximumDistributionBytes = 2097152;
    /// <summary>
    /// Tolerance used when joining consecutive samples into one span and when checking whether
    /// spans run past the approved day end.
    /// </summary>
    public const double MaximumSampleSkewSeconds = 0.05;

    /// <summary>
    /// Builds the weekday allowance table used for carryover correction. The table is rebuilt only
    /// when the epoch, accounting signature or day boundary changes, so repeated ticks with the
    /// same settings keep the cached instance.
    /// </summary>
    private void RememberCarryoverPolicy(SettingsDraft draft)
    {
        if (draft.WeeklyCarryover is null && draft.AccountingEpoch is null)
        {
            _carryCorrectionPolicy = null;
            return;
        }
        var signature = DailyAllowancePolicy.AccountingSignature(draft);
        var current = _carryCorrectionPolicy;
        if (current is not null && current.Epoch == draft.AccountingEpoch && current.Signature == signature && current.Boundary == draft.DayBoundary) return;
        // A fixed Monday as reference, so index i is i days after Monday. This matches the
        // ((int)DayOfWeek + 6) % 7 lookup in TryCorrectSettledCarry, where Monday is 0 and Sunday
        // is 6.
        var monday = new DateTime(2024, 1, 1);
        _carryCorrectionPolicy = new CarryoverCorrectionPolicy(draft.AccountingEpoch, signature, draft.DayBoundary, Enumerable.Range(0, 7).Select(i =>
        {
            var allowance = DailyAllowancePolicy.Resolve(draft, monday.AddDays(i));
            // A disabled day is stored as null, and the correction loop skips it just as the
            // settlement loop skips disabled allowances.
            return allowance.Enabled ? allowance.Minutes : (int?)null;
        }).ToArray());
    }

    /// <summary>
    /// The identity is the uppercase SHA-256 hex of the serialized zone, always 64 characters,
    /// which matches the length checks on Zone. Any change to the zone's rules changes the identity
    /// and sends the carryover to clock-check.
    /// </summary>
    private static string ZoneIdentity(TimeZoneInfo zone) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(zone.ToSerializedString())));

    /// <summary>
    /// Fixed-width yyyy-MM-dd text with the invariant culture, so ordinal string comparison of two
    /// results gives date order. The CreditFloor and rollover comparisons depend on this.
    /// </summary>
    private static string Iso(DateTime day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A null carryover is valid. Otherwise it needs a non-empty GUID epoch, a 64-character
    /// signature and zone, parseable ISO days, and an opening balance that is finite and within [0,
    /// MaximumCarriedSeconds]. It also needs a day usage within [0, 604800], a reset weekday from 0
    /// to 6, an optional 64-character awaiting boot id and one of five known states.
    /// </summary>
    private static bool ValidCarryover(WeeklyCarryoverJournal? value) =>
        value is null || Guid.TryParseExact(value.Epoch, "D", out var epoch) && epoch != Guid.Empty
            && value.Signature is { Length: 64 }
            && DateOnly.TryParseExact(value.Day, "yyyy-MM-dd", out _) && DateOnly.TryParseExact(value.PeriodStart, "yyyy-MM-dd", out _)
            && double.IsFinite(value.OpeningSeconds) && value.OpeningSeconds >= 0 && value.OpeningSeconds <= MaximumCarriedSeconds
            && value.Zone is { Length: 64 } && value.ResetWeekday is >= 0 and <= 6
            && (value.CreditFloor is null || DateOnly.TryParseExact(value.CreditFloor, "yyyy-MM-dd", out _))
            && double.IsFinite(value.DayUsedSeconds) && value.DayUsedSeconds is >= 0 and <= 604800
            && (value.AwaitingBootId is null || value.AwaitingBootId.Length == 64)
            && value.State is "ready" or "disabled" or "pending" or "clock-check" or "recovery-check";

    /// <summary>
    /// Starts a record for the given day with zero opening credit and the period start taken from
    /// the reset weekday. CreditFloor is set to that day only for "ready", so later settlement
    /// never credits earlier days.
    /// </summary>
    private WeeklyCarryoverJournal NewCarryover(SettingsDraft draft, DateTime day, TimeZoneInfo zone, string state) =>
        new(draft.AccountingEpoch, DailyAllowancePolicy.AccountingSignature(draft), Iso(day), Iso(WeeklyCarryoverPolicy.WeekStart(day, WeeklyCarryoverPolicy.ResetWeekday(draft))), 0, ZoneIdentity(zone),
            WeeklyCarryoverPolicy.ResetWeekday(draft), state, state == "ready" ? Iso(day) : null, 0, null, false);

    /// <summary>
    /// Works out the next carryover record for a tick, in this order: no carryover is kept; a
    /// mismatched epoch or signature starts a new record; disabled settings reset it; a fault gives
    /// recovery-check; a zone change or untrusted calendar gives clock-check; a pending boot wait
    /// keeps it; a check state restarts as ready; otherwise every full day between the settled day
    /// and today is settled.
    /// </summary>
    private WeeklyCarryoverJournal? AdvanceCarryover(SettingsDraft draft, DateTimeOffset now, TimeZoneInfo? zone, bool calendarProvisional, bool calendarUnconfirmed, double priorUsed, double observedElapsed, string? bootId, bool sameBoot)
    {
        // A version-1 journal without carryover, under settings without carryover, stays free of
        // carryover data, so older journals are not upgraded.
        if (draft.WeeklyCarryover is null && _state.WeeklyCarryover is null && _state.Version == 1) return null;
        if (draft.AccountingEpoch is null) return _state.WeeklyCarryover;
        var today = LogicalDayInterval.Resolve(now, zone, draft.DayBoundary).Date;
        var carry = _state.WeeklyCarryover;
        var signature = DailyAllowancePolicy.AccountingSignature(draft);
        var enabled = WeeklyCarryoverPolicy.IsEnabled(draft);
        if (carry is null || carry.Epoch != draft.AccountingEpoch || carry.Signature != signature)
            return NewCarryover(draft, today, zone, !enabled ? "disabled" : calendarProvisional || calendarUnconfirmed ? "clock-check" : RequiresConfirmation ? "recovery-check" : "ready");
        if (!enabled)
            return carry with { Day = Iso(today), PeriodStart = Iso(WeeklyCarryoverPolicy.WeekStart(today, carry.ResetWeekday)), OpeningSeconds = 0, State = "disabled" };
        if (RequiresConfirmation) return carry with { State = "recovery-check" };
        if (carry.Zone != ZoneIdentity(zone)) return carry with { State = "clock-check", AwaitingBootId = null, DeferredSettlement = false };
        if (calendarProvisional || calendarUnconfirmed)
        {
            // A deferred settlement is allowed only when a credit floor exists and no fault or
            // unconfirmed calendar observation is recorded.
            var flooredConfirmed = carry.CreditFloor is not null && !RequiresConfirmation && !_state.UnconfirmedCalendarObserved;
            // Already waiting for this boot: returned unchanged, so later ticks in the same boot
            // do not overwrite the saved DayUsedSeconds.
            if (carry.AwaitingBootId == bootId && bootId is not null) return carry;
            // On the first tick of a new boot, with the calendar not yet confirmed, a ready record
            // remembers the boot and the usage known so far (priorUsed). CorrectCarryover can then
            // resume it with DeferredSettlement once that boot's calendar is confirmed.
            if (!sameBoot && bootId is { Length: 64 } && carry.State == "ready" && flooredConfirmed)
                return carry with { State = "clock-check", AwaitingBootId = bootId, DeferredSettlement = true, DayUsedSeconds = priorUsed };
            return carry with { State = "clock-check", AwaitingBootId = null, DeferredSettlement = false };
        }
        // While a boot wait is open, the record is only resolved by CorrectCarryover during a
        // calendar correction, so ordinary ticks leave it alone.
        if (carry.AwaitingBootId is not null) return carry;
        // Leaving a check state restarts at zero credit, with the floor at today or a later stored
        // floor. Days that fell inside the check period are therefore never credited afterwards.
        if (carry.State is "clock-check" or "recovery-check" or "pending")
            return NewCarryover(draft, today, zone, "ready") with { CreditFloor = string.CompareOrdinal(carry.CreditFloor, Iso(today)) > 0 ? carry.CreditFloor : Iso(today) };
        if (!DateOnly.TryParseExact(carry.Day, "yyyy-MM-dd", out var carryDay)) return carry with { OpeningSeconds = 0, State = "recovery-check" };
        var settledDay = carryDay.ToDateTime(TimeOnly.MinValue);
        // A logical day earlier than the settled day means the calendar moved back. Nothing is
        // settled and the record waits in clock-check.
        if (today < settledDay) return carry with { State = "clock-check" };
        // Same day: nothing to settle, and any deferred flag is dropped because settlement would
        // now use this day's usage.
        if (today == settledDay) return carry with { DeferredSettlement = false };
        var weekStart = WeeklyCarryoverPolicy.WeekStart(today, carry.ResetWeekday);
        var opening = carry.OpeningSeconds;
        var from = settledDay;
        // If the last settled day belongs to an earlier week, the balance resets at the week start
        // and settlement begins there. Credit does not cross a reset weekday.
        if (settledDay < weekStart)
        {
            opening = 0;
            from = weekStart;
        }
        // Settlement also never starts before the credit floor.
        if (DateOnly.TryParseExact(carry.CreditFloor, "yyyy-MM-dd", out var floor) && floor.ToDateTime(TimeOnly.MinValue) > from) from = floor.ToDateTime(TimeOnly.MinValue);
        // Each day from `from` up to yesterday adds its allowance minus its usage, clamped to [0,
        // MaximumCarriedSeconds]. For example, opening 0, a 60-minute allowance and 1800 s used
        // give 1800. A next day with 60 minutes and 4000 s used gives 1800 + 3600 - 4000 = 1400.
        for (var date = from; date < today; date = date.AddDays(1))
        {
            var allowance = DailyAllowancePolicy.Resolve(draft, date);
            if (!allowance.Enabled) continue;
            ScheduleRule.TryTime(draft.DayBoundary, out var boundaryTime);
            var dayStart = DailyAllowanceForecast.ToInstant(date.Add(boundaryTime.ToTimeSpan()), zone);
            var dayEnd = DailyAllowanceForecast.ToInstant(date.AddDays(1).Add(boundaryTime.ToTimeSpan()), zone);
            // Days whose local start is not before their local end are skipped, so a zone
            // transition cannot produce a negative or zero-length day.
            if (dayEnd <= dayStart) continue;
            // Only the settled day starts from known usage: the saved DayUsedSeconds when
            // deferred, otherwise the used seconds from before this tick. Every later day starts
            // at zero.
            var used = date == settledDay ? carry.DeferredSettlement ? carry.DayUsedSeconds : priorUsed : 0;
            // Deferred settlement adds the recorded exact spans inside the day. Otherwise only the
            // part of this tick's elapsed time that falls inside the day is added.
            used += carry.DeferredSettlement ? ExactInDay(dayStart, dayEnd) : ObservedSinceInDay(dayStart, dayEnd, now, observedElapsed);
            // Days after the settled day count at least their recorded exact spans, so missed
            // ticks cannot lower their usage.
            if (date != settledDay) used = Math.Max(used, ExactInDay(dayStart, dayEnd));
            opening = Math.Min(MaximumCarriedSeconds, Math.Max(0, opening + allowance.Minutes * 60L - used));
        }
        // The settled record moves to today, keeps the later of the old floor and today, and
        // clears the per-day usage and the deferred flag.
        return carry with { Day = Iso(today), PeriodStart = Iso(weekStart), OpeningSeconds = opening, State = "ready", CreditFloor = string.CompareOrdinal(carry.CreditFloor, Iso(today)) > 0 ? carry.CreditFloor : Iso(today), DeferredSettlement = false, DayUsedSeconds = 0 };
    }

    /// <summary>
    /// Three outcomes. A record waiting for this boot, in the same zone and on or after its floor,
    /// resumes as ready with DeferredSettlement, so the next AdvanceCarryover settles from exact
    /// spans. A ready record already for this day and zone is returned as is. Anything else moves
    /// to this day and zone in clock-check with zero credit and a floor at least at this day.
    /// </summary>
    private static WeeklyCarryoverJournal? CorrectCarryover(WeeklyCarryoverJournal? carry, DateTime day, TimeZoneInfo zone, string? bootId = null)
    {
        if (carry is null) return null;
        var zoneId = ZoneIdentity(zone);
        if (carry.AwaitingBootId is not null && carry.AwaitingBootId == bootId && carry.Zone == zoneId && carry.CreditFloor is not null && string.CompareOrdinal(Iso(day), carry.CreditFloor) >= 0)
            return carry with { State = "ready", AwaitingBootId = null, DeferredSettlement = true };
        if (carry.Day == Iso(day) && carry.Zone == zoneId && carry.State == "ready") return carry;
        var creditFloor = string.CompareOrdinal(carry.CreditFloor, Iso(day)) > 0 ? carry.CreditFloor : Iso(day);
        return carry with { Day = Iso(day), PeriodStart = Iso(WeeklyCarryoverPolicy.WeekStart(day, carry.ResetWeekday)), OpeningSeconds = 0, Zone = zoneId, State = "clock-check", CreditFloor = creditFloor, AwaitingBootId = null, DeferredSettlement = false, DayUsedSeconds = 0 };
    }

    /// <summary>
    /// Adjusts the checkpoint's carryover for a calendar correction. A cached policy that no longer
    /// matches the record forces clock-check. A ready record for today that saw a real shift is
    /// recomputed by TryCorrectSettledCarry. If that fails, requiresAccounting becomes true and
    /// ApplyCalendarCorrection records a carryover-correction-unresolved fault.
    /// </summary>
    private WeeklyCarryoverJournal? CorrectCarryoverForCalendar(UsageJournal source, ObservedUsageSpan[] exact, CalendarCorrection correction, DateTime day, TimeZoneInfo zone, string boundary, out bool requiresAccounting)
    {
        requiresAccounting = false;
        var carry = source.WeeklyCarryover;
        if (carry is null) return null;
        var policy = _carryCorrectionPolicy;
        if (policy is not null && (policy.Epoch != carry.Epoch || policy.Signature != carry.Signature || policy.Boundary != boundary))
            return CorrectCarryover(carry with { State = "clock-check", AwaitingBootId = null, DeferredSettlement = false }, day, zone, correction.BootId);
        var corrected = CorrectCarryover(carry, day, zone, correction.BootId);
        // Records that are waiting, not ready, for another day or zone, or that saw a zero shift,
        // have no settled credit this correction could change.
        if (carry.AwaitingBootId is not null || carry.State != "ready" || carry.Day != Iso(day) || carry.Zone != ZoneIdentity(zone) || correction.After == correction.Before) return corrected;
        // corrected is non-null here because carry is non-null.
        if (TryCorrectSettledCarry(source, exact, correction, day, zone, boundary, out var opening)) return corrected! with { OpeningSeconds = opening };
        requiresAccounting = true;
        return carry with { State = "recovery-check", AwaitingBootId = null, DeferredSettlement = false };
    }

    /// <summary>
    /// Recomputes each allowed day of the current week before `day`, with and without the shift. It
    /// succeeds only if at most one day's usage changes and that day is the last allowed one; the
    /// opening balance then moves by that difference. It returns false when the week start differs
    /// or a baseline cannot be placed in a day.
    /// </summary>
    private bool TryCorrectSettledCarry(UsageJournal source, ObservedUsageSpan[] exact, CalendarCorrection correction, DateTime day, TimeZoneInfo zone, string boundary, out double opening)
    {
        var carry = source.WeeklyCarryover!;
        opening = carry.OpeningSeconds;
        var policy = _carryCorrectionPolicy;
        if (policy is null) return false;
        var weekStart = WeeklyCarryoverPolicy.WeekStart(day, carry.ResetWeekday);
        if (carry.PeriodStart != Iso(weekStart)) return false;
        ScheduleRule.TryTime(boundary, out var boundaryTime);
        DateTime? lastAllowedDay = null;
        DateTime? changedDay = null;
        double change = 0, changedUsage = 0, allowed = 0;
        var shift = correction.After - correction.Before;
        for (var date = weekStart; date < day; date = date.AddDays(1))
        {
            // Monday-first index into the cached table, matching how RememberCarryoverPolicy built
            // it.
            if (policy.Minutes[((int)date.DayOfWeek + 6) % 7] is not { } minutes) continue;
            var dayStart = DailyAllowanceForecast.ToInstant(date.Add(boundaryTime.ToTimeSpan()), zone);
            var dayEnd = DailyAllowanceForecast.ToInstant(date.AddDays(1).Add(boundaryTime.ToTimeSpan()), zone);
            if (dayEnd <= dayStart) continue;
            // allowed adds up every allowance second of the week so far. It serves as an upper
            // bound on any opening balance the week could have produced.
            allowed += minutes * 60L;
            lastAllowedDay = date;
            var baselineBefore = BaselineInDay(source.ConfirmedBaselineSeconds, source.BaselineBound, dayStart, dayEnd, TimeSpan.Zero, correction.BootId);
            var baselineAfter = BaselineInDay(source.ConfirmedBaselineSeconds, source.BaselineBound, dayStart, dayEnd, shift, correction.BootId);
            if (baselineBefore is null || baselineAfter is null) return false;
            var usedBefore = baselineBefore.Value + ExactInDay(exact, dayStart, dayEnd, TimeSpan.Zero);
            var usedAfter = baselineAfter.Value + ExactInDay(exact, dayStart, dayEnd, shift);
            var difference = usedBefore - usedAfter;
            // Differences within 1e-7 seconds count as unchanged floating-point noise.
            if (Math.Abs(difference) <= 1e-7) continue;
            // A second changed day cannot be attributed to a single balance step, so correction is
            // refused.
            if (changedDay is not null) return false;
            changedDay = date;
            change = difference;
            changedUsage = usedAfter;
        }
        if (opening > allowed) return false;
        if (changedDay is null) return true;
        if (changedDay != lastAllowedDay) return false;
        // With zero credit, nothing changes when the shift only added usage (difference not
        // positive) or the day is still at or above the week's allowance. The balance stays 0.
        if (opening == 0 && (change <= 0 || changedUsage >= allowed)) return true;
        if (opening > 0)
        {
            // Usage moved out of the day returns as credit. For example, opening 600 and 300 s
            // moved out give 900, clamped to the maximum.
            opening = Math.Clamp(opening + change, 0d, MaximumCarriedSeconds);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Overlap of the window [now - elapsed, now] with [start, end]. For example, now 10:00,
    /// elapsed 600 s and a day ending 09:55 give 09:50 to 09:55, so 300 s. A window outside the day
    /// gives 0.
    /// </summary>
    private static double ObservedSinceInDay(DateTimeOffset start, DateTimeOffset end, DateTimeOffset now, double elapsed)
    {
        var observedStart = now.AddSeconds(-elapsed);
        return Math.Max(0, ((end < now ? end : now) - (start > observedStart ? start : observedStart)).TotalSeconds);
    }

    private double ExactInDay(DateTimeOffset start, DateTimeOffset end) => ExactInDay(_exactSpans, start, end, TimeSpan.Zero);

    /// <summary>
    /// Sums, for each span moved by shift, its overlap with [start, end], capped by the span's own
    /// seconds. Spans outside the day add 0.
    /// </summary>
    private static double ExactInDay(ObservedUsageSpan[] spans, DateTimeOffset start, DateTimeOffset end, TimeSpan shift) =>
        spans.Sum(span => Math.Min(span.Seconds, Math.Max(0, ((span.End.Add(shift) < end ? span.End.Add(shift) : end) - (span.Start.Add(shift) > start ? span.Start.Add(shift) : start)).TotalSeconds)));

    /// <summary>
    /// Gives the credit, its expiry and its state for the snapshot. All three are null when
    /// settings have no carryover. Credit is non-zero only in "ready" for today's day and zone with
    /// no carry save pending; any mismatch shows "pending" with 0. The expiry is the next reset
    /// weekday at the day boundary.
    /// </summary>
    private (long? Credit, DateTimeOffset? Until, string? State) CarryProjection(SettingsDraft draft, DateTimeOffset now, TimeZoneInfo? zone)
    {
        if (draft.WeeklyCarryover is null) return (null, null, null);
        if (!WeeklyCarryoverPolicy.IsEnabled(draft)) return (0, null, "disabled");
        var carry = _state.WeeklyCarryover;
        var state = RequiresConfirmation ? "recovery-check"
            : _carryCommitPending || carry is null || carry.Epoch != draft.AccountingEpoch || carry.Signature != DailyAllowancePolicy.AccountingSignature(draft) ? "pending" : carry.State;
        if (state == "ready" && (zone is null || carry!.Day != Iso(LogicalDayInterval.Resolve(now, zone, draft.DayBoundary).Date) || carry.Zone != ZoneIdentity(zone)))
            state = "pending";
        DateTimeOffset? until = null;
        if (zone is not null && state == "ready")
        {
            var nextWeek = WeeklyCarryoverPolicy.WeekStart(LogicalDayInterval.Resolve(now, zone, draft.DayBoundary).Date, WeeklyCarryoverPolicy.ResetWeekday(draft)).AddDays(7);
            ScheduleRule.TryTime(draft.DayBoundary, out var boundaryTime);
            until = DailyAllowanceForecast.ToInstant(nextWeek.Add(boundaryTime.ToTimeSpan()), zone);
        }
        // Credit is floored to whole seconds, and every state other than ready reports 0.
        return (state == "ready" ? (long)Math.Floor(carry!.OpeningSeconds) : 0, until, state);
    }

    internal bool ControlCalendarUnavailable => _state.AccountingFault?.Reason == "control-calendar-unavailable";

    /// <summary>
    /// Records usage while no trustworthy calendar is available. It accrues the counter delta only
    /// within the same logged-in boot, marks the calendar as unconfirmed and raises a
    /// control-calendar-unavailable fault once any usage accrues. Carryover is put into
    /// clock-check, and the snapshot is built from the saved day rather than the current time.
    /// </summary>
    internal void ObserveUnavailableCalendar(SettingsDraft draft, string bootId, bool loggedIn)
    {
        if (RecoveryRequired) throw new IOException("사용 기록 원본을 확인한 뒤 복구해 주세요.");
        var counter = _counter();
        if (counter < 0) throw new InvalidDataException("사용 시간 측정값이 올바르지 않습니다.");
        var sameBoot = _state.BootId == bootId;
        // The delta needs the same boot, the same frequency, a counter that did not go back and a
        // login at both samples. Otherwise it is 0.
        var delta = sameBoot && _state.Frequency == _frequency && counter >= _state.Counter && _state.LoggedIn && loggedIn ? (double)(counter - _state.Counter) / _frequency : 0;
        var next = _state with
        {
            UsedSeconds = Math.Min(604800, _state.UsedSeconds + delta),
            BootId = bootId,
            Counter = counter,
            Frequency = _frequency,
            LoggedIn = loggedIn,
            CurrentBootUsedSeconds = Math.Min(604800, (sameBoot ? _state.CurrentBootUsedSeconds ?? 0 : 0) + delta),
            ObservedUsageTicks = _state.ObservedUsageTicks + (long)Math.Min(long.MaxValue - _state.ObservedUsageTicks, delta * TimeSpan.TicksPerSecond),
            ConfirmedBaselineSeconds = sameBoot ? _state.ConfirmedBaselineSeconds : _state.UsedSeconds,
            UnconfirmedCalendarObserved = true,
            AccountingFault = _state.AccountingFault ?? (delta > 0 ? NewFault("control-calendar-unavailable") : null)
        };
        if (next.WeeklyCarryover is { } carry) next = next with { WeeklyCarryover = carry with { State = "clock-check" } };
        // The previous save time is passed as the commit time and restored, so this save does not
        // reset the 30-second save timing in TickCore.
        var lastSave = _lastSave;
        // Spans carry over only within the same boot; a new boot starts with none.
        Commit(next, lastSave, sameBoot ? _exactSpans : []);
        _lastSave = lastSave;
        // The year-9999 day marks a journal that could not be loaded. That day, or one that cannot
        // be parsed, uses the allowance for an unknown day.
        var allowance = DateOnly.TryParseExact(_state.Day, "yyyy-MM-dd", out var savedDay) && savedDay.Year < 9999
            ? DailyAllowancePolicy.Resolve(draft, savedDay.ToDateTime(TimeOnly.MinValue)) : DailyAllowancePolicy.ResolveUnknown(draft);
        // Remaining time is allowance seconds minus used, rounded up, and never below 0. For
        // example, 60 minutes with 3599.4 s used gives 1.
        Snapshot = new(allowance.Enabled, allowance.Minutes, (long)Math.Floor(_state.UsedSeconds), Math.Max(0, (long)Math.Ceiling(allowance.Minutes * 60 - _state.UsedSeconds)), _state.ExtraUntilUtc,
            _state.ExtraUntilUtc is not null ? "extra" : !allowance.Enabled ? "disabled" : _state.UsedSeconds >= allowance.Minutes * 60 ? "exhausted" : "available",
            draft.WeeklyCarryover is not null ? (long?)0 : null, null,
            draft.WeeklyCarryover is null ? null : WeeklyCarryoverPolicy.IsEnabled(draft) ? "clock-check" : "disabled");
    }

    public bool Recovered { get; private set; }

    /// <summary>
    /// Set when the protected runtime cannot read the journal or its distribution. Every commit
    /// path refuses to save until RepairForRecovery clears it.
    /// </summary>
    internal bool RecoveryRequired { get; private set; }

    internal string RecoveryGeneration => _recoveryFence.Generation;

    /// <summary>
    /// The journal, distribution slots 0 and 1 and the checkpoint file (slot 2), each with
    /// .approved and .configured variants, plus the fence files. RepairForRecovery preserves all of
    /// them.
    /// </summary>
    internal IEnumerable<string> RecoveryFiles =>
        new[] { _file, DistributionFile(0), DistributionFile(1), DistributionFile(2) }
            .SelectMany(file => new[] { file, file + ".approved", file + ".configured" })
            .Concat(_recoveryFence.Files);

    /// <summary>
    /// While a sample is delayed, the day computed from that sample is shown instead of the saved
    /// day.
    /// </summary>
    public string LogicalDay => _transientLogicalDay ?? _state.Day;

    public long ExtraRevision => _state.ExtraRevision;

    /// <summary>
    /// Journals at version 2 or later need settings schema 5.
    /// </summary>
    internal int MinimumSettingsSchema => _committedUsageVersion < 2 ? 0 : 5;

    internal bool CarryStoragePending => _carryCommitPending;

    public bool HasProvisionalCalendar => _state.CalendarBackup is not null;

    internal bool HasUnconfirmedCalendar => _state.UnconfirmedCalendarObserved;

    /// <summary>
    /// Initial snapshot before any publish: disabled, with 120 minutes, meaning 7200 s remaining.
    /// </summary>
    public UsageSnapshot Snapshot { get; private set; } = new(false, 120, 0, 7200, null, "disabled", null, null, null);

    public UsageController(string root, Func<long> counter, long frequency) : this(root, counter, frequency, null) { }

    public UsageController(string root, Func<long> counter, long frequency, Func<DateTimeOffset>? captureCalendar)
        : this(root, counter, frequency, captureCalendar, false, null)
    {}

    public UsageController(string root, Func<long> counter, long frequency, Func<DateTimeOffset>? captureCalendar, Func<int, int, IDisposable>? upgradeBarrier)
        : this(root, counter, frequency, captureCalendar, false, upgradeBarrier)
    {}

    /// <summary>
    /// Only this path sets protectedRuntime, which turns storage errors during loading into
    /// RecoveryRequired instead of an exception.
    /// </summary>
    internal static UsageController OpenForRuntime(string root, Func<long> counter, long frequency, Func<DateTimeOffset>? captureCalendar)
    {
        return new UsageController(root, counter, frequency, captureCalendar, true, null);
    }

    /// <summary>
    /// Loads the last approved journal into _state, then its span distribution. Invalid or
    /// unreadable data leads to a fault state instead of an empty journal. Where the protected
    /// runtime meets a storage error, it leads to RecoveryRequired.
    /// </summary>
    private UsageController(string root, Func<long> counter, long frequency, Func<DateTimeOffset>? captureCalendar, bool protectedRuntime, Func<int, int, IDisposable>? upgradeBarrier)
    {
        _file = Path.Combine(root, "usage.json"); _counter = counter; _frequency = frequency; _captureCalendar = captureCalendar;
        _usageUpgradeBarrier = upgradeBarrier;
        // The fence is created before the frequency check, so its file path is known before
        // anything is read.
        _recoveryFence = new(_file + ".recovery-fence");
        if (frequency <= 0) throw new ArgumentException("Invalid usage clock.");
        try
        {
            // An armed or unfinished recovery generation is turned into InvalidDataException,
            // which the catch clauses below handle.
            if (_recoveryFence.RecoveryRequired || _recoveryFence.ResetPending)
                throw new InvalidDataException("Usage recovery generation is unavailable or pending.");
            // Reads at most 16 KiB and accepts only a valid checkpoint whose distribution slot is
            // 0 or 1, since slot 2 holds checkpoint payloads only. The size must also fit its
            // version's limit. A missing journal gives a version-1 state with an empty day, which
            // the first tick treats as a rollover.
            _state = Storage.LastApprovedFile.Read<UsageJournal>(_file, 16 * 1024, static s => ValidCheckpoint(s) && s.Distribution?.Slot is null or >= 0 and <= 1, out var recovered, out _,
                (value, length) => length <= MaximumJournalBytes(value.Version)) ?? new(1, "", 0, null, null, 0, 0, false, null, 0);
            Recovered = recovered;
        }
        catch (Exception error) when (protectedRuntime && ControlRecoveryRead.StorageError(error))
        {
            // The year-9999 day together with used seconds at the 604800 cap means no time is
            // available until a parent confirms. RecoveryRequired also blocks all saves.
            _state = new(1, "9999-12-31", 604800, null, null, 0, 0, false, null, 0, null, null, null, null, 0, false, 0, null, null, NewFault("journal-unavailable"));
            Recovered = true;
            RecoveryRequired = true;
        }
        catch (InvalidDataException)
        {
            // An invalid journal gets the same capped fault state but stays writable, so a parent
            // can confirm usage through ConfirmAccounting.
            _state = new(1, "9999-12-31", 604800, null, null, 0, 0, false, null, 0, null, null, null, null, 0, false, 0, null, null, NewFault("journal-invalid"));
            Recovered = true;
        }
        if (!RecoveryRequired) LoadDistribution(protectedRuntime);
        _committedUsageVersion = _state.Version;
        if (RecoveryRequired) Recovered = true;
        // A recovered logged-in journal may extend its last span on the first tick of the same
        // boot.
        _continuingSegment = !RecoveryRequired && _state.LoggedIn;
    }
    
    /// <summary>
    /// Replaces an unreadable journal. Originals are preserved first, the fence is armed, then a
    /// fresh journal for the current day is written. It has used seconds at the cap, a
    /// journal-unavailable fault and an unconfirmed baseline bound over the day. The fence reset
    /// completes only after that write. The commit passes recovering so the RecoveryRequired guard
    /// lets it through.
    /// </summary>
    internal void RepairForRecovery(DateTimeOffset now, TimeZoneInfo zone, string dayBoundary, string? bootId, bool loggedIn, bool calendarReady)
    {
        if (!RecoveryRequired) return;
        Storage.LastApprovedFile.PreserveRecoveryOriginals(RecoveryFiles.ToArray());
        _recoveryFence.Arm(null);
        var interval = LogicalDayInterval.Resolve(now, zone, dayBoundary);
        var state = new UsageJournal(1, interval.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), 604800, null, bootId, _counter(), _frequency, loggedIn, null, 0, null, null, 0, null, 0, false, 0, null, null, NewFault("journal-unavailable"), 0, 604800, interval.Start, interval.End, new UsageBaselineBound(interval.Start, interval.End, null, true));
        Commit(state, now, [], true);
        _recoveryFence.CompleteReset();
        RecoveryRequired = false;
    }
    /// <summary>
    /// Version-1 journals are limited to 8 KiB and later versions to 16 KiB.
    /// </summary>
    internal static int MaximumJournalBytes(int version) => version < 2 ? 8 * 1024 : 16 * 1024;

    /// <summary>
    /// Structural check used on load and for incoming checkpoints. It rejects version-1 journals
    /// with carryover, values that are not finite or fall outside the ranges, more than 32 inline
    /// spans, and inline spans whose seconds exceed their duration by more than 1 ms. It also
    /// rejects malformed GUIDs or hashes and bad remote extras, and finally any journal whose
    /// serialized size exceeds its version's limit.
    /// </summary>
    internal static bool ValidCheckpoint(UsageJournal s)
    {
        if ((s.Version is < 1 or > 2 || s.Version < 2 && s.WeeklyCarryover is not null)
            || !ValidCarryover(s.WeeklyCarryover)
            || s.UsedSeconds is not (>= 0 and <= 604800) || s.Day is null
            || s.Day.Length > 0 && !DateOnly.TryParseExact(s.Day, "yyyy-MM-dd", out _)
            || s.Counter < 0 || s.Frequency < 0 || s.ExtraRevision is < 0 or > 9007199254740991L
            || s.CurrentBootUsedSeconds is { } currentBootUsed && (!double.IsFinite(currentBootUsed) || currentBootUsed is < 0 or > 604800)
            || !double.IsFinite(s.UnconfirmedPreviousBootSeconds) || s.UnconfirmedPreviousBootSeconds is < 0 or > 604800
            || !double.IsFinite(s.CurrentBootUntrackedSeconds) || s.CurrentBootUntrackedSeconds is < 0 or > 604800
            || s.CurrentBootUntrackedSeconds > 0 && s.CurrentBootUntrackedUntilUtc is null
            || s.CurrentBootUsageSpans is not null && (s.CurrentBootUsageSpans.Length > 32 || s.CurrentBootUsageSpans.Any(span => span is null || span.End < span.Start || !double.IsFinite(span.Seconds) || span.Seconds is < 0 or > 604800 || span.Seconds > (span.End - span.Start).TotalSeconds + 0.001)) || s.AppliedCalendarCorrectionId is not null && !(Guid.TryParseExact(s.AppliedCalendarCorrectionId, "D", out var appliedCorrectionId) && appliedCorrectionId != Guid.Empty)
            || s.ObservedUsageTicks < 0 || !double.IsFinite(s.ConfirmedBaselineSeconds) || s.ConfirmedBaselineSeconds is < 0 or > 604800
            || s.BaselineBound is not null && (s.BaselineBound.End < s.BaselineBound.Start || s.BaselineBound.BootId is not null and not { Length: 64 })
            || s.AccountingFault is not null && !Guid.TryParseExact(s.AccountingFault.Id, "D", out _)
            || s.Distribution is not null && (s.Distribution.Slot is not (0 or 1 or 2) || !Guid.TryParseExact(s.Distribution.Revision, "D", out _) || s.Distribution.Sha256 is not { Length: 64 })
            || s.MemoryDistribution is not null && !ValidExactSpans(s.MemoryDistribution)
            || !ValidCalendarBackup(s.CalendarBackup)
            || !ValidRemoteExtra(s.RemoteExtra))
            return false;
        return JsonSerializer.SerializeToUtf8Bytes(s).Length <= MaximumJournalBytes(s.Version);
    }
    public UsageJournal CaptureCalendarCheckpoint()
    {
        // Recovery fails closed without exposing an unapproved high-water state.
        if (RecoveryRequired) throw new IOException("사용 기록의 부모 승인본을 확인할 수 없습니다.");
        // A checkpoint taken while a carryover change is still unsaved would hold carry that was
        // never approved on disk.
        if (_carryCommitPending) throw new IOException("이월 기록 저장을 기다리고 있습니다. 잠시 후 다시 시도해 주세요.");
        // Returns the earlier snapshot while _state is the same object. Any replacement of _state
        // produces a new one.
        if (ReferenceEquals(_capturedState, _state)) return _capturedSnapshot!;
        _capturedState = _state;
        // The spans are copied into the snapshot, so later appends to _exactSpans do not change
        // it.
        var snapshot = _state with { MemoryDistribution = _exactSpans.ToArray() };
        _capturedSnapshot = snapshot;
        return snapshot;
    }

    /// <summary>
    /// Writes the checkpoint spans to the slot-2 file and returns a summary that names that file by
    /// revision and SHA-256. ReadDistribution checks both values before using the spans. Size
    /// limits are checked before anything is written.
    /// </summary>
    public UsageJournal PrepareCalendarCheckpoint()
    {
        var snapshot = CaptureCalendarCheckpoint();
        var payload = new UsageDistributionJournal(1, Guid.NewGuid().ToString("D"), snapshot.BootId, snapshot.MemoryDistribution!, false, false);
        if (JsonSerializer.SerializeToUtf8Bytes(payload).Length > MaximumDistributionBytes) throw new InvalidDataException("사용 기록 파일 크기 상한을 초과했습니다.");
        var summary = DistributionSummary(snapshot with { MemoryDistribution = null }, payload, 2);
        if (JsonSerializer.SerializeToUtf8Bytes(summary).Length > MaximumJournalBytes(summary.Version)) throw new InvalidDataException("사용 기록 요약 크기 상한을 초과했습니다.");
        Storage.LastApprovedFile.Write(DistributionFile(2), payload);
        return summary;
    }

    /// <summary>
    /// A provisional-calendar backup needs a parseable day, finite used and consumed seconds within
    /// [0, 604800], a non-negative counter and a positive frequency.
    /// </summary>
    private static bool ValidCalendarBackup(ProvisionalUsageBackup? value) =>
        value is null || (DateOnly.TryParseExact(value.Day, "yyyy-MM-dd", out _) && double.IsFinite(value.UsedSeconds) && value.UsedSeconds is >= 0 and <= 604800 &&
            double.IsFinite(value.ConsumedSeconds) && value.ConsumedSeconds is >= 0 and <= 604800 &&
            value.Counter >= 0 && value.Frequency > 0);
    public void Tick(SettingsDraft draft, DateTimeOffset now, TimeZoneInfo zone, string? bootId, bool loggedIn, bool calendarProvisional = false)
        => Tick(draft, now, zone, bootId, loggedIn, calendarProvisional, false);
    public void Tick(SettingsDraft draft, DateTimeOffset now, TimeZoneInfo zone, string? bootId, bool loggedIn, bool calendarProvisional, bool calendarUnconfirmed)
        => TickCore(draft, now, zone, bootId, loggedIn, calendarProvisional, calendarUnconfirmed, null);

    /// <summary>
    /// Runs a tick with the calendar marked unconfirmed. The given calendar is used both as the
    /// tick time and as the source for bracketing the counter sample.
    /// </summary>
    internal void ObservePendingControl(SettingsDraft draft, string bootId, bool loggedIn, Func<DateTimeOffset> calendar, TimeZoneInfo? zone)
        => TickCore(draft, calendar(), zone, bootId, loggedIn, false, true, calendar);

    /// <summary>
    /// One accounting step. It samples the counter, detects day rollover, a calendar rollback and
    /// boot change, and rebuilds the baseline and its bound. It appends exact spans, advances the
    /// carryover, tracks the provisional-calendar backup, and places the baseline in a day whose
    /// start moved. It then commits the new state, publishes Snapshot and saves when needed. An
    /// open fault still saves progress but throws at the end.
    /// </summary>
    private void TickCore(SettingsDraft draft, DateTimeOffset now, TimeZoneInfo? zone, string? bootId, bool loggedIn, bool calendarProvisional, bool calendarUnconfirmed, Func<DateTimeOffset>? calendarOverride)
    {
        RememberCarryoverPolicy(draft);
        // No new or displaced usage fact is accepted while the last parent-approved original is unavailable.
        if (RecoveryRequired) { Publish(draft, now, zone); throw new IOException("사용 기록 원본을 확인한 뒤 복구해 주세요."); }
        long counter;
        // A bracketed sample may replace now with the calendar reading taken right after the
        // counter.
        try { counter = SampleObservation(ref now, calendarOverride); }
        catch (UsageObservationDelayedException delayed)
        {
            // A delayed sample changes no stored state. The delta is computed only for the
            // displayed snapshot, and the exception is rethrown after the snapshot update.
            var delayedDelta = _state.BootId == bootId && _state.Frequency == _frequency && delayed.Counter >= _state.Counter && _state.LoggedIn && loggedIn ? (double)(delayed.Counter - _state.Counter) / _frequency : 0;
            // Display only; the next bounded sample uses the unchanged persisted state.
            Publish(draft, delayed.ObservedAt, zone);
            var transientUsed = Math.Min(604800, _state.UsedSeconds + delayedDelta);
            if (!calendarUnconfirmed)
            {
                var interval = LogicalDayInterval.Resolve(delayed.ObservedAt, zone, draft.DayBoundary);
                var transientDay = interval.Date;
                // If the logical day differs from the saved one, usage shown for the new day is
                // its placed baseline plus exact spans since its start, plus the part of the delay
                // delta after the start.
                if (!_state.DayStartedAtUtc.HasValue || _state.DayStartedAtUtc.Value != interval.Start)
                {
                    if (BaselineInDay(_state.ConfirmedBaselineSeconds, _state.BaselineBound, interval.Start, interval.End, TimeSpan.Zero, bootId) is { } dayBaseline)
                        transientUsed = Math.Min(604800, dayBaseline + UsageSince(_exactSpans, interval.Start, TimeSpan.Zero) + Math.Min(delayedDelta, Math.Max(0, (delayed.ObservedAt - interval.Start).TotalSeconds)));
                }
                _transientLogicalDay = transientDay.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            _transientObservedTicks = _state.ObservedUsageTicks + (long)Math.Min(long.MaxValue - _state.ObservedUsageTicks, delayedDelta * TimeSpan.TicksPerSecond);
            Snapshot = Snapshot with { UsedSeconds = (long)Math.Floor(transientUsed), RemainingSeconds = Math.Max(0, (long)Math.Ceiling(Snapshot.EffectiveLimitSeconds - transientUsed)), State = Snapshot.ExtraUntilUtc is not null ? "extra" : Snapshot.Enabled ? transientUsed >= Snapshot.EffectiveLimitSeconds ? "exhausted" : "available" : "disabled" };
            throw;
        }
        _transientObservedTicks = 0;
        _transientLogicalDay = null;
        ScheduleRule.TryTime(draft.DayBoundary, out var boundaryTime);
        var timeInterval = LogicalDayInterval.Resolve(now, zone, draft.DayBoundary);
        var date = timeInterval.Date; var day = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var start = timeInterval.Start; var end = timeInterval.End;
        // The load-failure sentinel day becomes the real day once the calendar is trusted. Used
        // seconds stay at the cap from that state.
        if (!calendarUnconfirmed && _state.Day == "9999-12-31") _state = _state with { Day = day };
        var used = _state.UsedSeconds;
        // Rollover happens only forward, by ordinal ISO comparison, and never while the calendar
        // is unconfirmed. An empty saved day always rolls over.
        var dayRollover = !calendarUnconfirmed && (_state.Day.Length == 0 || string.CompareOrdinal(day, _state.Day) > 0);
        // For example, with frequency 10,000,000 and a counter 300,000,000 higher, the delta is 30
        // s. Any boot, frequency, login or counter mismatch gives 0.
        var delta = _state.Frequency == _frequency && _state.BootId == bootId && counter >= _state.Counter && _state.LoggedIn && loggedIn ? (double)(counter - _state.Counter) / _frequency : 0;
        // CurrentBootUsedSeconds stays null for journals that never tracked it, and restarts at 0
        // on a new boot.
        var currentBootUsed = _state.BootId == bootId ? _state.CurrentBootUsedSeconds : 0;
        if (currentBootUsed.HasValue) currentBootUsed = Math.Min(604800, currentBootUsed.Value + delta);
        bool sameBoot = _state.BootId == bootId;
        // After a reboot, spans that end later than the approved day end (beyond the skew) show
        // that the calendar had run ahead. Used seconds are raised to cover baseline plus spans
        // and a day-boundary-baseline fault is recorded.
        var calendarRollback = !sameBoot && !RequiresConfirmation && !_state.UnconfirmedCalendarObserved && _state.CalendarBackup is null &&
            _state.DayEndsAtUtc is { } approvedEnd && _exactSpans.Any(span => span.End > approvedEnd.AddSeconds(MaximumSampleSkewSeconds));
        if (calendarRollback)
        {
            used = Math.Min(604800, Math.Max(used, _state.ConfirmedBaselineSeconds + _exactSpans.Sum(s => s.Seconds)));
            _state = _state with { UsedSeconds = used, AccountingFault = NewFault("day-boundary-baseline") };
        }
        var baseline = _state.ConfirmedBaselineSeconds;
        var baselineBound = _state.BaselineBound;
        // On a new boot the baseline becomes the previous boot's used total. It becomes at least
        // baseline plus spans when that boot's calendar was not confirmed. The bound is the
        // previous day's interval, or the current interval marked unconfirmed when the previous
        // day is unknown or a fault is open.
        if (!sameBoot && _state.UsedSeconds > 0)
        {
            var unconfirmedPrevious = _state.UnconfirmedCalendarObserved || _state.CalendarBackup is { InitialBoot: false };
            baseline = !unconfirmedPrevious ? _state.UsedSeconds : Math.Min(604800, Math.Max(_state.UsedSeconds, baseline + _exactSpans.Sum(s => s.Seconds)));
            if (RequiresConfirmation || !DateOnly.TryParseExact(_state.Day, "yyyy-MM-dd", out var previousDay) || previousDay == DateOnly.MaxValue)
                baselineBound = new UsageBaselineBound(start, end, null, true);
            else
                baselineBound = new UsageBaselineBound(_state.DayStartedAtUtc ?? DailyAllowanceForecast.ToInstant(previousDay.ToDateTime(boundaryTime), zone), _state.DayEndsAtUtc ?? DailyAllowanceForecast.ToInstant(previousDay.AddDays(1).ToDateTime(boundaryTime), zone), null, unconfirmedPrevious);
        }
        else if (baseline > 0 && baselineBound is null)
        {
            // A baseline without a bound gets one. It is tagged with the current boot and marked
            // unconfirmed unless the journal already tracked per-boot usage or this is the same
            // confirmed day.
            var sameConfirmedDay = _state.CurrentBootUsedSeconds is null && _state.Day == day && !calendarUnconfirmed && !_state.UnconfirmedCalendarObserved && _state.CalendarBackup is not { InitialBoot: false };
            baselineBound = new UsageBaselineBound(_state.DayStartedAtUtc ?? start, _state.DayEndsAtUtc ?? end, _state.CurrentBootUsedSeconds is not null || sameConfirmedDay ? null : bootId, _state.CurrentBootUsedSeconds is null && !sameConfirmedDay);
        }
        if (!sameBoot) _exactSpans = [];
        var previousUntrackedSeconds = _state.UnconfirmedPreviousBootSeconds;
        // Usage from a previous boot whose calendar was unconfirmed adds up as unconfirmed
        // seconds. CanReconcileApprovedCalendar refuses while any remain.
        if (!sameBoot && _state.UnconfirmedCalendarObserved)
            previousUntrackedSeconds = Math.Min(604800, previousUntrackedSeconds + (_state.CurrentBootUsageSpans?.Sum(span => span.Seconds) ?? 0) + _state.CurrentBootUntrackedSeconds);
        if (!sameBoot || !_state.LoggedIn || !loggedIn) _continuingSegment = false;
        // The join decision uses the flag from before this tick. The flag turns true after the
        // first delta, so the next tick's span can continue this one.
        AppendExact(now, delta, _continuingSegment);
        // Carryover sees used seconds from before this tick's delta and the delta as the observed
        // elapsed time, so the delta is split across days inside AdvanceCarryover.
        var nextCarry = AdvanceCarryover(draft, now, zone, calendarProvisional, calendarUnconfirmed, used, delta, bootId, sameBoot);
        // Value comparison of records. Any change to the carryover record forces an immediate save
        // below.
        if (nextCarry != _state.WeeklyCarryover) _carryCommitPending = true;
        if (delta > 0 && !RequiresConfirmation) _continuingSegment = true;
        var observedTicks = _state.ObservedUsageTicks + (long)Math.Min(long.MaxValue - _state.ObservedUsageTicks, delta * TimeSpan.TicksPerSecond);
        var calendarBackup = _state.CalendarBackup;
        if (calendarProvisional || calendarBackup is not null)
        {
            // The first provisional tick saves the trusted day and usage. CalendarUtc is then
            // moved forward by counter time, so it estimates real time apart from the provisional
            // clock, and ConsumedSeconds adds up the usage observed meanwhile.
            calendarBackup ??= new(_state.Day.Length == 0 ? day : _state.Day, used, 0, now, counter, _frequency, bootId, _state.Day.Length == 0);
            var calendarUtc = calendarBackup.Frequency == _frequency && calendarBackup.BootId == bootId && counter >= calendarBackup.Counter
                ? calendarBackup.CalendarUtc.AddSeconds((double)(counter - calendarBackup.Counter) / _frequency) : now;
            calendarBackup = calendarBackup with
            {
                ConsumedSeconds = Math.Min(604800, calendarBackup.ConsumedSeconds + delta),
                CalendarUtc = calendarUtc,
                Counter = counter,
                Frequency = _frequency,
                InitialBoot = calendarBackup.InitialBoot && calendarBackup.BootId == bootId,
                BootId = bootId
            };
        }
        if (dayRollover)
        {
            if (!calendarRollback) used = 0;
            // On rollover, usage restarts (unless a rollback already raised it) and only the delta
            // after the day start counts. For example, day start 06:00:00, now 06:00:10 and a 30 s
            // delta give 10 s.
            delta = Math.Min(delta, Math.Max(0, (now - start).TotalSeconds));
        }
        used = Math.Min(604800, used + delta);
        // When the day changed or its start instant moved, usage is rebuilt from the baseline
        // placed in the new day plus spans since its start. A baseline that cannot be placed
        // records a fault instead.
        if (!calendarUnconfirmed && (dayRollover || _state.DayStartedAtUtc is { } exposedStart && exposedStart != start))
        {
            if (BaselineInDay(baseline, baselineBound, start, end, TimeSpan.Zero, bootId) is { } currentBaseline)
            {
                if (!RequiresConfirmation)
                {
                    used = Math.Min(604800, currentBaseline + UsageSince(_exactSpans, start, TimeSpan.Zero));
                    // A provisional calendar does not move the stored baseline, so a later
                    // correction still starts from the old bound.
                    if (!calendarProvisional)
                    {
                        baseline = currentBaseline;
                        if (baseline == 0) baselineBound = null;
                    }
                }
            }
            else _state = _state with { AccountingFault = _state.AccountingFault ?? NewFault("day-boundary-baseline") };
        }
        // Expired extra time is dropped, and a remote grant that owned it is released with its
        // receipt marked ended.
        var extraUntil = _state.ExtraUntilUtc > now ? _state.ExtraUntilUtc : null;
        var remoteExtra = _state.RemoteExtra;
        if (extraUntil is null && remoteExtra?.OwnerId is not null) remoteExtra = remoteExtra with { OwnerId = null, Receipt = remoteExtra.Receipt with { State = "ended", ExtraUntilUtc = null, ActiveGrantId = null } };
        // A new logical day under an open fault renews the fault id. A confirmation prepared for
        // the previous day then fails the id check in ConfirmAccounting.
        var newDay = !calendarUnconfirmed && (_state.Day != day || _state.DayStartedAtUtc is { } saved && saved != start);
        _state = _state with
        {
            Day = calendarUnconfirmed ? _state.Day : day,
            UsedSeconds = used,
            ExtraUntilUtc = extraUntil,
            BootId = bootId,
            Counter = counter,
            Frequency = _frequency,
            LoggedIn = loggedIn,
            RemoteExtra = remoteExtra,
            CalendarBackup = calendarBackup,
            CurrentBootUsedSeconds = currentBootUsed,
            UnconfirmedCalendarObserved = calendarUnconfirmed || sameBoot && _state.UnconfirmedCalendarObserved,
            UnconfirmedPreviousBootSeconds = previousUntrackedSeconds,
            ObservedUsageTicks = observedTicks,
            ConfirmedBaselineSeconds = baseline,
            BaselineBound = baseline > 0 ? baselineBound : null,
            DayStartedAtUtc = calendarUnconfirmed ? _state.DayStartedAtUtc : start,
            DayEndsAtUtc = calendarUnconfirmed ? _state.DayEndsAtUtc : end,
            AccountingFault = newDay && RequiresConfirmation ? NewFault(_state.AccountingFault!.Reason) : _state.AccountingFault
        };
        // Day usage is recorded in ready carryover only for today and with a trusted calendar,
        // because deferred settlement reads it later.
        if (nextCarry is { State: "ready" } && nextCarry.Day == day && !calendarProvisional && !calendarUnconfirmed)
            nextCarry = nextCarry with { DayUsedSeconds = used };
        // Carryover data or settings schema 5 and above move the journal to version 2. Commit
        // never lowers a version.
        _state = _state with { WeeklyCarryover = nextCarry, Version = nextCarry is null && draft.SchemaVersion < 5 ? _state.Version : 2 };
        if (_carryCommitPending)
        {
            // A carryover change is saved at once. The snapshot is still published before a save
            // failure is rethrown.
            try { Flush(now); }
            catch { Publish(draft, now, zone); throw; }
        }
        Publish(draft, now, zone);
        // Besides rollover, state is saved at most every 30 seconds of tick time.
        if (dayRollover || now - _lastSave >= TimeSpan.FromSeconds(30)) Flush(now);
        // Thrown after saving, so an open fault does not lose the usage recorded by this tick.
        if (RequiresConfirmation) throw new IOException("사용 기록의 부모 확인이 필요합니다.");
    }
    public void Publish(SettingsDraft draft, DateTimeOffset now, TimeZoneInfo? zone = null) => Publish(draft, now, zone, false);

    /// <summary>
    /// Rebuilds Snapshot without sampling. The allowance comes from the current logical day, or
    /// from the saved day when no zone is given. The limit is allowance seconds plus projected
    /// credit. For example, 90 minutes plus 1200 s gives 6600; with 6000 s used, 600 remain and the
    /// state is available.
    /// </summary>
    internal void Publish(SettingsDraft draft, DateTimeOffset now, TimeZoneInfo? zone, bool calendarPending)
    {
        RememberCarryoverPolicy(draft);
        var extra = _state.ExtraUntilUtc > now ? _state.ExtraUntilUtc : null;

        var allowance = zone is null ? DateOnly.TryParseExact(_state.Day, "yyyy-MM-dd", out var savedDay) && savedDay.Year < 9999 ? DailyAllowancePolicy.Resolve(draft, savedDay.ToDateTime(TimeOnly.MinValue)) : DailyAllowancePolicy.ResolveUnknown(draft)
            : DailyAllowancePolicy.Resolve(draft, LogicalDayInterval.Resolve(now, zone, draft.DayBoundary).Date);
        var (dailyCredit, dailyCreditUntil, dailyCreditState) = CarryProjection(draft, now, zone);
        // While the calendar is pending, enabled credit is shown as pending with 0, unless
        // recovery-check already applies.
        if (calendarPending && WeeklyCarryoverPolicy.IsEnabled(draft) && dailyCreditState != "recovery-check") (dailyCredit, dailyCreditUntil, dailyCreditState) = (0, null, "pending");
        var limitSeconds = allowance.Minutes * 60L + (dailyCredit ?? 0);
        Snapshot = new(allowance.Enabled, allowance.Minutes, (long)Math.Floor(_state.UsedSeconds), Math.Max(0, (long)Math.Ceiling(limitSeconds - _state.UsedSeconds)), extra, extra is not null ? "extra" : !allowance.Enabled ? "disabled" : _state.UsedSeconds >= limitSeconds ? "exhausted" : "available", dailyCredit, dailyCreditUntil, dailyCreditState);
    }


    /// <summary>
    /// Only 15, 30 or 60 minutes are accepted. An active remote grant is marked superseded and
    /// loses ownership, and the extra revision goes up so earlier CancelExtra tokens stop matching.
    /// </summary>
    public void Grant(int minutes, DateTimeOffset now)
    {
        if (minutes is not (15 or 30 or 60)) throw new ArgumentException("추가 시간은 15·30·60분 중 선택해 주세요.");
        var remote = _state.RemoteExtra;
        var deadline = AdditionalDeadline(minutes, now);
        if (remote?.OwnerId is not null) remote = remote with { Receipt = remote.Receipt with { State = "superseded", ExtraUntilUtc = deadline, ActiveGrantId = null }, OwnerId = null };
        CommitExtra(_state with { ExtraUntilUtc = deadline, RemoteExtra = remote, ExtraRevision = NextExtraRevision() }, now);
    }
    /// <summary>
    /// The revision stays within 9007199254740991 and throws instead of going past it.
    /// </summary>
    private long NextExtraRevision() => _state.ExtraRevision < 9007199254740991L ? _state.ExtraRevision + 1 : throw new InvalidDataException("추가 시간 기록 번호를 갱신할 수 없습니다. 보호 설정을 복구해 주세요.");

    /// <summary>
    /// Cancels only when both the deadline and the revision match the caller's view and the extra
    /// is still running. Otherwise it returns false without saving.
    /// </summary>
    public bool CancelExtra(DateTimeOffset? expectedUntilUtc, long? expectedRevision, DateTimeOffset now)
    {
        if (expectedUntilUtc is null || expectedRevision is null || expectedUntilUtc != _state.ExtraUntilUtc || expectedRevision != _state.ExtraRevision || _state.ExtraUntilUtc <= now) return false;
        var remote = _state.RemoteExtra;
        if (remote is not null) remote = remote with { Receipt = remote.Receipt with { State = "superseded", ExtraUntilUtc = null, ActiveGrantId = null }, OwnerId = null };
        CommitExtra(_state with { ExtraUntilUtc = null, RemoteExtra = remote, ExtraRevision = NextExtraRevision() }, now);
        return true;
    }

    /// <summary>
    /// With a provisional backup from the same boot and counter, the pre-correction time is the
    /// backup's calendar moved forward by counter time, not the caller's value. A new correction id
    /// and a fresh checkpoint are then applied.
    /// </summary>
    public void ReconcileCalendar(DateTimeOffset before, DateTimeOffset after, TimeZoneInfo zone, string dayBoundary, string? bootId = null)
    {
        if (_state.CalendarBackup is { } backup)
        {
            var counter = _counter();
            if (backup.BootId == bootId && backup.Frequency == _frequency && counter >= backup.Counter)
                before = backup.CalendarUtc.AddSeconds((double)(counter - backup.Counter) / _frequency);
        }
        ApplyCalendarCorrection(new(Guid.NewGuid().ToString("D"), before, after, CaptureCalendarCheckpoint(), bootId), after, zone, dayBoundary);
    }

    public void ApplyCalendarCorrection(CalendarCorrection correction, DateTimeOffset now, TimeZoneInfo zone, string dayBoundary) => ApplyCalendarCorrection(correction, now, zone, dayBoundary, false);
    public void ApplyCalendarCorrection(CalendarCorrection correction, DateTimeOffset now, TimeZoneInfo zone, SettingsDraft draft)
    {
        RememberCarryoverPolicy(draft);
        ApplyCalendarCorrection(correction, now, zone, draft.DayBoundary, false);
    }
    /// <summary>
    /// Applies a zero-shift correction that confirms the current boot's unconfirmed calendar
    /// observations. The checkpoint's own correction id is kept rather than the newly generated
    /// one.
    /// </summary>
    internal void ReconcileApprovedCalendar(DateTimeOffset now, TimeZoneInfo zone, string dayBoundary, string bootId)
    {
        if (CanReconcileApprovedCalendar(bootId))
            ApplyCalendarCorrection(new(Guid.NewGuid().ToString("D"), now, now, CaptureCalendarCheckpoint(), bootId), now, zone, dayBoundary, true);
    }

    /// <summary>
    /// Allowed only for the saved boot with an unconfirmed calendar and no provisional backup or
    /// fault. No usage may remain from unconfirmed earlier boots, per-boot usage must be tracked,
    /// the counter must not have gone back, and any baseline must have a confirmed bound.
    /// </summary>
    internal bool CanReconcileApprovedCalendar(string? bootId)
        => bootId is not null && _state.BootId == bootId && _state.UnconfirmedCalendarObserved && _state.CalendarBackup is null &&
            !RequiresConfirmation && _state.UnconfirmedPreviousBootSeconds == 0 &&
            _state.CurrentBootUsedSeconds is not null && _state.Frequency == _frequency && _counter() >= _state.Counter &&
            (_state.ConfirmedBaselineSeconds == 0 || _state.BaselineBound is { Unconfirmed: false });

    /// <summary>
    /// Rebuilds usage after the calendar shifted by After minus Before. Duplicate correction ids
    /// return at once. Checkpoint spans are read, carryover is adjusted, and the checkpoint
    /// baseline is placed in the corrected day. Without a fault, the checkpoint state is saved with
    /// shifted spans and deadline. With a fault, only the day moves and used seconds never
    /// decrease.
    /// </summary>
    private void ApplyCalendarCorrection(CalendarCorrection correction, DateTimeOffset now, TimeZoneInfo zone, string dayBoundary, bool preserveCorrectionId)
    {
        if (RecoveryRequired) throw new IOException("사용 기록 원본을 확인한 뒤 복구해 주세요.");
        if (_state.AppliedCalendarCorrectionId == correction.Id) return;
        var old = correction.UsageCheckpoint ?? throw new InvalidDataException("Calendar usage checkpoint is missing.");
        if (!ValidCheckpoint(old)) throw new InvalidDataException("Calendar usage checkpoint is invalid.");
        var committedCorrectionId = preserveCorrectionId ? old.AppliedCalendarCorrectionId : correction.Id;
        ObservedUsageSpan[] oldExact = [];
        try { oldExact = ReadDistribution(old); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { _state = _state with { AccountingFault = _state.AccountingFault ?? NewFault("correction-distribution-unavailable") }; }
        var interval = LogicalDayInterval.Resolve(correction.After, zone, dayBoundary); var date = interval.Date;
        var day = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var start = interval.Start; var end = interval.End;
        var delta = correction.After - correction.Before;
        old = old with { WeeklyCarryover = CorrectCarryoverForCalendar(old, oldExact, correction, interval.Date, zone, dayBoundary, out var unresolvedRetainedBoundary) };
        var corrected = BaselineInDay(old.ConfirmedBaselineSeconds, old.BaselineBound, start, end, delta, correction.BootId);
        // The baseline counts as kept if the checkpoint tracked per-boot usage, had no provisional
        // backup, is already for this day or had no baseline.
        var baselineRetained = old.CurrentBootUsedSeconds is not null || old.CalendarBackup is null || old.Day == day || !(old.ConfirmedBaselineSeconds > 0);
        // Exposure counts as kept if the checkpoint referenced or held its spans, or had no usage
        // at all.
        var exposureRetained = old.Distribution is not null || old.CurrentBootUsageSpans is not null || !((old.CurrentBootUsedSeconds ?? old.UsedSeconds) > 0);
        if (corrected is null || !baselineRetained || !exposureRetained)
            _state = _state with { AccountingFault = NewFault("correction-confirmed-baseline") };
        if (RequiresConfirmation)
        {
            var extra = old.ExtraUntilUtc?.Add(correction.After - correction.Before);
            var remote = old.RemoteExtra;
            if (remote?.OwnerId is not null) remote = remote with { Receipt = remote.Receipt with { ExtraUntilUtc = extra } };
            // Under a fault, used seconds stay at least the current value and at least the
            // checkpoint baseline plus shifted spans since the new day start.
            var preserved = Math.Min(604800, Math.Max(_state.UsedSeconds, old.ConfirmedBaselineSeconds + UsageSince(oldExact, start, delta)));
            Commit(_state with { Day = day, UsedSeconds = preserved, AccountingFault = day != _state.Day ? NewFault(_state.AccountingFault!.Reason) : _state.AccountingFault, ExtraUntilUtc = extra, RemoteExtra = remote, CalendarBackup = null, AppliedCalendarCorrectionId = committedCorrectionId, DayStartedAtUtc = start, DayEndsAtUtc = end }, now);
            return;
        }
        // corrected is non-null here: a null result set a fault above, which took the branch that
        // returns.
        var used = Math.Min(604800, corrected!.Value + UsageSince(oldExact, start, delta));
        if (old.WeeklyCarryover is { State: "ready", DeferredSettlement: false } boundaryCarry && boundaryCarry.Day == day)
            old = old with { WeeklyCarryover = boundaryCarry with { DayUsedSeconds = used } };
        var correctedExtra = old.ExtraUntilUtc?.Add(correction.After - correction.Before);
        var correctedRemote = old.RemoteExtra;
        if (correctedRemote?.OwnerId is not null) correctedRemote = correctedRemote with { Receipt = correctedRemote.Receipt with { ExtraUntilUtc = correctedExtra } };
        // The saved state is derived from the checkpoint, not from _state. Spans and a bound
        // tagged with this boot move by the shift; for example, +1 hour turns a 10:00–10:30 span
        // into 11:00–11:30. Unconfirmed calendar markers are cleared.
        Commit(old with { Day = day, UsedSeconds = used, ExtraUntilUtc = correctedExtra, RemoteExtra = correctedRemote, AccountingFault = unresolvedRetainedBoundary ? NewFault("carryover-correction-unresolved") : old.AccountingFault, CalendarBackup = null, AppliedCalendarCorrectionId = committedCorrectionId, UnconfirmedPreviousBootSeconds = 0, UnconfirmedCalendarObserved = false, DayStartedAtUtc = start, DayEndsAtUtc = end, ConfirmedBaselineSeconds = corrected.Value, BaselineBound = corrected == 0 ? null : ShiftBound(old.BaselineBound, delta, correction.BootId) }, now, [.. oldExact.Select(span => span with { Start = span.Start.Add(delta), End = span.End.Add(delta) })]);
    }

    /// <summary>
    /// Keeps the remaining extra duration across a clock jump. For example, a 15:00 deadline with
    /// before 14:00 and after 16:00 becomes 17:00. The revision is unchanged, so cancellation
    /// tokens stay valid.
    /// </summary>
    public void RebaseExtraTime(DateTimeOffset before, DateTimeOffset after)
    {
        if (_state.ExtraUntilUtc is { } deadline)
        {
            var newDeadline = after.Add(deadline - before);
            var remote = _state.RemoteExtra;
            if (remote?.OwnerId is not null) remote = remote with { Receipt = remote.Receipt with { ExtraUntilUtc = newDeadline } };
            CommitExtra(_state with { ExtraUntilUtc = newDeadline, RemoteExtra = remote }, after);
        }
    }

    public void Flush(DateTimeOffset now)
    {
        // Recovery state is never saved from here; only RepairForRecovery writes it.
        if (RecoveryRequired) return;
        Commit(_state, now);
    }

    /// <summary>
    /// Like ExactInDay but with no end bound: the seconds of each moved span after start, capped by
    /// the span's own seconds.
    /// </summary>
    private static double UsageSince(ObservedUsageSpan[] spans, DateTimeOffset start, TimeSpan shift) => spans.Sum(span => Math.Min(span.Seconds, Math.Max(0, ((span.End.Add(shift) - (span.Start.Add(shift) > start ? span.Start.Add(shift) : start))).TotalSeconds)));
    /// <summary>
    /// Only a bound tagged with the same boot moves with the shift. Untagged bounds describe fixed
    /// instants and stay put.
    /// </summary>
    private static UsageBaselineBound? ShiftBound(UsageBaselineBound? bound, TimeSpan delta, string bootId) => bound is { BootId: not null } && bound.BootId == bootId ? bound with { Start = bound.Start.Add(delta), End = bound.End.Add(delta) } : bound;

    /// <summary>
    /// Places the baseline in [start, end]. No baseline gives 0. A missing or unconfirmed bound
    /// gives null. A bound wholly inside gives the full seconds, wholly outside gives 0, and a
    /// bound crossing the day edge gives null because the split is unknown.
    /// </summary>
    private static double? BaselineInDay(double seconds, UsageBaselineBound? bound, DateTimeOffset start, DateTimeOffset end, TimeSpan delta, string bootId)
    {
        if (seconds <= 0) return 0;
        if (bound is null || bound.Unconfirmed) return null;
        bound = ShiftBound(bound, delta, bootId)!;
        return bound.Start >= start && bound.End <= end ? seconds : bound.End <= start || bound.Start >= end ? 0 : null;
    }
    /// <summary>
    /// Up to three attempts to read the counter between two calendar reads. An attempt is accepted
    /// when the calendar did not go back and the two reads are at most 5 ms apart, and now then
    /// becomes the later read. Otherwise it throws with the last counter and time for display.
    /// </summary>
    private long SampleObservation(ref DateTimeOffset now, Func<DateTimeOffset>? calendarOverride = null)
    {
        var captureCalendar = calendarOverride ?? _captureCalendar;
        if (captureCalendar is null) return _counter();
        var counter = _state.Counter; var observedAt = now;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var before = captureCalendar();
            var candidate = _counter();
            var after = captureCalendar();
            counter = candidate; observedAt = after;
            if (after >= before && after - before <= TimeSpan.FromMilliseconds(5)) { now = after; return candidate; }
        }
        throw new UsageObservationDelayedException(counter, observedAt);
    }
    public bool RequiresConfirmation => _state.AccountingFault is not null;
    private static UsageAccountingFault NewFault(string reason) => new(Guid.NewGuid().ToString("D"), reason);
    private string DistributionFile(int slot) => Path.Combine(Path.GetDirectoryName(_file)!, slot == 2 ? "usage-calendar-checkpoint.json" : $"usage-distribution-{slot}.json");
    /// <summary>
    /// SHA-256 of the serialized payload. A summary stores it, and ReadDistribution compares it
    /// before trusting a file.
    /// </summary>
    private static string Hash(UsageDistributionJournal value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    private static bool ValidDistribution(UsageDistributionJournal value) => value.Version == 1 && Guid.TryParseExact(value.Revision, "D", out _) && value.Spans is not null && ValidExactSpans(value.Spans);
    /// <summary>
    /// Each span's seconds must match its duration within 1 ms, and spans must be in order and not
    /// overlap. Touching spans are allowed.
    /// </summary>
    private static bool ValidExactSpans(ObservedUsageSpan[] spans) => spans.Length <= MaximumExactSpans &&
        spans.All(s => s is not null && s.End >= s.Start && double.IsFinite(s.Seconds) && s.Seconds >= 0 && Math.Abs((s.End - s.Start).TotalSeconds - s.Seconds) <= 0.001) &&
        spans.Zip(spans.Skip(1), (a, b) => a.End <= b.Start).All(x => x);
    /// <summary>
    /// A remote extra needs a 64-character connection, a receipt revision within range, a GUID
    /// receipt id, a known state and GUID-formatted grant and owner ids when present.
    /// </summary>
    private static bool ValidRemoteExtra(RemoteExtraJournal? value) => value is null ||
        value.Connection is { Length: 64 } && value.Receipt is { } receipt && receipt.Revision is >= 1 and <= 9007199254740991L &&
        Guid.TryParseExact(receipt.Id, "D", out _) && ExtraStates.Contains(receipt.State) &&
        (receipt.ActiveGrantId is null || Guid.TryParseExact(receipt.ActiveGrantId, "D", out _)) &&
        (value.OwnerId is null || Guid.TryParseExact(value.OwnerId, "D", out _));
    /// The exact spans behind a summary: its memory copy, else the distribution file its reference names and hashes.
    private ObservedUsageSpan[] ReadDistribution(UsageJournal state)
    {
        // An in-memory copy from CaptureCalendarCheckpoint takes precedence over any file.
        if (state.MemoryDistribution is { } memory) return memory;
        // A journal without a distribution reference falls back to its inline spans, or to none.
        if (state.Distribution is not { } reference) return state.CurrentBootUsageSpans ?? [];
        var payload = Storage.LastApprovedFile.Read<UsageDistributionJournal>(DistributionFile(reference.Slot), MaximumDistributionBytes, ValidDistribution, out _)
            ?? throw new InvalidDataException("사용 기록 분포 파일을 찾지 못했습니다.");
        // The file must carry the revision and hash the summary names. This ties each summary to
        // exactly one payload.
        if (payload.Revision != reference.Revision || Hash(payload) != reference.Sha256)
            throw new InvalidDataException("사용 기록 분포가 요약과 일치하지 않습니다.");
        return payload.Spans;
    }
    /// <summary>
    /// Loads spans for the loaded journal. A journal without a distribution reference has its
    /// baseline raised to used minus span seconds; for example, 5000 used and 1200 in spans give at
    /// least 3800. Read failures record a fault, and in the protected runtime they also require
    /// recovery.
    /// </summary>
    private void LoadDistribution(bool protectedRuntime = false)
    {
        try { _exactSpans = ReadDistribution(_state); if (_state.Distribution is null) { var migratedBaseline = Math.Max(0, _state.UsedSeconds - _exactSpans.Sum(s => s.Seconds)); _state = _state with { ConfirmedBaselineSeconds = Math.Max(_state.ConfirmedBaselineSeconds, migratedBaseline) }; } }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException) { _state = _state with { AccountingFault = _state.AccountingFault ?? NewFault("distribution-unavailable") }; if (protectedRuntime) RecoveryRequired = true; }
    }
    /// <summary>
    /// Reports the open fault id and a message chosen by its reason. Observed ticks include any
    /// transient delay delta, so a confirmation entered during a delay still passes the tick check.
    /// </summary>
    public UsageAccountingSnapshot AccountingSnapshot(bool canConfirm)
    {
        var required = RequiresConfirmation;
        var reason = _state.AccountingFault?.Id;
        var message = RequiresConfirmation ? _state.AccountingFault?.Reason switch
        {
            "distribution-cap" => "저장할 수 있는 사용 구간 수의 상한에 도달했습니다.",
            "correction-confirmed-baseline" or "day-boundary-baseline" => "시각·하루 시작점이 바뀌어 일부 사용 시간의 날짜를 확정할 수 없습니다.",
            "carryover-correction-unresolved" => "시각 보정 후 지난 날짜의 이월 정산을 확정할 수 없습니다.",
            _ => "정확한 사용 기록을 확인할 수 없습니다."
        } + " 부모님이 현재 하루의 사용량을 확인해 주세요. 입력창을 연 뒤 추가로 사용한 시간은 자동 합산합니다." + (_state.WeeklyCarryover is null ? "" : " 이월 시간은 0부터 다시 시작하며 확인 전 기간은 소급 적립하지 않습니다.") : "사용 기록 정상";
        return new(required, reason, message, Math.Max(_state.ObservedUsageTicks, _transientObservedTicks), canConfirm && RequiresConfirmation);
    }
    /// <summary>
    /// Saves a candidate. The version never drops, the upgrade barrier is held, and spans are
    /// written to the slot not currently referenced before the summary that names them. In-memory
    /// fields change only after both writes succeed, so a failed write leaves _state and the
    /// previous slot unchanged.
    /// </summary>
    private void Commit(UsageJournal candidate, DateTimeOffset now, ObservedUsageSpan[]? exact = null, bool recovering = false)
    {
        if (RecoveryRequired && !recovering) throw new IOException("사용 기록 원본을 확인한 뒤 복구해 주세요.");
        candidate = candidate with { Version = Math.Max(candidate.Version, Math.Max(_committedUsageVersion, candidate.WeeklyCarryover is null ? 1 : 2)) };
        using var barrier = _usageUpgradeBarrier is not null ? _usageUpgradeBarrier(_committedUsageVersion, candidate.Version)
            : Storage.SettingsUpgradeBarrier.AcquireUsageUpgrade(Path.GetDirectoryName(_file)!, _committedUsageVersion, candidate.Version);
        exact ??= _exactSpans;
        if (exact.Length > MaximumExactSpans) throw new InvalidDataException("사용 기록 상한을 초과했습니다.");
        // Slots alternate between 0 and 1, so the referenced slot is never overwritten before the
        // new summary exists.
        var slot = _state.Distribution?.Slot == 0 ? 1 : 0;
        var payload = new UsageDistributionJournal(1, Guid.NewGuid().ToString("D"), candidate.BootId, exact, _state.Distribution is not null, _state.AccountingFault is not null);
        if (JsonSerializer.SerializeToUtf8Bytes(payload).Length > MaximumDistributionBytes) throw new InvalidDataException("사용 기록 파일 크기 상한을 초과했습니다.");
        Storage.LastApprovedFile.Write(DistributionFile(slot), payload);
        candidate = DistributionSummary(candidate with { MemoryDistribution = null }, payload, slot);
        if (JsonSerializer.SerializeToUtf8Bytes(candidate).Length > MaximumJournalBytes(candidate.Version)) throw new InvalidDataException("사용 기록 요약 크기 상한을 초과했습니다.");
        Storage.LastApprovedFile.Write(_file, candidate);
        _state = candidate; _exactSpans = exact; _lastSave = now; _committedUsageVersion = candidate.Version; _carryCommitPending = false;
    }
    private static UsageJournal DistributionSummary(UsageJournal state, UsageDistributionJournal payload, int slot)
    {
        // The last 32 spans are kept inline. Earlier ones are reduced to their total seconds and
        // last end time; for example, 40 spans leave 8 summarised.
        var currentBootSpans = payload.Spans.TakeLast(32).Select(s => s with { Seconds = Math.Min(604800, s.Seconds) }).ToArray();
        var untracked = payload.Spans[..Math.Max(0, payload.Spans.Length - currentBootSpans.Length)];
        return state with { Distribution = new(slot, payload.Revision, Hash(payload)), CurrentBootUsageSpans = currentBootSpans, CurrentBootUntrackedSeconds = Math.Min(604800, untracked.Sum(s => s.Seconds)), CurrentBootUntrackedUntilUtc = untracked.LastOrDefault()?.End };
    }
    /// <summary>
    /// Records elapsed counter time as a span ending at now. A continuing sample within the skew of
    /// the last end extends that span, with its end recomputed from start plus seconds. A new span
    /// is refused with a fault at the span cap or when it would overlap the last span. Nothing is
    /// recorded while a fault is open.
    /// </summary>
    private void AppendExact(DateTimeOffset now, double elapsed, bool continuing)
    {
        if (elapsed <= 0 || RequiresConfirmation) return;
        var span = new ObservedUsageSpan(now.AddSeconds(-elapsed), now, elapsed);
        if (continuing && _exactSpans.Length > 0 && Math.Abs((span.Start - _exactSpans[^1].End).TotalSeconds) <= MaximumSampleSkewSeconds)
        {
            var last = _exactSpans[^1]; var seconds = last.Seconds + elapsed; var end = last.Start.AddSeconds(seconds);
            // The extended span's end must land within the skew of now. Otherwise the span would
            // not match the clock, and an overlap fault is recorded instead.
            if (Math.Abs((end - now).TotalSeconds) > MaximumSampleSkewSeconds) _state = _state with { AccountingFault = NewFault("distribution-overlap") };
            else _exactSpans[^1] = last with { End = end, Seconds = seconds };
            return;
        }
        if (_exactSpans.Length == MaximumExactSpans) { _state = _state with { AccountingFault = NewFault("distribution-cap") }; return; }
        if (_exactSpans.Length > 0 && span.Start < _exactSpans[^1].End) { _state = _state with { AccountingFault = NewFault("distribution-overlap") }; return; }
        _exactSpans = [.. _exactSpans, span];
    }
    /// <summary>
    /// Clears a fault using a parent's entry of the seconds used at the moment AccountingSnapshot
    /// reported observedTicks. Ticks observed since are added; for example, 3000 s entered with 10
    /// s observed afterwards gives 3010. This becomes the confirmed baseline, bounded from day
    /// start to now for the current boot.
    /// </summary>
    public string? ConfirmAccounting(string faultId, long? seconds, long? observedTicks, DateTimeOffset now, TimeZoneInfo zone, string dayBoundary, CalendarCorrection? pending)
    {
        if (!RequiresConfirmation) return "USAGE_CONFIRMATION_NOT_REQUIRED";
        // Stale effects, forged impossible usage, or a second settlement cannot mutate the transaction.
        if (faultId != _state.AccountingFault!.Id || observedTicks is null or < 0 || observedTicks > _state.ObservedUsageTicks) return "USAGE_CONFIRMATION_CHANGED";
        // Entries outside [0, 604800] are rejected before anything changes.
        if (seconds is not >= 0 or > 604800) return "USAGE_SECONDS";
        var interval = LogicalDayInterval.Resolve(now, zone, dayBoundary); var day = interval.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); var start = interval.Start; var end = interval.End;
        var confirmedUsed = Math.Min(604800, seconds!.Value + (_state.ObservedUsageTicks - observedTicks!.Value) / (double)TimeSpan.TicksPerSecond);
        var confirmed = _state with { Day = day, UsedSeconds = confirmedUsed, AccountingFault = null, ConfirmedBaselineSeconds = confirmedUsed, CalendarBackup = null, UnconfirmedCalendarObserved = false, UnconfirmedPreviousBootSeconds = 0, CurrentBootUsedSeconds = 0, AppliedCalendarCorrectionId = pending?.Id ?? _state.AppliedCalendarCorrectionId, DayStartedAtUtc = start, DayEndsAtUtc = end, BaselineBound = confirmedUsed > 0 ? new(start, now, _state.BootId, false) : null };
        // The carryover goes through CorrectCarryover from a state other than ready, so it
        // restarts in clock-check for today with zero credit.
        if (confirmed.WeeklyCarryover is { } carry) confirmed = confirmed with { WeeklyCarryover = CorrectCarryover(carry with { State = "recovery-check" }, interval.Date, zone) };
        // A pending correction not yet applied still moves the extra deadline by its shift,
        // measured from its checkpoint when it has one.
        if (pending is not null && _state.AppliedCalendarCorrectionId != pending.Id)
        {
            var oldBeforeFault = pending.UsageCheckpoint ?? _state;
            var migratedExtra = oldBeforeFault.ExtraUntilUtc?.Add(pending.After - pending.Before);
            var migratedRemote = oldBeforeFault.RemoteExtra;
            if (migratedRemote?.OwnerId is not null) migratedRemote = migratedRemote with { Receipt = migratedRemote.Receipt with { ExtraUntilUtc = migratedExtra } };
            confirmed = confirmed with { ExtraUntilUtc = migratedExtra, RemoteExtra = migratedRemote };
        }
        // Spans are emptied because the confirmed baseline now covers all usage up to now.
        Commit(confirmed, now, []);
        return null;
    }
    public RemoteExtraReceipt? ExtraReceipt(string connection) => _state.RemoteExtra is { } x && x.Connection == connection ? x.Receipt : null;

    /// <summary>
    /// Extends from the running deadline, or from now if none is active, and never past 24 hours
    /// from now. For example, an extra ending 23 h 50 min from now plus 15 minutes is capped at 24
    /// hours.
    /// </summary>
    private DateTimeOffset AdditionalDeadline(int minutes, DateTimeOffset now)
    {
        var remaining = _state.ExtraUntilUtc > now ? _state.ExtraUntilUtc.Value : now;
        var cap = now.AddHours(24);
        if (remaining >= cap) return remaining;
        return remaining.AddMinutes(minutes) <= cap ? remaining.AddMinutes(minutes) : cap;
    }

    private void CommitExtra(UsageJournal candidate, DateTimeOffset now) => Commit(candidate, now);

    /// <summary>
    /// Handles a remote extra command. Replays and older revisions on the same connection return
    /// the stored receipt without saving. Otherwise a state is chosen, the deadline and owner are
    /// derived, and the new receipt is saved. The extra revision goes up only for applied or
    /// cancelled.
    /// </summary>
    public RemoteExtraReceipt ReceiveExtra(RemoteExtraCommand command, string connection, string? bootId, string? credentialId, DateTimeOffset now, bool available, bool nativeAlreadyIssued)
    {
        if (command.Revision is < 1 or > 9007199254740991L || !Guid.TryParseExact(command.Id, "D", out _)) throw new InvalidDataException("추가 시간 요청 번호가 올바르지 않습니다.");
        var known = _state.RemoteExtra;
        if (known is not null && known.Connection == connection)
        {
            // A repeated id, or a grant whose id already owns the extra, counts as a replay.
            if (command.Revision <= known.Receipt.Revision || string.Equals(command.Id, known.Receipt.Id, StringComparison.OrdinalIgnoreCase)
                || (command.Action == "grant-extra" && string.Equals(command.Id, known.OwnerId, StringComparison.OrdinalIgnoreCase)))
                return known.Receipt;
        }
        // Checks in order: recovery generation (skipped for cancel), availability, boot,
        // credential, time window (at most 5 s in the future, not expired, at most 2 minutes
        // valid), then the action shape. A cancel of an extra that is no longer running reports
        // cancelled. It also reports cancelled when this connection's active grant matches the
        // target and deadline; any other cancel reports superseded.
        var state = command.Action != "cancel-extra" && !_recoveryFence.Accepts(command.RecoveryGeneration) ? "rejected" : !available ? "unavailable"
            : bootId is null || bootId != command.BootId ? "wrong-boot"
            : credentialId is null || command.ParentCredentialId != credentialId ? "auth-required"
            : command.IssuedAt > now.AddSeconds(5) || command.ExpiresAt <= now ||
              command.ExpiresAt <= command.IssuedAt || command.ExpiresAt - command.IssuedAt > TimeSpan.FromMinutes(2) ? "expired"
            : command.Action == "grant-extra" && command.Minutes is 15 or 30 or 60 && command.TargetId is null ? (nativeAlreadyIssued ? "already-requested" : "applied")
            : command.Action == "cancel-extra" && command.Minutes == 0 && Guid.TryParseExact(command.TargetId, "D", out _) ? (!(_state.ExtraUntilUtc > now) ? "cancelled"
                : _state.RemoteExtra is { OwnerId: not null } activeRemote && activeRemote.Connection == connection && activeRemote.OwnerId == command.TargetId &&
                  activeRemote.Receipt.ActiveGrantId == command.TargetId && activeRemote.Receipt.ExtraUntilUtc == _state.ExtraUntilUtc ? "cancelled" : "superseded") : "rejected";
        var deadline = state is "applied" ? AdditionalDeadline(command.Minutes, now) : state is "cancelled" ? null : _state.ExtraUntilUtc;
        var owner = known is not null && known.Connection == connection ? known.OwnerId : null;
        // Ownership passes to an applied command. It is released on cancel or when the deadline
        // has passed, and otherwise stays with the earlier owner.
        var nextOwner = state == "applied" ? command.Id : state is "cancelled" || deadline <= now ? null : owner;
        var receipt = new RemoteExtraReceipt(command.Revision, command.Id, state, deadline > now ? deadline : null, nextOwner);
        var remote = new RemoteExtraJournal(connection, receipt, nextOwner);
        CommitExtra(_state with { ExtraUntilUtc = deadline, RemoteExtra = remote, ExtraRevision = state is "applied" or "cancelled" ? NextExtraRevision() : _state.ExtraRevision }, now);
        return receipt;
    }

    /// <summary>
    /// Receipt states accepted by ValidRemoteExtra. Every state ReceiveExtra, Grant, CancelExtra
    /// and TickCore assign is in this list.
    /// </summary>
    private static readonly string[] ExtraStates = ["applied", "cancelled", "expired", "wrong-boot", "auth-required", "unavailable", "rejected", "already-requested", "ended", "superseded"];

    /// <summary>
    /// Minutes holds seven entries, Monday first, with null for a disabled day.
    /// </summary>
    private sealed record CarryoverCorrectionPolicy(string? Epoch, string Signature, string Boundary, int?[] Minutes);

    private sealed class UsageLineageException : Exception;
}
