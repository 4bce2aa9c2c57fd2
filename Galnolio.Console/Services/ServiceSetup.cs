/*
 * Drives installation and maintenance of the Windows service through elevated relaunches of the
 * console executable. First install starts an elevated setup wizard and waits for it, then checks
 * the service status and opens settings. Run has two modes. In maintenance mode it shows a window
 * of action buttons, each relaunching the executable elevated with a --service- command. In
 * command mode, running inside that elevated child, it asks for parent authorization and applies
 * the action. A shared busy flag blocks closing and re-entry while work runs, and Run's return
 * value becomes the exit code the parent reads through LaunchAsync.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using KidTimeGuard.Win.Core;
using KidTimeGuard.Win.UI;
using KidTimeGuard.Win.Storage;
using Bralazo.Runtime;
using Galnolio.Platform;

namespace KidTimeGuard.Win.Services;

internal static class ServiceSetup
{
    /// <summary>
    /// First install runs only on a plain start with no arguments and no installed service.
    /// </summary>
    internal static bool ShouldRunFirstInstall(string[] args, bool serviceInstalled) =>
        args.Length == 0 && !serviceInstalled;

    /// <summary>
    /// Both paths are made absolute, and the runas verb with shell execute requests elevation for
    /// the relaunched wizard.
    /// </summary>
    internal static ProcessStartInfo FirstInstallStartInfo(string baseDirectory, string sourceDataDirectory) =>
        new(Path.Combine(Path.GetFullPath(baseDirectory), "Galnolio.Console.exe"))
        {
            UseShellExecute = true,
            Verb = "runas",
            ArgumentList = { "--setup-wizard", "--source-data", Path.GetFullPath(sourceDataDirectory) }
        };

    /// <summary>
    /// Returns the installer's non-zero exit code unchanged. It returns 0 only after the service is
    /// running, has reported healthy for the current version, and the settings screen has started.
    /// </summary>
    public static int RunFirstInstall()
    {
        // A fixed folder under local application data is passed as the source data directory.
        var sourceData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galnolio", "Preview");
        try
        {
            using var installer = Process.Start(FirstInstallStartInfo(AppContext.BaseDirectory, sourceData))
                ?? throw new IOException("설치를 시작하지 못했습니다.");
            // Blocks until the elevated installer exits, so the service queries below see its
            // result.
            installer.WaitForExit();
            if (installer.ExitCode != 0) return installer.ExitCode;
            var service = ServiceControl.Query();
            ServiceControl.RequireOwnService(service);
            if (!service.Running)
                throw new IOException("설치는 완료됐지만 서비스가 중지되어 있습니다. 시작 메뉴의 Windows Galnolio에서 상태를 확인해 주세요.");
            // The settings start info is prepared before the status check, which is bounded by a
            // 30-second timeout.
            var start = InstalledSettingsLauncher.Prepare(service);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var status = ServicePipe.Client().ReadStartupStatusAsync(timeout.Token).GetAwaiter().GetResult();
            // All four checks must pass: a successful reply, a protected service, healthy startup
            // and a matching version.
            if (!status.Ok || !status.ProtectedService || !status.StartupHealthy || status.Version != StartupOptions.CurrentVersion)
                throw new IOException("설치는 완료됐지만 서비스 준비 상태를 확인하지 못했습니다. 시작 메뉴의 Windows Galnolio에서 복구를 확인해 주세요.");
            using var settings = Process.Start(start)
                ?? throw new IOException("설치는 완료됐지만 설정 화면을 열지 못했습니다. 시작 메뉴의 Windows Galnolio에서 다시 열어 주세요.");
            return 0;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 is the case the message describes as cancelled administrator
            // approval; it informs the user and returns 1, while other exceptions propagate.
            MessageBox.Show(
                "Windows 관리자 승인이 취소되어 설치하지 않았습니다. 설치하려면 Windows Galnolio을 다시 열어 주세요.",
                "Windows Galnolio", MessageBoxButton.OK, MessageBoxImage.Information);
            return 1;
        }
    }

    public static bool IsSetupCommand(string[] args)
    {
        // The is-pattern applies all alternatives to the first argument, so any listed flag in
        // first position marks a setup command whatever follows it.
        return args.Length > 0 && args[0] is "--maintenance" or "--service-install" or
            "--service-auto-on" or "--service-auto-off" or
            "--service-start" or "--service-remove" or "--service-remove-data";
    }

    public static bool NeedsMaintenance()
    {
        var service = ServiceControl.Query();
        if (!service.Installed) return false;
        ServiceControl.RequireOwnService(service);
        var runtime = ServiceLayout.RuntimeFromCommand(service.BinaryPath);
        // Trailing separators are trimmed so a base directory like C:\App\ matches the runtime
        // folder C:\App, compared case-insensitively.
        return !File.Exists(runtime) ||
            FileVersionInfo.GetVersionInfo(runtime).FileVersion != "1.11.1.0" ||
            !Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)
                .Equals(Path.GetDirectoryName(runtime), StringComparison.OrdinalIgnoreCase);
    }

    public static int Run(string[] args)
    {
        // Since && binds tighter than ||, input is valid only as one recognized flag, or exactly
        // --service-install --source-data followed by a folder; anything else, including null,
        // returns 64.
        var valid = args is not null &&
            (args.Length == 1 && args[0] is "--maintenance" or "--service-start" or "--service-remove" or
                "--service-remove-data" or "--service-auto-on" or "--service-auto-off" ||
             args.Length == 3 && args[0] == "--service-install" && args[1] == "--source-data");
        if (!valid) return 64;

        var maintenance = args![0] == "--maintenance";
        var app = new App();
        app.InitializeComponent();
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        // Only the install command roots the theme's path provider at the source data folder;
        // other commands pass null.
        using var theme = new ThemeController(new PathProvider(args[0] == "--service-install" ? args[2] : null));

        var layout = new MaintenanceLayout(app, maintenance, SystemParameters.WorkArea);
        var window = layout.Window;
        var message = layout.Message;
        var actions = layout.Actions;
        var openSettings = layout.OpenSettings;
        var settingsHint = layout.SettingsHint;
        var progress = layout.Progress;
        var done = layout.Done;
        var copyError = layout.CopyError;
        copyError.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText("Windows Galnolio 1.11.1\n" + message.Text);
                copyError.Content = "복사했습니다";
            }
            catch (COMException)
            {
                copyError.Content = "복사하지 못했습니다 · 다시 시도";
            }
        };
        // Command mode starts busy with result 1, so the window cannot close and failure is
        // reported until the action completes; maintenance starts idle with result 0.
        var busy = !maintenance;
        var result = maintenance ? 0 : 1;
        window.SourceInitialized += (_, _) => theme.Attach(window);
        // While an action runs, any close attempt, including the Done button, is ignored.
        window.Closing += (_, e) => e.Cancel = busy;
        done.Click += (_, _) => window.Close();
        openSettings.Click += async (_, _) =>
        {
            // The busy check keeps a second click from starting a parallel launch.
            if (busy) return;
            busy = true;
            actions.IsEnabled = false;
            done.IsEnabled = false;
            openSettings.IsEnabled = false;
            try
            {
                var service = ServiceControl.Query();
                ServiceControl.RequireOwnService(service);
                var runtime = ServiceLayout.RuntimeFromCommand(service.BinaryPath);
                // A missing runtime file passes null as its version to the update check.
                if (InstalledSettingsLauncher.RequiresUpdate(
                        File.Exists(runtime) ? FileVersionInfo.GetVersionInfo(runtime).FileVersion : null))
                {
                    if (!ThemedDialog.ConfirmAction(window, theme, "업데이트 후 설정을 열까요?",
                            "설치된 구버전에는 서비스 재연결 문제가 있습니다. 현재 버전으로 업데이트한 뒤 설정을 엽니다. 부모 암호와 Windows 관리자 승인이 필요하며 일정·비밀번호는 보존됩니다. 기존 실제 종료 설정을 유지합니다.",
                            "업데이트하고 열기"))
                        return;
                    // The update runs as an elevated install child using the default data root. A
                    // child that exits non-zero only triggers a status refresh, and the finally
                    // block re-enables the buttons.
                    if (!await LaunchAsync("install", new PathProvider(null).Root))
                    {
                        RefreshStatus();
                        return;
                    }
                    // The service is queried again because the update may have replaced its
                    // binary.
                    service = ServiceControl.Query();
                    ServiceControl.RequireOwnService(service);
                }
                var start = InstalledSettingsLauncher.Prepare(service);
                if (service.Running)
                {
                    message.Text = "서비스 연결을 확인하고 있습니다…";
                    var status = await ServicePipe.Client().ReadStartupStatusAsync();
                    if (!status.Ok || status.Version != StartupOptions.CurrentVersion)
                        throw new IOException("서비스가 준비되지 않았습니다. 설치·업데이트·복구를 진행한 뒤 다시 열어 주세요.");
                }
                using var settings = Process.Start(start) ?? throw new IOException("설정 화면을 열지 못했습니다.");
                // busy is cleared before Close, otherwise the Closing handler would cancel it.
                busy = false;
                window.Close();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception or OperationCanceledException)
            {
                RefreshStatus();
                // Timeouts get a fixed message, while the other caught failures show their own
                // text.
                ThemedDialog.ShowInfo(window, theme, exception is OperationCanceledException
                    ? "서비스의 응답이 없습니다. 설치·업데이트·복구를 진행한 뒤 다시 열어 주세요. 기존 일정은 보존됩니다."
                    : exception.Message);
            }
            finally
            {
                busy = false;
                actions.IsEnabled = true;
                done.IsEnabled = true;
                openSettings.IsEnabled = true;
            }
        };

        if (maintenance)
        {
            (string Title, string Action)[] commands =
            [
                ("설치·업데이트·복구", "install"),
                ("서비스 시작", "start"),
                ("자동 시작 켜기", "auto-on"),
                ("자동 시작 끄기", "auto-off"),
                ("제거 · 설정 보존", "remove"),
                ("설정까지 모두 제거", "remove-data")
            ];
            foreach (var (title, action) in commands)
            {
                var button = new Button { Content = title, Margin = new Thickness(0, 0, 8, 8) };
                // Each button captures its own title and action from the loop. The child's true or
                // false result is not checked here; the refreshed status shows the outcome.
                button.Click += async (_, _) =>
                {
                    // The confirmation text depends on the action: permanent data removal, removal
                    // that keeps settings, or the general approval note for every other action.
                    var detail = action == "remove-data"
                        ? "설치 파일과 저장된 일정·부모 비밀번호·기록을 삭제합니다. 복구할 수 없습니다.\n내보낸 백업과 원본 배포 폴더는 남습니다."
                        : action == "remove"
                            ? "서비스와 설치 파일을 제거하고 자동 시작을 끕니다. 보호된 설정은 다음 설치를 위해 보존합니다."
                            : "Windows 관리자 승인이 필요합니다. 업데이트·복구는 기존 일정·비밀번호·실제 종료 설정을 유지합니다.";
                    if (!ThemedDialog.ConfirmAction(window, theme, title + "를 진행할까요?", detail, "진행")) return;
                    busy = true;
                    actions.IsEnabled = false;
                    done.IsEnabled = false;
                    openSettings.IsEnabled = false;
                    try
                    {
                        await LaunchAsync(action, new PathProvider(null).Root);
                        RefreshStatus();
                    }
                    catch (Exception exception) when (exception is IOException or Win32Exception)
                    {
                        message.Text = exception is Win32Exception { NativeErrorCode: 1223 }
                            ? "Windows 관리자 승인이 취소되었습니다."
                            : exception.Message;
                    }
                    finally
                    {
                        busy = false;
                        actions.IsEnabled = true;
                        done.IsEnabled = true;
                        // Settings can be opened only if a service is installed, and a failed
                        // query disables the button.
                        try { openSettings.IsEnabled = ServiceControl.Query().Installed; }
                        catch { openSettings.IsEnabled = false; }
                    }
                };
                actions.Children.Add(button);
            }
            RefreshStatus();
        }
        else
        {
            window.Loaded += async (_, _) =>
            {
                try
                {
                    ServiceInstaller.RequireAdministrator();
                    // The prefix is cut off the command; for example, --service-auto-on becomes
                    // auto-on.
                    var action = args[0]["--service-".Length..];
                    var sourceData = action == "install" ? Path.GetFullPath(args[2]) : null;
                    progress.Visibility = Visibility.Collapsed;
                    var authWindow = new MaintenanceAuthWindow(action, sourceData, theme, window);
                    // Any result other than true counts as cancelled, leaving result at 1 and the
                    // service untouched.
                    if (authWindow.ShowDialog() != true)
                    {
                        message.Text = "작업을 취소했습니다. 서비스와 설정은 변경하지 않았습니다.";
                        return;
                    }
                    var authorization = authWindow.Authorization ?? throw new UnauthorizedAccessException("부모 승인이 없습니다.");
                    progress.Visibility = Visibility.Visible;
                    // The authorized action runs on a thread-pool thread with its own 60-second
                    // timeout, and returns whether locked files will be cleaned up at the next
                    // reboot.
                    var cleanupAfterReboot = await Task.Run(async () =>
                    {
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                        return await ServiceInstaller.ApplyAuthorizedAsync(
                            action, authorization, AppContext.BaseDirectory, sourceData, timeout.Token);
                    });
                    message.Text = "작업을 완료했습니다." +
                        (cleanupAfterReboot ? " 사용 중이던 파일은 다음 재부팅 때 정리됩니다." : "") +
                        (args[0] == "--service-install"
                            ? "\n이 창을 닫은 뒤 유지 관리의 시간표·설정 열기 또는 Galnolio 재실행으로 이어서 설정하세요. 최초 설치는 자동 시작과 실제 종료를 켜고 첫 시간표를 기다립니다. 업데이트·복구는 기존 설정을 보존합니다."
                            : "\n설정 창을 다시 열면 현재 상태가 반영됩니다.");
                    // Only this line sets a successful exit code; any exception leaves 1, which
                    // LaunchAsync in the parent reports as false.
                    result = 0;
                }
                catch (Exception exception)
                {
                    // Every exception, including cancellation, is described here and reveals the
                    // copy button.
                    message.Text = "작업을 완료하지 못했습니다.\n" + MaintenanceError.Describe(exception);
                    settingsHint.Text = "오류 내용을 복사해 전달해 주세요. 이 창을 닫으면 유지 관리에서 현재 서비스 상태를 다시 확인할 수 있습니다.";
                    copyError.Visibility = Visibility.Visible;
                }
                finally
                {
                    busy = false;
                    progress.Visibility = Visibility.Collapsed;
                    done.IsEnabled = true;
                    try { openSettings.IsEnabled = ServiceControl.Query().Installed; }
                    catch { openSettings.IsEnabled = false; }
                }
            };
        }

        // Blocks until the window closes, then returns the code the handlers set.
        app.Run(window);
        return result;

        // Rebuilds the status text from a fresh service query; only IOException and Win32Exception
        // are turned into a message.
        void RefreshStatus()
        {
            try
            {
                var service = ServiceControl.Query();
                var runtime = service.Installed ? ServiceLayout.RuntimeFromCommand(service.BinaryPath) : "";
                // Start type 2 is shown as auto start on and any other value as off; a missing
                // runtime file is shown in place of a version.
                var state = service.Installed
                    ? $"설치 버전: {(File.Exists(runtime) ? FileVersionInfo.GetVersionInfo(runtime).FileVersion : "파일 없음")} · {(service.Running ? "실행 중" : "중지됨")}\n자동 시작: {(service.StartType == 2 ? "켜짐" : "꺼짐")}\n{runtime}"
                    : "아직 서비스가 설치되어 있지 않습니다. 먼저 부모 설정에서 비밀번호를 등록해 주세요.";
                message.Text = "이 폴더의 버전: 1.11.1\n" + state +
                    "\n\n모든 변경 작업에는 기존 부모 비밀번호와 Windows 관리자 승인이 필요합니다. 업데이트·복구는 기존 일정·비밀번호·실제 종료 설정을 유지합니다.";
                openSettings.IsEnabled = service.Installed;
                settingsHint.Text = service.Installed
                    ? "시간표·설정 열기는 서비스 연결을 확인한 뒤 설정 화면을 엽니다. 설치 버전이 다르면 부모 승인 후 업데이트를 먼저 진행합니다."
                    : "먼저 기본 실행 화면에서 부모 비밀번호를 등록하고 서비스를 설치해 주세요.";
            }
            catch (Exception exception) when (exception is IOException or Win32Exception)
            {
                message.Text = exception.Message;
            }
        }
    }

    /// <summary>
    /// Relaunches this executable elevated with --service- plus the action, adding --source-data
    /// for install. Returns true only when the child exits with code 0.
    /// </summary>
    public static async Task<bool> LaunchAsync(string action, string? data = null)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Galnolio.Console.exe"))
        {
            UseShellExecute = true,
            Verb = "runas"
        };
        info.ArgumentList.Add("--service-" + action);
        if (action == "install")
        {
            info.ArgumentList.Add("--source-data");
            // Install requires a data folder; a null one throws before any process starts.
            info.ArgumentList.Add(data ?? throw new ArgumentNullException(nameof(data)));
        }
        using var process = Process.Start(info) ?? throw new IOException("관리자 작업을 시작하지 못했습니다.");
        // ConfigureAwait(false) applies only inside this method, so callers' own awaits still
        // resume on their UI context.
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode == 0;
    }
}
