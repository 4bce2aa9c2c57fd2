/*
 * Holds the settings records for time limits: weekly schedule windows that either allow use only
 * inside them or block use inside them, daily minute allowances with an optional cutoff, and
 * per-date exceptions that allow or block a whole day. Times are kept as "HH:mm" text and dates as
 * "yyyy-MM-dd" text, parsed with the invariant culture by TryTime and TryDate. Label properties
 * exist only for display and are left out of JSON. DateException.Validate returns a Korean error
 * message, or null when the list is acceptable.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace KidTimeGuard.Win.Models;

public sealed record ScheduleRule
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public ScheduleDays Days { get; init; }
    public string StartTime { get; init; } = "";
    public string EndTime { get; init; } = "";
    public ScheduleMode Mode { get; init; }
    public bool Enabled { get; init; } = true;

    [JsonIgnore]
    public string ModeLabel => Mode == ScheduleMode.AllowOnly ? "이 시간에만 허용" : "이 시간에는 차단";

    [JsonIgnore]
    public string DaysLabel => FormatDays(Days);

    public static bool TryTime(string value, out TimeOnly result) =>
        TimeOnly.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);

    public static string FormatDays(ScheduleDays days)
    {
        // The named presets are checked first, so only an exact match gets a single word. Mixed
        // sets list each set day.
        if (days == ScheduleDays.EveryDay) return "매일";
        if (days == ScheduleDays.Weekdays) return "평일";
        if (days == ScheduleDays.Weekend) return "주말";
        // Index i matches flag bit 1 << i, so bit 0 is Monday and bit 6 is Sunday.
        string[] names = ["월", "화", "수", "목", "금", "토", "일"];
        return string.Join(" · ", Enumerable.Range(0, 7)
            .Where(day => (days & (ScheduleDays)(1 << day)) != 0)
            .Select(day => names[day]));
    }

    public static string DescribeTime(string startText, string endText, string boundaryText)
    {
        // A minute count of 1440 or more means the next day, and 2880 or more means the day after
        // that.
        static string Prefix(int minute) => (minute / 1440) switch
        {
            1 => "다음날 ",
            2 => "다다음날 ",
            _ => ""
        };
        // If any of the three texts fails to parse, the raw range is shown with no day prefixes.
        if (!TryTime(startText, out TimeOnly start) ||
            !TryTime(endText, out TimeOnly end) ||
            !TryTime(boundaryText, out TimeOnly boundary))
            return $"{startText} – {endText}";
        int startMinute = start.Hour * 60 + start.Minute;
        int endMinute = end.Hour * 60 + end.Minute;
        int boundaryMinute = boundary.Hour * 60 + boundary.Minute;
        // Start is moved into the 24-hour window that begins at the boundary, and end is placed
        // after start, wrapping past midnight. With boundary 05:00 (300), start 23:00 (1380) and
        // end 01:00 (60), start stays at 1380 and end becomes 1380 + 120 = 1500, so only the end
        // gets a next-day prefix.
        int displayStartMinute = boundaryMinute +
                                 (startMinute - boundaryMinute + 1440) % 1440;
        int displayEndMinute = displayStartMinute +
                               (endMinute - startMinute + 1440) % 1440;
        return $"{Prefix(displayStartMinute)}{startText} – " +
               $"{Prefix(displayEndMinute)}{endText}";
    }
}

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DailyAllowanceRule
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public ScheduleDays Days { get; init; }
    public int Minutes { get; init; } = 120;
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// A null cutoff is left out of written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CutoffTime { get; init; }

    [JsonIgnore]
    public string DaysLabel => ScheduleRule.FormatDays(Days);
}

public sealed record DateException
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Date { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Allow { get; init; }
    public bool Enabled { get; init; } = true;

    [JsonIgnore]
    public string ModeLabel => Allow ? "이 날짜 전체 허용" : "이 날짜 전체 차단";

    public static bool TryDate(string text, out DateOnly date) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);

    public static string? Validate(IEnumerable<DateException>? values)
    {
        if (values is null) return "날짜 예외 목록이 없습니다.";
        var items = values.ToArray();
        if (items.Length > 128)
            return "날짜 예외는 최대 128개까지 등록할 수 있습니다.";
        // One bad item rejects the whole list. Name length counts UTF-16 chars.
        if (items.Any(item => item is null ||
                              item.Id == Guid.Empty ||
                              !TryDate(item.Date, out DateOnly date) ||
                              date.Year is < 2000 or > 2099 ||
                              string.IsNullOrWhiteSpace(item.Name) ||
                              item.Name.Length > 60))
            return "날짜 예외의 날짜(2000~2099년)와 이름(1~60자)을 확인해 주세요.";
        // Dates can be compared as text because TryDate accepts only the exact format, so equal
        // dates have equal strings.
        if (items.Select(item => item.Id).Distinct().Count() != items.Length ||
            items.Select(item => item.Date).Distinct().Count() != items.Length)
            return "한 날짜에는 예외를 하나만 등록할 수 있습니다. 기존 예외를 수정해 주세요.";
        return null;
    }
}

public sealed record SettingsChange(long Revision, DateTimeOffset OccurredAt, string Summary);
