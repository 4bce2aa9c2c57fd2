/*
 * Dialog that takes a parent password and sends it off the UI thread to
 * MaintenanceAuthorization.AuthenticateAsync for one named action and optional source data. On
 * success it exposes the returned Authorization and closes with DialogResult true. While a request
 * is pending, the submit button is disabled and the window refuses to close; failures show their
 * message and clear the password.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Bralazo.Runtime;
using KidTimeGuard.Win.Services;
namespace KidTimeGuard.Win.UI;

/// <summary>관리자 작업 전 부모 비밀번호를 확인하고 그 작업 한 번의 승인을 받는다. AuthWindow와 같은 흐름이다.</summary>
internal sealed class MaintenanceAuthWindow : Window
{
    private readonly string _action;
    private readonly string? _sourceData;
    private readonly PasswordBox _password = new() { Name = "MaintenancePassword", MaxLength = 1024, Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBlock _error = InstallerWizard.Text("", 13);
    private readonly Button _submit = new() { Content = "인증하고 계속", IsDefault = true, Style = (Style)Application.Current.FindResource("PrimaryButton") };
    /// <summary>
    /// True while an authentication call is pending; it blocks repeat submits and window closing.
    /// </summary>
    private bool _busy;

    public MaintenanceAuthorization? Authorization { get; private set; }

    internal MaintenanceAuthWindow(string action, string? sourceData, ThemeController theme, Window? owner = null)
    {
        _action = action; _sourceData = sourceData;
        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(InstallerWizard.Text("변경 전 부모 인증", 20));
        panel.Children.Add(InstallerWizard.Text(MaintenanceAuthorization.Label(action)
            + " 작업을 승인합니다. 이 승인은 2분 안에 해당 작업에 한 번만 사용할 수 있습니다.", 13));
        panel.Children.Add(InstallerWizard.Text("부모 비밀번호", 13));
        panel.Children.Add(_password);
        _error.Foreground = Brushes.Firebrick;
        panel.Children.Add(_error);
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(new Button { Content = "취소", IsCancel = true, Margin = new Thickness(0, 0, 8, 0) });
        buttons.Children.Add(_submit);
        panel.Children.Add(buttons);
        Title = "Windows Galnolio · 부모 인증";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // An owned dialog stays off the taskbar and centers on its owner.
        ShowInTaskbar = owner is null;
        Background = (Brush)Application.Current.FindResource("WindowSurface");
        Foreground = (Brush)Application.Current.FindResource("Ink");
        Content = panel;
        if (owner is not null) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowViewport.Attach(this);
        // The frame is themed once the native window exists.
        SourceInitialized += (_, _) => theme.UpdateFrame(this);
        Loaded += (_, _) => _password.Focus();
        _submit.Click += OnSubmit;
        Closing += OnClosing;
    }

    private async void OnSubmit(object sender, RoutedEventArgs args)
    {
        if (_busy) return;
        _busy = true; _submit.IsEnabled = false; _error.Text = "";
        var entered = _password.Password;
        try
        {
            // A request not finished within 30 seconds is cancelled and shown as a timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            Authorization = await Task.Run(() =>
                MaintenanceAuthorization.AuthenticateAsync(entered, _action, _sourceData, timeout.Token));
            // Cleared before DialogResult, because setting DialogResult closes the window and
            // OnClosing would otherwise cancel that close.
            _busy = false;
            DialogResult = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException
            or Win32Exception or InvalidOperationException or ArgumentException)
        {
            // Timeouts get a fixed message, the other listed errors show their own message, and
            // the password is cleared for a new try.
            _error.Text = error is OperationCanceledException ? "응답 시간이 초과되었습니다. 다시 시도해 주세요." : error.Message;
            _password.Clear();
        }
        finally { entered = ""; _busy = false; _submit.IsEnabled = true; }
    }

    private void OnClosing(object? sender, CancelEventArgs args)
    { if (_busy) { args.Cancel = true; return; } _password.Clear(); }
}
