/*
 * Shows a ScheduleDays value as its text label by calling ScheduleRule.FormatDays. Any other
 * value, including null, shows an empty string, and ConvertBack is not supported.
 */
using System.Globalization;
using System.Windows.Data;

using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.UI;

public sealed class ScheduleDaysLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is ScheduleDays days ? ScheduleRule.FormatDays(days) : "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
