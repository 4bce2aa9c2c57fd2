/*
 * Formats times from the management service for display. It prefers the service's own labels and
 * time zone, and falls back to Windows local time marked with a suffix. Format and Current depend
 * on TryServiceZone to resolve the service's zone id.
 */
using System.Globalization;

using Galnolio.Shared;

namespace KidTimeGuard.Win.UI;

internal static class ServiceTimePresentation
{
    internal static string CheckedAt(ChildTimeInfo info)
    {
        // A label of 1 to 600 characters that is not all whitespace is shown as given. Otherwise
        // CheckedAtUtc is shown in local time with the Windows suffix.
        return info.CheckedAtLabel switch
        {
            { Length: > 0 and <= 600 } value
                when !string.IsNullOrWhiteSpace(value) => value,
            _ => info.CheckedAtUtc.ToLocalTime().ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture) + " (Windows 시간대)"
        };
    }

    internal static string Format(DateTimeOffset? value, ControlTimeContext context, string format = "MM.dd HH:mm:ss")
    {
        if (value is null) return "시각 확인 필요";
        // When the zone id resolves, the time is shown in that zone with no suffix. Otherwise it
        // is shown in local time with the Windows suffix.
        return TryServiceZone(context, out var zone)
            ? TimeZoneInfo.ConvertTime(value.Value, zone).ToString(format, CultureInfo.InvariantCulture)
            : value.Value.ToLocalTime().ToString(format, CultureInfo.InvariantCulture) + " (Windows 시간대)";
    }

    internal static string Current(ControlTimeContext context)
    {
        // Until the calendar is ready, a waiting warning is shown instead of any time.
        if (!context.CalendarReady)
        {
            return "서비스 시간·사용 기록 확인 대기 · PC 상태의 경고를 확인하세요.";
        }
        var local = context.LocalTimeLabel is { Length: > 0 and <= 80 }
            ? context.LocalTimeLabel
            : Format(context.UtcNow, context, "yyyy-MM-dd HH:mm:ss");
        var zone = context.TimeZoneId is { Length: > 0 and <= 512 }
            ? $" · {context.TimeZoneId}"
            : "";
        return $"관리 서비스 확인 시각: {local}{zone}";
    }

    private static bool TryServiceZone(ControlTimeContext context, out TimeZoneInfo zone)
    {
        zone = null!;
        // A null context, or an id that is empty or longer than 512 characters, returns false and
        // leaves zone null.
        if (context?.TimeZoneId is not { Length: > 0 and <= 512 } id)
        {
            return false;
        }
        try
        {
            zone = TimeZoneInfo.FindSystemTimeZoneById(id);
            return true;
        }
        catch (Exception exception) when (
            exception is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
