/*
 * Runs an administrator-only WPF setup wizard that either registers a new parent password or
 * authenticates an existing parent, installs or updates the background service, and then offers to
 * open the installed settings screen. Run holds a machine-wide named mutex for the whole session,
 * inspects the current service and data root, and builds the window through CreateView. The
 * Install button's single click handler acts as a two-phase state machine over shared locals
 * (busy, finished, result, issuedCode): the first phase authenticates and applies the install, the
 * second verifies the running service and launches settings. A new password is written to a
 * throwaway temp directory that the outer finally cleans up.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using KidTimeGuard.Win.Core;
using Galnolio.Platform;
using Bralazo.Runtime;

namespace KidTimeGuard.Win.Services;

internal static class InstallerWizard
{
    /// <summary>
    /// The positional order here must match the deconstruction in Run, because the tuple pattern
    /// binds by position, not by name.
    /// </summary>
    internal sealed record View(Window Window, TextBlock Description, StackPanel PasswordForm,
        PasswordBox Password, PasswordBox Confirmation, TextBlock Status, ProgressBar Progress,
        StackPanel RecoveryResult, TextBox RecoveryCode, CheckBox RecoverySaved, CheckBox AllowEmpty,
        CheckBox Recovery, Button Cancel, Button Install);

    /// <summary>
    /// newParent shows the password form and picks the Install label; for the description,
    /// freshProtectedInstall wins over serviceInstalled when both are true.
    /// </summary>
    internal static View CreateView(bool newParent, bool freshProtectedInstall, bool serviceInstalled)
    {
        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(Text("Windows Galnolio", 26));
        panel.Children.Add(Text(newParent
            ? "부모 비밀번호를 등록하고 설치합니다."
            : "기존 부모 비밀번호를 확인하고 설치·업데이트합니다.", 18));
        var description = Text(freshProtectedInstall
            ? "설치하면 서비스·재부팅 후 자동 시작·실제 PC 종료를 켭니다. 등록된 시간표가 있으면 준비 시간 뒤 적용하며, 없으면 시간표를 기다립니다. 설치 승인 후 기존 임시 실행부는 정상 종료하며, 이전 설정 창의 입력은 그대로 남습니다."
            : serviceInstalled
                ? "기존 일정·서버 연결·실제 종료 설정과 자동 시작 선택을 보존합니다. 설치된 서비스를 업데이트·복구합니다."
                : "보존된 부모 인증·설정·실제 종료 상태를 유지하며 서비스와 재부팅 후 자동 시작을 등록합니다.", 14);
        panel.Children.Add(description);
        // The form is still built when hidden so Run can deconstruct it and clear it
        // unconditionally after the window closes.
        var passwordForm = new StackPanel { Visibility = newParent ? Visibility.Visible : Visibility.Collapsed };
        var password = new PasswordBox { Name = "SetupPassword", MaxLength = 1024, Margin = new Thickness(0, 0, 0, 12) };
        var confirmation = new PasswordBox { Name = "SetupConfirmation", MaxLength = 1024, Margin = new Thickness(0, 0, 0, 12) };
        var status = Text("버전 1.11.1 · 필요한 .NET이 포함되어 있습니다.", 14);
        status.Name = "SetupStatus";
        var allowEmpty = new CheckBox { Name = "SetupAllowEmpty", Content = "빈 비밀번호 허용", Margin = new Thickness(0, 0, 0, 12) };
        // Checked by default, so SetPassword receives true for recovery unless the parent unchecks
        // it.
        var recovery = new CheckBox { Name = "SetupRecovery", Content = "분실 복구 코드 사용", IsChecked = true, Margin = new Thickness(0, 0, 0, 12) };
        passwordForm.Children.Add(Text("부모 비밀번호", 14));
        passwordForm.Children.Add(password);
        passwordForm.Children.Add(Text("비밀번호 확인", 14));
        passwordForm.Children.Add(confirmation);
        passwordForm.Children.Add(allowEmpty);
        passwordForm.Children.Add(recovery);
        passwordForm.Children.Add(Text("비밀번호 길이·문자 조합은 자유롭게 정할 수 있습니다. 빈 비밀번호와 복구 코드 사용 여부는 설치 후 부모 설정에서 변경할 수 있습니다.", 12));
        panel.Children.Add(passwordForm);
        panel.Children.Add(status);
        var progress = new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 0, 0, 16), Visibility = Visibility.Collapsed };
        panel.Children.Add(progress);
        // Stays collapsed until an install attempt returns a recovery code.
        var recoveryResult = new StackPanel { Visibility = Visibility.Collapsed };
        recoveryResult.Children.Add(Text("복구 코드를 안전한 곳에 보관해 주세요.", 14));
        var recoveryCode = new TextBox { Name = "SetupRecoveryCode", IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        var recoverySaved = new CheckBox { Name = "SetupRecoverySaved", Content = "복구 코드를 보관했습니다", Margin = new Thickness(0, 0, 0, 16) };
        recoveryResult.Children.Add(recoveryCode);
        recoveryResult.Children.Add(recoverySaved);
        panel.Children.Add(recoveryResult);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Name = "SetupCancel", Content = "취소", Margin = new Thickness(0, 0, 8, 0) };
        // IsDefault lets Enter trigger Install; FindResource throws if the PrimaryButton style is
        // not in the application resources.
        var install = new Button { Name = "SetupInstall", Content = newParent ? "등록하고 설치" : "부모 인증 후 설치", Style = (Style)Application.Current.FindResource("PrimaryButton"), IsDefault = true };
        actions.Children.Add(cancel);
        actions.Children.Add(install);
        panel.Children.Add(actions);
        var window = new Window
        {
            Title = "Windows Galnolio · 설치",
            Width = 600,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/AppIcon.ico")),
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI, Malgun Gothic"),
            FontSize = 13,
            UseLayoutRounding = true,
            Background = (Brush)Application.Current.FindResource("WindowSurface"),
            Foreground = (Brush)Application.Current.FindResource("Ink"),
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
        UI.WindowViewport.Attach(window);
        return new View(window, description, passwordForm, password, confirmation, status, progress,
            recoveryResult, recoveryCode, recoverySaved, allowEmpty, recovery, cancel, install);
    }

    /// <summary>
    /// Returns 0 only after ApplyAuthorizedAsync completes; every other outcome, including cancel
    /// or closing the window, returns 1.
    /// </summary>
    public static int Run(string? sourceDataDirectory = null)
    {
        ServiceInstaller.RequireAdministrator();
        // The Global\ prefix makes the mutex visible across sessions, so only one setup runs on
        // the machine at a time.
        using var setupMutex = new Mutex(false, "Global\\Galnolio.AuthenticatedSetup");
        bool acquired;
        // WaitOne(0) does not block; an abandoned mutex left by a crashed setup still transfers
        // ownership to this thread, so it counts as acquired.
        try { acquired = setupMutex.WaitOne(0); }
        catch (AbandonedMutexException) { acquired = true; }
        // This throw comes before the try, so the finally that releases the mutex runs only when
        // the mutex was actually acquired.
        if (!acquired)
            throw new IOException("다른 설치 작업이 진행 중입니다. 해당 작업을 마친 뒤 다시 실행해 주세요.");
        string? temporarySource = null;
        try
        {
            var service = ServiceControl.Query();
            // True only when there is neither a registered service nor an existing data root.
            var freshProtectedInstall = !service.Installed && !Directory.Exists(ServiceLayout.DataRoot);
            if (service.Installed)
            {
                ServiceControl.RequireOwnService(service);
                var runtimePath = ServiceLayout.RuntimeFromCommand(service.BinaryPath);
                // Passes the installed runtime's file version to RequiresUpdate before any UI
                // appears; if the runtime file is missing, this check is skipped.
                if (File.Exists(runtimePath))
                    InstalledSettingsLauncher.RequiresUpdate(
                        System.Diagnostics.FileVersionInfo.GetVersionInfo(runtimePath).FileVersion);
            }
            // GetFullPath normalizes the path before the reparse check, so relative input is
            // checked as it will be used.
            var sourceData = Path.GetFullPath(sourceDataDirectory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galnolio", "Preview"));
            ServiceLayout.RejectReparsePoints(sourceData);
            // Also requires that the source folder has no auth.json. For example, no service and
            // no data root but an existing auth.json gives freshProtectedInstall true and
            // newParent false, so the parent authenticates through the dialog instead.
            var newParent = !service.Installed && !Directory.Exists(ServiceLayout.DataRoot) &&
                            !File.Exists(Path.Combine(sourceData, "auth.json"));
            if (newParent)
            {
                // The "N" format yields 32 hex digits with no dashes, giving a unique folder;
                // redirecting sourceData stores the new password there instead of the default
                // folder.
                temporarySource = Path.Combine(Path.GetTempPath(), "Galnolio-Setup-Auth-" + Guid.NewGuid().ToString("N"));
                FileProtection.CreateTrustedDirectory(temporarySource, false);
                sourceData = temporarySource;
            }
            var application = new App();
            application.InitializeComponent();
            // Makes application.Run return when the wizard window closes.
            application.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Uses the caller's original directory, not the temporary auth folder.
            var theme = new UI.ThemeController(new Storage.PathProvider(sourceDataDirectory));
            try
            {
                var (window, description, passwordForm, password, confirmation, status, progress,
                    recoveryResult, recoveryCode, recoverySaved, allowEmpty, recovery, cancel, install) =
                    CreateView(newParent, freshProtectedInstall, service.Installed);
                // Attached in SourceInitialized because the native window handle exists only from
                // then on.
                window.SourceInitialized += (_, _) => theme.Attach(window);
                var busy = false;
                var finished = false;
                var result = 1;
                string? issuedCode = null;
                // Blocks closing, including through Cancel, while work is in progress, and after
                // success while a recovery code has not been confirmed as saved.
                window.Closing += (_, e) =>
                    e.Cancel = busy || (finished && issuedCode is not null && !recoverySaved.IsChecked.GetValueOrDefault());
                cancel.Click += (_, _) => window.Close();
                // Only after success does the saved checkbox gate the Install (now "open
                // settings") button.
                recoverySaved.Checked += (_, _) => { if (finished) install.IsEnabled = true; };
                recoverySaved.Unchecked += (_, _) => { if (finished) install.IsEnabled = false; };
                install.Click += async (_, _) =>
                {
                    // Second phase: the install is done and the click opens the settings screen.
                    if (finished)
                    {
                        if (busy) return;
                        // When the caller supplied a source directory, the click only closes the
                        // wizard and does not launch settings.
                        if (sourceDataDirectory is not null) { window.Close(); return; }
                        busy = true;
                        install.IsEnabled = false;
                        try
                        {
                            // 최종 Windows 구성 요청으로 기대 서비스–실행부 신원만 재확인합니다.
                            var snapshot = ServiceControl.Query();
                            ServiceControl.RequireOwnService(snapshot);
                            var launch = InstalledSettingsLauncher.Prepare(snapshot);
                            // Prepare runs before the Running check, so its failure is reported
                            // first.
                            if (!snapshot.Running)
                                throw new IOException("설치된 서비스가 중지되어 있습니다. 유지 관리에서 서비스 상태를 확인해 주세요.");
                            // After 30 seconds the read throws OperationCanceledException, which
                            // the catch below turns into a timeout message.
                            using var startupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                            var startupStatus = await ServicePipe.Client()
                                .ReadStartupStatusAsync(startupTimeout.Token);
                            // Every condition must hold, including an exact match with
                            // StartupOptions.CurrentVersion; otherwise settings are not launched.
                            if (!startupStatus.Ok || !startupStatus.ProtectedService || !startupStatus.StartupHealthy ||
                                startupStatus.Version != StartupOptions.CurrentVersion)
                                throw new IOException("설치된 서비스의 준비 상태를 확인하지 못했습니다. 유지 관리에서 복구를 진행해 주세요.");
                            // The Process handle is disposed right away; this does not stop the
                            // started process.
                            using var started = System.Diagnostics.Process.Start(launch)
                                ?? throw new IOException("설정 화면을 열지 못했습니다.");
                            // busy is cleared before Close so the Closing handler does not cancel
                            // the close.
                            busy = false;
                            window.Close();
                        }
                        catch (Exception exception)
                        {
                            status.Text = "설치는 완료됐지만 설정 화면을 열지 못했습니다. 시작 메뉴의 Windows Galnolio에서 다시 열어 주세요.\n" +
                                (exception is OperationCanceledException ? "서비스 응답 시간이 초과되었습니다." : exception.Message);
                        }
                        finally
                        {
                            busy = false;
                            // After a failure, Install is re-enabled only if no code was issued or
                            // its saving was confirmed.
                            install.IsEnabled = issuedCode is null || recoverySaved.IsChecked.GetValueOrDefault();
                        }
                        return;
                    }
                    // First phase: authenticate and install.
                    if (busy) return;
                    // The only input check here is that the two entries match; the empty and
                    // recovery options are passed on as they are.
                    if (newParent && password.Password != confirmation.Password)
                    {
                        status.Text = "비밀번호와 확인 입력이 다릅니다.";
                        return;
                    }
                    // The flag and disabled controls are set before the first await so repeated
                    // clicks are ignored.
                    busy = true;
                    install.IsEnabled = false;
                    cancel.IsEnabled = false;
                    passwordForm.IsEnabled = false;
                    try
                    {
                        MaintenanceAuthorization authorization;
                        if (newParent)
                        {
                            var entered = password.Password;
                            var empty = allowEmpty.IsChecked == true;
                            var recover = recovery.IsChecked == true;
                            try
                            {
                                status.Text = "부모 비밀번호를 등록하고 있습니다…";
                                // SetPassword runs off the UI thread; its result becomes
                                // issuedCode, and null leaves the recovery panel hidden.
                                issuedCode = await Task.Run(() =>
                                    new AuthStore(sourceData).SetPassword(entered, empty, recover));
                                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                                authorization = await Task.Run(() =>
                                    MaintenanceAuthorization.AuthenticateAsync(entered, "install", sourceData,
                                        cancellation.Token));
                            }
                            finally
                            {
                                // This runs even when registration or authentication throws, so
                                // the plain-text password does not stay in the boxes.
                                entered = "";
                                password.Clear();
                                confirmation.Clear();
                            }
                        }
                        else
                        {
                            // Existing parent: a modal dialog owned by the wizard checks the
                            // password against sourceData.
                            var authWindow = new UI.MaintenanceAuthWindow("install", sourceData, theme, window);
                            if (authWindow.ShowDialog() != true)
                            {
                                status.Text = "부모 인증을 취소했습니다. 설치하지 않았습니다.";
                                // Returning inside the try still runs the finally below, which
                                // re-enables the controls; finished stays false, so the next click
                                // retries.
                                return;
                            }
                            authorization = authWindow.Authorization ?? throw new UnauthorizedAccessException("부모 승인이 없습니다.");
                        }
                        status.Text = "앱과 서비스를 설치하고 있습니다. 잠시 기다려 주세요…";
                        progress.Visibility = Visibility.Visible;
                        // Applies the install on the thread pool with a four-minute budget, using
                        // the running package's base directory as the source of binaries.
                        await Task.Run(async () =>
                        {
                            using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(4));
                            await ServiceInstaller.ApplyAuthorizedAsync("install", authorization,
                                AppContext.BaseDirectory, sourceData, cancellation.Token);
                        });
                        // finished and result change only after the apply step completes without
                        // an exception.
                        finished = true;
                        result = 0;
                        passwordForm.Visibility = Visibility.Collapsed;
                        cancel.Visibility = Visibility.Collapsed;
                        status.Text = freshProtectedInstall
                            ? "설치와 자동 시작 등록을 완료했습니다. 실제 종료는 켜져 있습니다. 등록된 시간표가 있으면 준비 시간 뒤 적용하며, 없으면 시간표를 기다립니다. 설정을 열어 웹 연결과 시간표를 확인하세요."
                            : service.Installed
                                ? "설치를 완료했습니다. 기존 설정과 자동 시작 선택을 보존했습니다. 설정을 열어 PC 상태와 웹 연결을 확인하세요."
                                : "설치와 자동 시작 등록을 완료했습니다. 설정을 열어 실제 종료 상태와 PC 상태, 웹 연결을 확인하세요.";
                        install.Content = "설정 열기";
                        // With a code shown, the finally leaves Install disabled until the saved
                        // checkbox is ticked.
                        if (issuedCode is not null)
                        {
                            recoveryCode.Text = issuedCode;
                            recoveryResult.Visibility = Visibility.Visible;
                        }
                    }
                    catch (Exception exception)
                    {
                        status.Text = "설치를 완료하지 못했습니다.\n" +
                            (exception is OperationCanceledException ? "응답 시간이 초과되었습니다. 설치 파일을 다시 실행해 복구해 주세요." : exception.Message);
                        // 실패해도 보존된 부모 인증·설정으로 같은 패키지를 다시 실행해 복구합니다.
                        if (Directory.Exists(ServiceLayout.DataRoot))
                        {
                            // If the data root now exists, the retry switches to the
                            // existing-parent path: newParent false sends the next click through
                            // the authentication dialog instead of registering again, and the
                            // success text no longer reports a fresh install.
                            freshProtectedInstall = false;
                            description.Text = service.Installed
                                ? "기존 부모 인증·설정·실제 종료 상태와 자동 시작 선택을 보존하며 설치를 다시 진행합니다."
                                : "보존된 부모 인증·설정·실제 종료 상태를 유지하며 서비스와 재부팅 후 자동 시작을 등록합니다.";
                            newParent = false;
                            passwordForm.Visibility = Visibility.Collapsed;
                            install.Content = "부모 인증 후 다시 설치";
                            // The code is shown even on failure, because the password was already
                            // registered with it.
                            if (issuedCode is not null)
                            {
                                recoveryCode.Text = issuedCode;
                                recoveryResult.Visibility = Visibility.Visible;
                            }
                        }
                    }
                    finally
                    {
                        busy = false;
                        progress.Visibility = Visibility.Collapsed;
                        cancel.IsEnabled = true;
                        passwordForm.IsEnabled = true;
                        // For example, finished true, an issued code, and the saved box unticked
                        // gives false; before success it is always true.
                        install.IsEnabled = !finished || issuedCode is null || recoverySaved.IsChecked.GetValueOrDefault();
                    }
                };
                // Blocks here until the wizard window closes.
                application.Run(window);
                // 오류·취소 경로도 입력 필드를 우발적으로 남기지 않습니다.
                password.Clear();
                confirmation.Clear();
                recoveryCode.Clear();
                issuedCode = null;
                return result;
            }
            finally
            {
                // Disposed even if the window or the run loop throws.
                theme.Dispose();
            }
        }
        finally
        {
            // Released before cleanup so another setup can start while temp files are removed.
            setupMutex.ReleaseMutex();
            if (temporarySource is not null)
            {
                // Only the listed file names are deleted, each after a reparse check; the folders
                // are removed only when empty, so any unexpected entry keeps them in place.
                ServiceLayout.RejectReparsePoints(temporarySource);
                foreach (var name in new[] { "auth.json", "auth.json.approved", "auth.json.configured", "runtime.lock", "ui-draft.json" })
                {
                    var file = Path.Combine(temporarySource, name);
                    ServiceLayout.RejectReparsePoints(file);
                    if (File.Exists(file)) File.Delete(file);
                }
                var logs = Path.Combine(temporarySource, "logs");
                ServiceLayout.RejectReparsePoints(logs);
                if (Directory.Exists(logs) && !Directory.EnumerateFileSystemEntries(logs).Any())
                    Directory.Delete(logs);
                if (!Directory.EnumerateFileSystemEntries(temporarySource).Any())
                    Directory.Delete(temporarySource);
            }
        }
    }

    /// <summary>
    /// Shared factory for wrapped labels with a uniform bottom margin; size defaults to 14.
    /// </summary>
    internal static TextBlock Text(string content, double size = 14)
        => new() { Text = content, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
}
