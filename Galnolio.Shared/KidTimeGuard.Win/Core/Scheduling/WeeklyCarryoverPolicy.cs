/*
 * Reads a draft's weekly carryover settings, finds the start of a carryover week, validates reset
 * day and epoch, and hashes the settings that affect time accounting.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Core.Scheduling;

public static class WeeklyCarryoverPolicy
{
    public static bool IsEnabled(SettingsDraft draft) => draft.WeeklyCarryover?.Enabled == true;
    public static int ResetWeekday(SettingsDraft draft) => draft.WeeklyCarryover?.ResetWeekday ?? 0;

    /// <summary>
    /// Maps DayOfWeek to Monday=0..Sunday=6 and steps back to the latest reset day; Wednesday with
    /// reset 4 goes back (2-4+7)%7=5 days to Friday.
    /// </summary>
    public static DateTime WeekStart(DateTime logicalDay, int resetWeekday)
        => logicalDay.Date.AddDays(-(((((int)logicalDay.DayOfWeek + 6) % 7) - resetWeekday + 7) % 7));

    public static string? Validate(SettingsDraft draft)
    {
        if (draft.WeeklyCarryover is { ResetWeekday: < 0 or > 6 })
            return "이월 시간 초기화 요일을 월요일부터 일요일 중 선택해 주세요.";
        // The epoch is optional but, if set, must be a non-empty hyphenated GUID.
        return draft.AccountingEpoch is null || (Guid.TryParseExact(draft.AccountingEpoch, "D", out var epoch) && epoch != Guid.Empty)
            ? null
            : "사용 시간 정책의 승인 기록이 올바르지 않습니다.";
    }

    public static string AccountingSignature(SettingsDraft draft)
    {
        var monday = new DateTime(2024, 1, 1);
        // Seven weekday allowances, with '-' when disabled, so changing any limit alters the
        // signature.
        var days = string.Join(",", Enumerable.Range(0, 7).Select(i =>
        {
            var allowance = DailyAllowancePolicy.Resolve(draft, monday.AddDays(i));
            return allowance.Enabled ? allowance.Minutes.ToString(CultureInfo.InvariantCulture) : "-";
        }));
        var payload = $"{draft.DayBoundary}|{IsEnabled(draft)}|{ResetWeekday(draft)}|{days}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }
}
