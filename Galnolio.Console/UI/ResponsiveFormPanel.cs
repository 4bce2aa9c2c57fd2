/*
 * Lays out visible children in rows of one or two equal-width columns, and uses two only when the
 * width fits two minimum columns plus one gap. Measure picks the column count, stores it, and
 * sizes each child at column width with unbounded height. Arrange reuses that stored count and
 * gives each row the tallest desired height in it. Collapsed children take no cell.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace KidTimeGuard.Win.UI;

/// <summary>Arranges each dialog field as one or two clean columns without fixed pixel rows.</summary>
public sealed class ResponsiveFormPanel : Panel
{
    /// <summary>
    /// Both properties reject non-finite values. The width must be positive while the gap may be
    /// zero, and changing either one runs measure again.
    /// </summary>
    public static readonly DependencyProperty MinimumColumnWidthProperty =
        DependencyProperty.Register(nameof(MinimumColumnWidth), typeof(double), typeof(ResponsiveFormPanel),
            new FrameworkPropertyMetadata(160d, FrameworkPropertyMetadataOptions.AffectsMeasure),
            value => value is double width && double.IsFinite(width) && width > 0);
    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(ResponsiveFormPanel),
            new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.AffectsMeasure),
            value => value is double gap && double.IsFinite(gap) && gap >= 0);

    public double MinimumColumnWidth { get => (double)GetValue(MinimumColumnWidthProperty); set => SetValue(MinimumColumnWidthProperty, value); }
    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }
    private UIElement[] VisibleChildren => InternalChildren.Cast<UIElement>().Where(child => child.Visibility != Visibility.Collapsed).ToArray();
    private int _measuredColumns = 1;
    /// <summary>
    /// With the defaults 160 and 14, any width of 334 or more gives two columns, so a width of 400
    /// yields two and 300 yields one.
    /// </summary>
    private int Columns(double width) => width >= MinimumColumnWidth * 2 + Gap ? 2 : 1;

    protected override Size MeasureOverride(Size availableSize)
    {
        UIElement[] visible = VisibleChildren;
        // Under unbounded width the panel asks for exactly the two-column threshold, so it lays
        // out two columns of minimum width.
        double width = double.IsFinite(availableSize.Width) ? Math.Max(0, availableSize.Width) : MinimumColumnWidth * 2 + Gap;
        int columns = _measuredColumns = Columns(width);
        // Gaps between columns are taken out before splitting, e.g. 400 wide with gap 14 gives
        // (400 - 14) / 2 = 193 per column.
        double column = Math.Max(0, (width - Gap * (columns - 1)) / columns);
        double height = 0;
        for (int index = 0; index < visible.Length; index += columns)
        {
            double rowHeight = 0;
            for (int offset = 0; offset < columns && index + offset < visible.Length; offset++)
            {
                UIElement child = visible[index + offset];
                child.Measure(new Size(column, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }
            // Gaps sit only between rows, so five children in two columns give three rows and two
            // gaps.
            if (index > 0) height += Gap;
            height += rowHeight;
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        UIElement[] visible = VisibleChildren;
        int columns = _measuredColumns;
        double column = Math.Max(0, (finalSize.Width - Gap * (columns - 1)) / columns);
        double top = 0;
        for (int index = 0; index < visible.Length; index += columns)
        {
            // This slice is never empty, because index stays below the visible count.
            double rowHeight = visible.Skip(index).Take(columns).Max(child => child.DesiredSize.Height);
            for (int offset = 0; offset < columns && index + offset < visible.Length; offset++)
                visible[index + offset].Arrange(new Rect(offset * (column + Gap), top, column, rowHeight));
            top += rowHeight + Gap;
        }
        return finalSize;
    }
}
