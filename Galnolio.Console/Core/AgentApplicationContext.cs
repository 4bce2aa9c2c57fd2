/*
 * Hosts the WPF application for one agent run and picks which window it shows. Run starts a 250 ms
 * dispatcher timer and then takes one of three paths: background mode with no window, the public
 * time window, or the full path. The full path connects to the runtime, may offer a version
 * handoff, requires authentication and then opens the main window. OnTick polls the stop and show
 * wait handles and the optional run duration, so it can shut the application down or bring its
 * main window forward. The client is set inside Run and read by Dispose, which logs out any held
 * token, so Dispose belongs after Run returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using KidTimeGuard.Win.Services;
using KidTimeGuard.Win.Storage;
using KidTimeGuard.Win.UI;
using Galnolio.Platform;
using Galnolio.Shared;
using System.Windows;
using System.Windows.Threading;

namespace KidTimeGuard.Win.Core;

internal sealed class AgentApplicationContext : IDisposable
{
    private readonly EventWaitHandle _stopEvent;
    private readonly EventWaitHandle _showEvent;
    private readonly TimeSpan? _runFor;
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    private readonly DispatcherTimer _timer;
    private readonly App _application;
    private readonly StartupOptions _options;
    private readonly PathProvider _paths;
    private readonly LogManager _log;
    private RuntimeClient? _client;
    public string StopReason { get; private set; } = "window closed";

    public AgentApplicationContext(EventWaitHandle stopEvent, EventWaitHandle showEvent,
                                   StartupOptions options, PathProvider paths, LogManager log)
    {
        _stopEvent = stopEvent;
        _showEvent = showEvent;
        _runFor = options.RunFor;
        _options = options;
        _paths = paths;
        _log = log;
        _application = new App();
        _application.InitializeComponent();
        // Explicit shutdown keeps the dispatcher alive while modal dialogs open and close before
        // any main window exists; the window paths switch to OnMainWindowClose once their main
        // window is known.
        _application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The 250 ms interval sets how quickly a stop signal, show signal or elapsed run duration
        // is noticed.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += OnTick;
    }

    public int Run()
    {
        _timer.Start();
        // Background mode runs only the timer loop with no window, so it ends through a Shutdown
        // call in OnTick.
        if (_options.Background)
            return _application.Run();
        // This is true only with no explicit data directory and an installed service, so passing
        // --data-dir always makes it false.
        bool serviceProfile = _options.DataDirectory is null && ServiceControl.Query().Installed;
        if (_options.OpensPublicTime(serviceProfile))
        {
            // Without a data directory the client goes through the service pipe; otherwise it
            // talks to the runtime under the chosen data root.
            _client = _options.DataDirectory is null
                ? ServicePipe.Client()
                : new RuntimeClient(_paths.Root);
            // The theme is disposed when Run returns, after the application loop has ended.
            using var publicTheme = new ThemeController(_paths);
            var publicWindow = new PublicTimeWindow(
                _client,
                OpenParentSettings);
            // Attaching waits for SourceInitialized because the window's native handle exists only
            // from that point.
            publicWindow.SourceInitialized += (_, _) => publicTheme.Attach(publicWindow);
            _application.MainWindow = publicWindow;
            _application.ShutdownMode = ShutdownMode.OnMainWindowClose;
            try { NoticeLauncher.Start(_client); }
            catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception)
            {
                // Timer/menu fallback still enforce limits when the host cannot start its notice client.
            }
            return _application.Run(publicWindow);
        }
        // The fallback starts only the disk runtime path. A prior service path is decided by the
        // authenticated pipe inside RuntimeConnection before the runtime creates its pipe endpoint.
        if (_options.DataDirectory is null)
        {
            var state = ServiceControl.Query();
            // The run ends with exit code 0 when the service is installed but stopped and the user
            // declines, or when the elevated start reports failure.
            if (state is { Installed: true, Running: false } &&
                (MessageBox.Show("Windows Galnolio 서비스가 중지되어 있습니다. 관리자 권한으로 시작할까요?\n" +
                    "이전에 실제 종료를 켰다면 기존 마감으로 다시 적용되며 새로운 준비 시간을 주지 않습니다.",
                    "Windows Galnolio", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes ||
                !ServiceSetup.LaunchAsync("start").GetAwaiter().GetResult()))
            {
                _application.Shutdown();
                return 0;
            }
        }
        var theme = new ThemeController(_paths);
        try
        {
            try { _client = RuntimeConnection.Connect(_paths, _options.DataDirectory is not null); }
            catch (RuntimeVersionMismatchException mismatch) when (
                PreviewRuntimeHandoff.CanSwitch(
                    mismatch.Client, mismatch.Status, StartupOptions.CurrentVersion))
            {
                var handoff = new RuntimeUpgradeWindow(mismatch.Client, mismatch.Status, theme);
                _application.MainWindow = handoff;
                if (handoff.ShowDialog() != true)
                {
                    _application.Shutdown();
                    return 0;
                }
                // This reconnects after the handoff is accepted; a second mismatch here is not
                // caught.
                _client = RuntimeConnection.Connect(_paths, _options.DataDirectory is not null);
            }
            // The current status is fetched through Require before the authentication window is
            // built from it.
            var authenticationWindow = new AuthWindow(_client,
                _client.Require(new RuntimeRequest { Command = "status" }),
                theme);
            _application.MainWindow = authenticationWindow;
            if (authenticationWindow.ShowDialog() != true)
            {
                _application.Shutdown();
                return 0;
            }
            try { NoticeLauncher.Start(_client); }
            catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception)
            {
                // As in the public-time path, the parent window opens without the notice client.
            }
            var window = new MainWindow(_paths, _log, _client);
            _application.MainWindow = window;
            _application.ShutdownMode = ShutdownMode.OnMainWindowClose;
            return _application.Run(window);
        }
        finally { theme?.Dispose(); }
    }

    private void OpenParentSettings()
    {
        try
        {
            // The parent settings open in a separate process; disposing the Process object only
            // releases its handle and does not wait for that process.
            var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Galnolio.Console.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            info.ArgumentList.Add("--parent-settings");
            if (_options.DataDirectory is not null)
            {
                // Preserve the exact explicit runtime target when a tray instance is already open.
                info.ArgumentList.Add("--data-dir");
                info.ArgumentList.Add(_paths.Root);
            }
            using var process = Process.Start(info);
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show("부모 설정을 열지 못했습니다. Windows Galnolio을 다시 열어 주세요.",
                "Windows Galnolio", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void OnTick(object? sender, EventArgs args)
    {
        // A zero timeout polls without blocking the UI thread, and stop is checked before the
        // duration and show signals.
        if (_stopEvent.WaitOne(0))
        {
            StopReason = "stop command received";
            _application.Shutdown();
            return;
        }
        // For example, with --run-for-seconds 30 the first tick after 30 seconds shuts the
        // application down.
        if (_runFor is { } duration && _elapsed.Elapsed >= duration)
        {
            StopReason = "test duration elapsed";
            _application.Shutdown();
            return;
        }
        if (_showEvent.WaitOne(0) && _application.MainWindow is { } window)
        {
            // Single-instance activation is explicit parent action, so it enters the action
            // window the runtime already shows instead of reusing an older authenticated timer.
            if (window is MainWindow main)
                main.ReactivateParentWithAuthentication();
            else
            {
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Show();
                window.Activate();
            }
        }
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
        _elapsed.Stop();
        // Logout is sent only when the client holds a token, which is the case after
        // authentication.
        if (_client?.Token is not null)
        {
            // Closing the UI expires its in-memory handle too; tray resume must reauthenticate.
            try { _client.SendAsync(new RuntimeRequest { Command = "logout" }, 1000).GetAwaiter().GetResult(); }
            catch (Exception error) when (error is IOException or OperationCanceledException or UnauthorizedAccessException) { }
            // The token is cleared even if the logout request failed.
            _client.Token = null;
        }
    }
}
