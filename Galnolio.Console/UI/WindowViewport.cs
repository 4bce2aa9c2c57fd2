/*
 * Sizes a window to the primary work area less a 24-pixel margin and keeps it inside that area
 * once loaded.
 */
using System.Windows;

namespace KidTimeGuard.Win.UI;

/// <summary>Keeps a window inside the monitor's work area, as MainWindow.FitToWorkArea does for the main window.</summary>
internal static class WindowViewport
{
    /// <summary>
    /// Example: a 1920×1040 work area gives 1896×1016; very small areas still give at least 1.
    /// </summary>
    internal static Size Available(Rect workArea) => new(Math.Max(1, workArea.Width - 24), Math.Max(1, workArea.Height - 24));

    internal static void Attach(Window window)
    {
        var area = SystemParameters.WorkArea;
        var available = Available(area);
        window.MaxWidth = available.Width;
        window.MaxHeight = available.Height;
        // Lowered so that no minimum exceeds the maximum just set.
        window.MinWidth = Math.Min(window.MinWidth, available.Width);
        window.MinHeight = Math.Min(window.MinHeight, available.Height);
        window.Loaded += (_, _) =>
        {
            // Pulls the window back so its right and bottom edges fit; Left and Top win when the
            // window is larger than the area.
            window.Left = Math.Max(area.Left, Math.Min(window.Left, area.Right - window.ActualWidth));
            window.Top = Math.Max(area.Top, Math.Min(window.Top, area.Bottom - window.ActualHeight));
        };
    }
}
