using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Models;
using KidTimeGuard.Win.Storage;

namespace Galnolio.Shared;

/// <summary>
/// Portable schedule-only subset of the settings draft. It carries a
/// one-based format version, schedule rules, date exceptions, timing values,
/// the shortcut key, and optional daily limits and weekly carryover.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ScheduleProfile(
    int Format,
    bool UseSchedule,
    string DayBoundary,
    ScheduleRule[] Schedules,
    DateException[] DateExceptions,
    int WarningSeconds,
    int BootGraceSeconds,
    int ActivationGraceSeconds,
    string ShortcutKey)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DailyAllowanceRule[]? DailyLimits { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WeeklyCarryoverOptions? WeeklyCarryover { get; init; }

    /// <summary>
    /// Format follows the optional parts: weekly carryover gives 3, otherwise daily limits give 2,
    /// otherwise 1.
    /// </summary>
    public static ScheduleProfile From(SettingsDraft draft) => new(
        draft.WeeklyCarryover is null ? draft.DailyLimits is null ? 1 : 2 : 3,
        draft.UseSchedule, draft.DayBoundary, draft.Schedules.ToArray(),
        draft.DateExceptions.ToArray(), draft.WarningSeconds,
        draft.BootGraceSeconds, draft.ActivationGraceSeconds,
        draft.ShortcutKey)
    { DailyLimits = draft.DailyLimits?.ToArray(),
      WeeklyCarryover = draft.WeeklyCarryover };

    public static string Export(SettingsDraft draft) =>
        JsonSerializer.Serialize(From(draft), new JsonSerializerOptions
        { WriteIndented = true });

    /// <summary>
    /// Applies an untrusted schedule-only profile over the current draft.
    /// Unknown JSON members and oversized input are rejected before merge.
    /// Format 2, or format 3 with daily limits, replaces the daily limits and
    /// turns daily limits off; format 3 also replaces the weekly carryover.
    /// </summary>
    public static SettingsDraft Import(string json, SettingsDraft current)
    {
        // Size is counted in UTF-8 bytes before parsing, so non-ASCII text counts more than one
        // byte per character.
        if (Encoding.UTF8.GetByteCount(json) > 65_536)
            throw new InvalidDataException("설정 파일은 64KB 이하여야 합니다.");
        var value = JsonSerializer.Deserialize<ScheduleProfile>(json)
            ?? throw new InvalidDataException("설정 파일이 비어 있습니다.");
        // Format 1 must omit daily limits and format 2 must include them; only format 3 may, and
        // must, carry weekly carryover. Explicit JSON nulls for the arrays are rejected too.
        bool validShape =
            value.Format is >= 1 and <= 3 &&
            !(value.Format < 3 && (value.Format == 1 != (value.DailyLimits is null)
                || value.WeeklyCarryover is not null)) &&
            !((value.Format == 3 && value.WeeklyCarryover is null) ||
                value.Schedules is null || value.DateExceptions is null);
        if (!validShape) throw new InvalidDataException("지원하지 않는 내보내기 형식입니다.");

        // A JSON round trip copies the current draft, so a failed import leaves it untouched.
        var next = JsonSerializer.Deserialize<SettingsDraft>(
            JsonSerializer.Serialize(current))!;
        next.UseSchedule = value.UseSchedule;
        next.DayBoundary = value.DayBoundary;
        next.Schedules = new(value.Schedules);
        next.DateExceptions = new(value.DateExceptions);
        next.WarningSeconds = value.WarningSeconds;
        next.BootGraceSeconds = value.BootGraceSeconds;
        next.ActivationGraceSeconds = value.ActivationGraceSeconds;
        next.ShortcutKey = value.ShortcutKey;
        // Format 3 without daily limits keeps the current limits.
        if (value.Format == 2 || (value.Format == 3 && value.DailyLimits is not null))
        {
            next.DailyLimits = new(value.DailyLimits!);
            next.DailyLimitEnabled = false;
        }
        if (value.Format == 3) next.WeeklyCarryover = value.WeeklyCarryover;
        // Schema version and validation run on the merged draft, because imported values combine
        // with the kept settings.
        next.SchemaVersion = SettingsFeaturePolicy.ForSave(next, 0);
        string? error = DraftStore.Validate(next);
        if (error is not null) throw new InvalidDataException(error);
        return next;
    }
}
