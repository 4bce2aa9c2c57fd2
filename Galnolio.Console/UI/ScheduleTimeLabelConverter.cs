/*
 * Builds a time description for a multi-binding by passing start, end and day-boundary strings to
 * ScheduleRule.DescribeTime. It needs exactly three string values. Any other count or type shows
 * an empty string, and ConvertBack is not supported.
 */
using System.Globalization;
using System.Windows.Data;

using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.UI;

public sealed class ScheduleTimeLabelConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        return values.Length == 3 && values[0] is string start && values[1] is string end && values[2] is string boundary
            ? ScheduleRule.DescribeTime(start, end, boundary)
            : "";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
