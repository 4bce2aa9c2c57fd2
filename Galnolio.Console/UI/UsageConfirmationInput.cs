/*
 * Parses separate minute and second fields into a total number of seconds, capped at seven days.
 */
using System.Globalization;

namespace KidTimeGuard.Win.UI;

internal static class UsageConfirmationInput {
    internal const long MaximumSeconds = 7L * 24 * 60 * 60;

    internal static bool TryParse(string? minutesText, string? secondsText,
        out long seconds, out string error) {
        seconds = 0;
        // Set in advance so that every failed return carries this message; it is cleared only on
        // success.
        error = "분과 초를 모두 숫자로 입력해 주세요. 초는 0~59이며, 합계는 최대 7일(10,080분)입니다.";
        // After outer whitespace is trimmed, NumberStyles.None accepts digits only, so signs,
        // separators and inner spaces fail, and so does null.
        if (!long.TryParse(minutesText?.Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var minutes) ||
            !long.TryParse(secondsText?.Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out var extraSeconds) ||
            minutes is < 0 or > 7 * 24 * 60 || extraSeconds is < 0 or > 59) {
            return false;
        }
        seconds = minutes * 60 + extraSeconds;
        // The per-field limits still allow 10,080 minutes plus 59 seconds, which is 604,859
        // seconds; that exceeds 604,800 and is rejected here.
        if (seconds > MaximumSeconds) {
            seconds = 0;
            return false;
        }
        error = "";
        return true;
    }
}
