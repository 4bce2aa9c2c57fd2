/*
 * Confirms that the user wants to stop the running management runtime so the current version can
 * take over. Continue re-reads the runtime status and refuses if its version or process id no
 * longer matches the reply passed in. It then asks for authentication, stops the runtime, waits,
 * and closes with a true dialog result. A busy flag blocks both re-entry and closing while that
 * work runs.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using KidTimeGuard.Win.Core;
using Galnolio.Shared;

namespace KidTimeGuard.Win.UI;

public partial class RuntimeUpgradeWindow : Window
{
    private readonly RuntimeClient _client;
    private readonly RuntimeReply _running;
    private readonly ThemeController _theme;
    private bool _busy;

    internal RuntimeUpgradeWindow(RuntimeClient client, RuntimeReply running, ThemeController theme)
    {
        _client = client;
        _running = running;
        _theme = theme;
        InitializeComponent();
        WindowViewport.Attach(this);
        VersionText.Text = $"실행 중 {running.Version}  →  새 버전 1.11.1";
        // Continue starts enabled only when the handoff check allows a switch from the running
        // runtime to the current version.
        ContinueButton.IsEnabled = PreviewRuntimeHandoff.CanSwitch(client, running, StartupOptions.CurrentVersion);
        SourceInitialized += (_, _) => theme.UpdateFrame(this);
    }

    private async void OnContinue(object sender, RoutedEventArgs args)
    {
        if (_busy) return;
        _busy = true;
        ContinueButton.IsEnabled = false; CancelButton.IsEnabled = false;
        try
        {
            var status = await _client.SendAsync(new RuntimeRequest { Command = "status" }, 6000);
            if (status.Version != _running.Version || status.ProcessId != _running.ProcessId) throw new IOException("실행 중인 버전이 바뀌었습니다. 창을 닫고 앱을 다시 열어 주세요.");
            AuthWindow auth = new(_client, status, _theme, this, false);
            // Only runtimes whose version parses as 1.1.6 or later get the stop-runtime action
            // request; an unparsable version skips it.
            if (Version.TryParse(status.Version, out Version old) && old >= new Version(1, 1, 6)) auth.RequestActionAuthentication("stop-runtime");
            if (auth.ShowDialog() != true)
            {
                StatusText.Text = "인증을 취소했습니다. 이전 관리 서비스가 계속 작동합니다.";
                return;
            }
            StatusText.Text = "이전 관리 서비스를 정상 종료하고 있습니다…";
            Progress.Visibility = Visibility.Visible;
            await PreviewRuntimeHandoff.StopAndWaitAsync(_client, _running, StartupOptions.CurrentVersion, CancellationToken.None);
            // Cleared before setting DialogResult, because that closes the window and OnClosing
            // would otherwise cancel the close while busy.
            _busy = false;
            DialogResult = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // A timeout or cancellation gets a fixed message, and the other caught errors show
            // their own text, including the changed-runtime check above.
            StatusText.Text = error is OperationCanceledException ? "종료 확인 시간이 지났습니다. 창을 닫고 새 버전을 다시 열어 주세요." : error.Message;
        }
        finally
        {
            _busy = false; ContinueButton.IsEnabled = true; CancelButton.IsEnabled = true; Progress.Visibility = Visibility.Collapsed;
        }
    }

    private void OnClosing(object sender, CancelEventArgs args)
    {
        if (_busy)
        {
            args.Cancel = true;
            return;
        }
        // Logout is sent synchronously with a one-second limit. Its listed failures are ignored so
        // the window still closes, and the token is cleared either way.
        if (_client.Token is not null)
        {
            try { _client.SendAsync(new RuntimeRequest { Command = "logout" }, 1000).GetAwaiter().GetResult(); }
            catch (Exception error) when (error is IOException or OperationCanceledException or UnauthorizedAccessException) { }
            _client.Token = null;
        }
    }
}
