/*
 * Builds, in code, one window for either maintenance or service-task mode and exposes its
 * controls, so callers can set the message, add buttons to Actions and switch states. The
 * maintenance flag picks the heading and first message, hides the progress bar and enables Done at
 * once. In the other mode the bar shows and Done starts disabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KidTimeGuard.Win.Services;

namespace KidTimeGuard.Win.UI;

/// <summary>유지 관리·관리자 작업 창을 InstallerWizard.CreateView처럼 코드로 만든다.</summary>
internal sealed class MaintenanceLayout
{
    public Window Window { get; }
    public TextBlock Message { get; }
    public WrapPanel Actions { get; } = new();
    /// <summary>
    /// Starts disabled, with the hint below it empty; callers enable the button and fill the hint.
    /// </summary>
    public Button OpenSettings { get; } = new() { Name = "MaintenanceOpenSettings", Content = "시간표·설정 열기", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 8) };
    public TextBlock SettingsHint { get; } = InstallerWizard.Text("", 12);
    public ProgressBar Progress { get; } = new() { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 0, 0, 16) };
    /// <summary>
    /// Stays collapsed until a caller has an error to offer for copying.
    /// </summary>
    public Button CopyError { get; } = new() { Name = "MaintenanceCopyError", Content = "오류 내용 복사", Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 8, 0) };
    public Button Done { get; }

    public MaintenanceLayout(Application app, bool maintenance, Rect workArea)
    {
        Message = InstallerWizard.Text(maintenance ? "서비스 상태를 확인하고 있습니다…" : "부모 인증을 준비하고 있습니다…", 14);
        Message.Name = "MaintenanceMessage";
        Progress.Visibility = maintenance ? Visibility.Collapsed : Visibility.Visible;
        Done = new Button { Name = "MaintenanceDone", Content = "닫기", IsEnabled = maintenance, Style = (Style)app.FindResource("PrimaryButton") };
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(InstallerWizard.Text("Windows Galnolio", 26));
        panel.Children.Add(InstallerWizard.Text(maintenance ? "업데이트·복구·유지 관리" : "관리 서비스 작업", 18));
        panel.Children.Add(Message);
        panel.Children.Add(Progress);
        panel.Children.Add(Actions);
        panel.Children.Add(OpenSettings);
        panel.Children.Add(SettingsHint);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(CopyError);
        buttons.Children.Add(Done);
        panel.Children.Add(buttons);
        // Width is 600 or the usable work area, whichever is smaller; for a 500-pixel-wide work
        // area, Available gives 476. Height follows the content up to the cap set by Attach, and
        // the ScrollViewer lets taller content scroll.
        Window = new Window
        {
            Title = "Windows Galnolio · 유지 관리",
            Width = Math.Min(600, WindowViewport.Available(workArea).Width),
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/AppIcon.ico")),
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, Malgun Gothic"),
            FontSize = 13,
            UseLayoutRounding = true,
            Background = (Brush)app.FindResource("WindowSurface"),
            Foreground = (Brush)app.FindResource("Ink"),
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        // Display mode aligns glyphs to pixels for sharper small text.
        TextOptions.SetTextFormattingMode(Window, TextFormattingMode.Display);
        WindowViewport.Attach(Window);
    }
}
