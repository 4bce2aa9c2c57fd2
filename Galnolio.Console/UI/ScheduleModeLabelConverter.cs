/*
 * Shows a schedule mode as a fixed Korean label for one-way binding. Only ScheduleMode.Block gets
 * the block label, and every other value, including null, gets the allow-only label.
 */
using System.Globalization;
using System.Windows.Data;

using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.UI;

public sealed class ScheduleModeLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is ScheduleMode mode && mode == ScheduleMode.Block ? "이 시간에는 차단" : "이 시간에만 허용";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
