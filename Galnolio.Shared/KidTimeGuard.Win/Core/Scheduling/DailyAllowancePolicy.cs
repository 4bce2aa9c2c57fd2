/*
 * Works out which daily time allowance applies, checks daily-limit rules and merges them into the
 * weekly schedule plan. A draft is in one of two modes. If `DailyLimits` is null, only the single
 * `DailyLimitEnabled`/`DailyLimitMinutes` pair is used. Otherwise that list of weekday rules
 * replaces the pair, and the legacy flag must be off. `Resolve` and `ResolveUnknown` both choose
 * the smallest minutes among the enabled rules that apply. `Compile` runs `Validate` first, then
 * turns each rule's cutoff time into a blacklist window.
 */
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Core.Scheduling;
/// <summary>The daily allowance in effect for a logical day.</summary>
public readonly record struct DailyAllowanceSelection(bool Enabled, int Minutes);

/// <summary>Deterministic resolution for the single legacy daily limit and weekday limit rules.</summary>
public static class DailyAllowancePolicy
{
    public static string? AccountingSignature(SettingsDraft draft) => WeeklyCarryoverPolicy.AccountingSignature(draft);
    public static bool HasConfiguredLimit(SettingsDraft draft)
    {
        // Once a rule list exists, the legacy flag is ignored here and null entries are skipped;
        // an empty list means no limit is configured.
        return draft.DailyLimits is not null
            ? draft.DailyLimits.Any(rule => rule is not null && rule.Enabled)
            : draft.DailyLimitEnabled;
    }
    public static DailyAllowanceSelection Resolve(SettingsDraft draft, DateTime logicalDay)
    {
        if (draft.DailyLimits is null)
            return new DailyAllowanceSelection(draft.DailyLimitEnabled, draft.DailyLimitMinutes);
        // .NET DayOfWeek.Sunday is zero; the canonical policy bit is Monday.
        var day = ((int)logicalDay.DayOfWeek + 6) % 7;
        var matches = draft.DailyLimits
            .Where(rule => rule is not null && rule.Enabled && (rule.Days & (ScheduleDays)(1 << day)) != 0)
            .ToArray();
        // Overlapping rules resolve to the strictest one: rules of 90 and 60 minutes that both
        // cover Tuesday give 60. With no match, Enabled is false and the legacy minutes value is
        // carried along unused.
        return matches.Length > 0
            ? new DailyAllowanceSelection(true, matches.Min(rule => rule.Minutes))
            : new DailyAllowanceSelection(false, draft.DailyLimitMinutes);
    }

    /// <summary>Uses the strictest enabled daily limit when the logical day cannot be verified.</summary>
    public static DailyAllowanceSelection ResolveUnknown(SettingsDraft draft)
    {
        if (draft.DailyLimits is null)
            return new DailyAllowanceSelection(draft.DailyLimitEnabled, draft.DailyLimitMinutes);
        // Unlike `Resolve`, this ignores `Days`, so a 30-minute Saturday-only rule still wins over
        // a 120-minute weekday rule.
        var enabled = draft.DailyLimits.Where(rule => rule is not null && rule.Enabled).ToArray();
        return enabled.Length > 0
            ? new DailyAllowanceSelection(true, enabled.Min(rule => rule.Minutes))
            : new DailyAllowanceSelection(false, draft.DailyLimitMinutes);
    }

    public static string? Validate(SettingsDraft draft)
    {
        if (draft.DailyLimits is null) return null;
        // Having both modes active is rejected, so the legacy limit must be turned off before a
        // rule list is accepted.
        if (draft.DailyLimitEnabled)
            return "기존 하루 한도와 요일별 한도를 함께 사용할 수 없습니다. 기존 한도를 일정으로 옮긴 뒤 저장해 주세요.";
        if (draft.DailyLimits.Count > 32)
            return "하루 한도 일정은 최대 32개까지 등록할 수 있습니다.";
        // Schedule ids seed the set, so a daily-limit id may not repeat a weekly schedule id;
        // `Compile` reuses these ids for the generated schedule rules.
        var identities = draft.Schedules?.Where(rule => rule is not null).Select(rule => rule.Id) ?? [];
        var seen = new HashSet<Guid>(identities);
        foreach (var rule in draft.DailyLimits)
        {
            if (rule is null) return "비어 있는 하루 한도 일정이 있습니다.";
            if (rule.Id == Guid.Empty || !seen.Add(rule.Id))
                return "하루 한도 일정의 식별자가 비어 있거나 다른 주간 일정과 중복되었습니다.";
            if (string.IsNullOrWhiteSpace(rule.Name) || rule.Name.Length > 60)
                return "하루 한도 일정 이름을 1~60자로 입력해 주세요.";
            // Days must contain at least one bit, and only bits inside `ScheduleDays.All`.
            if (rule.Days == ScheduleDays.None || (rule.Days & ~ScheduleDays.All) != 0)
                return "하루 한도를 적용할 요일을 하나 이상 선택해 주세요.";
            // 1440 is the number of minutes in a day.
            if (rule.Minutes is < 1 or > 1440) return "하루 사용 한도는 1~1,440분으로 입력해 주세요.";
            // A cutoff equal to the day boundary would make `Compile` emit a window that starts
            // and ends at the same time.
            if (rule.CutoffTime is not null
                && (!ScheduleRule.TryTime(rule.CutoffTime, out _) || rule.CutoffTime == draft.DayBoundary))
                return "하루 마감 시각은 00:00~23:59로 입력하고 하루 시작 시각과 다르게 설정해 주세요.";
        }
        return null;
    }

    public static WeeklySchedulePlan Compile(SettingsDraft draft)
    {
        // Daily-limit errors are reported before schedule errors, and `draft.Schedules` is only
        // used after `ScheduleValidator` has accepted it.
        if (Validate(draft) is { } validationError) return WeeklySchedulePlan.Invalid(validationError);
        if (ScheduleValidator.Validate(draft.Schedules) is { } error) return WeeklySchedulePlan.Invalid(error);
        // A copy is taken, so the appended cutoff rules never change `draft.Schedules`.
        var rules = draft.Schedules.ToList();
        // Each rule with a cutoff becomes a blacklist window from the cutoff to the day boundary
        // on the same days. For example, cutoff 21:00 with boundary 06:00 blocks 21:00–06:00.
        // Disabled rules are added too, but stay disabled.
        if (draft.DailyLimits is not null)
            rules.AddRange(draft.DailyLimits.Where(rule => rule.CutoffTime is not null).Select(
                rule => new ScheduleRule
                {
                    Id = rule.Id,
                    Name = rule.Name,
                    Days = rule.Days,
                    StartTime = rule.CutoffTime,
                    EndTime = draft.DayBoundary,
                    Mode = ScheduleMode.Blacklist,
                    Enabled = rule.Enabled
                }));
        var useSchedule = draft.UseSchedule;
        // When a limit is configured but no rule is enabled and no date exception is enabled (a
        // null list counts as none), scheduling is switched off even if the draft asks for it.
        if (HasConfiguredLimit(draft)
            && !rules.Any(rule => rule.Enabled)
            && draft.DateExceptions?.Any(item => item.Enabled) != true)
            useSchedule = false;
        return WeeklySchedulePlan.CreateCompiled(
            useSchedule,
            rules,
            draft.WarningSeconds,
            draft.DayBoundary,
            draft.DateExceptions);
    }
}
