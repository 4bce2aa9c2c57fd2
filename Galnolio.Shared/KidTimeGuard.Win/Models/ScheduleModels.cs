/*
 * Holds the schedule mode, the day flags and a timestamped activity event. The enums use aliases
 * that share their base members' values.
 */
using System.Text.Json.Serialization;

namespace KidTimeGuard.Win.Models;

[JsonConverter(typeof(JsonStringEnumConverter<ScheduleMode>))]
public enum ScheduleMode
{
    Whitelist, Blacklist,
    /// <summary>
    /// These aliases share their base member's value and carry its JSON name.
    /// </summary>
    [JsonStringEnumMemberName("Whitelist")] Allow = Whitelist,
    [JsonStringEnumMemberName("Whitelist")] AllowOnly = Whitelist,
    [JsonStringEnumMemberName("Blacklist")] Block = Blacklist
}

/// <summary>
/// Each day is one bit, so days combine with |. For example, Weekend = 32 | 64 = 96 and EveryDay =
/// 127.
/// </summary>
[Flags]
public enum ScheduleDays
{
    None = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 4,
    Thursday = 8,
    Friday = 16,
    Saturday = 32,
    Sunday = 64,
    EveryDay = Monday | Tuesday | Wednesday | Thursday | Friday | Saturday | Sunday,
    Mon = Monday, Tue = Tuesday, Wed = Wednesday, Thu = Thursday, Fri = Friday, Sat = Saturday, Sun = Sunday,
    All = EveryDay, Weekdays = Monday | Tuesday | Wednesday | Thursday | Friday, Weekend = Saturday | Sunday
}

public sealed record ActivityEvent(DateTimeOffset OccurredAt, string EventName);
