using System;
using System.IO;
using System.Linq;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Core.Scheduling;

public readonly record struct LogicalDayInterval(DateTime Date, DateTimeOffset Start, DateTimeOffset End)
{
    public static LogicalDayInterval Resolve(DateTimeOffset instant, TimeZoneInfo zone, string boundary)
    {
        // The boundary becomes minutes after local midnight, e.g. 05:30 → 330.
        ScheduleRule.TryTime(boundary, out var time);
        return Resolve(instant, zone, time.Hour * 60 + time.Minute);
    }

    public static LogicalDayInterval Resolve(DateTimeOffset instant, TimeZoneInfo zone, int boundaryMinutes)
    {
        // Every normal, skipped, or repeated clock time maps through one explicit DST rule:
        // skipped boundaries advance minutely to the first valid instant, and repeated
        // boundaries use the earliest UTC occurrence. Containment then excludes the later
        // duplicate overlap at each boundary, including fall-back trips.
        var date = TimeZoneInfo.ConvertTime(instant, zone).Date;
        var start = ToInstant(date.AddMinutes(boundaryMinutes), zone);
        // With boundary 05:00 and local 02:00, today's start is later than the instant, so the
        // interval belongs to the previous day.
        while (instant < start)
        {
            date = date.AddDays(-1);
            start = ToInstant(date.AddMinutes(boundaryMinutes), zone);
        }
        var end = ToInstant(date.AddDays(1).AddMinutes(boundaryMinutes), zone);
        // After both loops, start <= instant < end holds.
        while (instant >= end)
        {
            date = date.AddDays(1);
            start = end;
            end = ToInstant(date.AddDays(1).AddMinutes(boundaryMinutes), zone);
        }
        return new(date, start, end);
    }

    public static DateTimeOffset ToInstant(DateTime local, TimeZoneInfo zone)
    {
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        // Up to 2,880 one-minute steps (two days) to leave a skipped DST range.
        for (var i = 0; zone.IsInvalidTime(local) && i < 2880; i++) local = local.AddMinutes(1);
        if (zone.IsInvalidTime(local)) throw new InvalidDataException("Invalid calendar boundary.");
        if (zone.IsAmbiguousTime(local))
            return new DateTimeOffset(local, zone.GetAmbiguousTimeOffsets(local).Max()).ToUniversalTime();
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
    }
}
