/*
 * Installs, starts, reconfigures and removes the Windows service and its package folders, and all
 * of this requires the Administrators role. ApplyAuthorizedAsync is the entry point: it takes the
 * auto-update lock file when data exists, consumes the parent authorization and dispatches by
 * action name. InstallAsync validates the source files, prepares protected data, writes a new
 * uniquely named package folder and points the service at it. It verifies the running version and
 * startup registration and, on any failure, restores the previous service. UninstallAsync removes
 * the service, the owned package files and optionally the data, deferring locked files to the next
 * restart.
 */
using System.Security.Principal;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Galnolio.Platform;
using KidTimeGuard.Win.Storage;
using Microsoft.Win32;

namespace Bralazo.Runtime;

public static class ServiceInstaller
{
    private const string PackageVersion = "1.11.1";
    /// <summary>
    /// Win32 MoveFileEx flag; with a null destination the file or empty directory is deleted at the
    /// next restart instead of being moved.
    /// </summary>
    private const uint MoveFileDelayUntilReboot = 4;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileExW(string? existing, string? next, uint flags);

    // A first insertion is automatic; an existing service must be in a known startup mode before replacement.
    internal static uint InstallationStartType(bool previouslyInstalled, uint previousStartType) => !previouslyInstalled
        ? 2
        : previousStartType is 2 or 3 or 4
            ? previousStartType
            : throw new InvalidDataException("설치된 서비스의 자동 시작 설정을 확인할 수 없습니다.");

    /// <summary>
    /// Re-queries the service after installation and requires it to be running, to have the
    /// expected start type (2 automatic, 3 manual, 4 disabled) and to have a binary path that
    /// resolves to the new runtime, compared case-insensitively.
    /// </summary>
    private static void VerifyInstalledStartup(string runtime, uint startType)
    {
        var installed = ServiceControl.Query();
        ServiceControl.RequireOwnService(installed);
        if (!installed.Running
            || installed.StartType != startType
            || !ServiceLayout.RuntimeFromCommand(installed.BinaryPath).Equals(runtime, StringComparison.OrdinalIgnoreCase))
            throw new IOException("설치한 서비스의 실행 경로·자동 시작 설정을 확인하지 못했습니다.");
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
        // Environment names are not expanded, so the raw stored registry string is compared with
        // the expected command line.
        var value = key?.GetValue("GalnolioNotice", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        var expected = "\"" + Path.Combine(Path.GetDirectoryName(runtime)!, "Bralazo.Notice.exe") + "\" --service";
        // With start type 3 or 4, any value present fails. With type 2, the value must be a string
        // equal to the quoted notice executable path followed by --service.
        if (startType != 2 ? value is not null : value is not string actual || actual != expected)
            throw new IOException("재로그인 때 실행할 Galnolio 알림 등록을 확인하지 못했습니다.");
    }

    private static async Task InstallAsync(
        string sourceDirectory,
        string sourceData,
        CancellationToken cancellation,
        Action<string> step,
        bool ownsUpdateLease)
    {
        // Each step name goes to the caller's callback, which ApplyAuthorizedAsync stores so a
        // failure is annotated with the step that was running.
        step("기존 서비스·설치 버전 확인");
        RequireAdministrator();
        var previous = ServiceControl.Query();
        // Counts as a fresh install only when there is neither a service nor a data root, so a
        // leftover data root goes through the existing-data path.
        var freshInstall = !previous.Installed
            && !Directory.Exists(ServiceLayout.DataRoot);
        if (previous.Installed)
        {
            ServiceControl.RequireOwnService(previous);
            var previousRuntime = ServiceLayout.RuntimeFromCommand(previous.BinaryPath);
            if (File.Exists(previousRuntime))
                InstalledSettingsLauncher.RequiresUpdate(FileVersionInfo.GetVersionInfo(previousRuntime).FileVersion);
        }
        // Computed before any file or service change, so an unknown previous start type aborts the
        // install with nothing altered.
        var installedStartType = InstallationStartType(previous.Installed, previous.StartType);
        ServiceLayout.RejectReparsePoints(sourceDirectory);
        ServiceLayout.RejectReparsePoints(sourceData);
        step("새 배포 파일 읽기·검증");
        var package = ReadPackage(sourceDirectory);
        step("보호된 설치·설정 폴더 준비");
        FileProtection.CreateTrustedDirectory(ServiceLayout.InstallRoot, recursive: true);
        FileProtection.CreateTrustedDirectory(ServiceLayout.PackagesRoot, recursive: true);
        FileProtection.CreateTrustedDirectory(ServiceLayout.DataParent, recursive: false);
        step("기존 부모 인증·설정 확인");
        // A fresh install publishes the data root through PublishFreshRoot with InitializeTarget
        // as the callback; otherwise InitializeTarget runs directly on the existing root.
        if (freshInstall)
            FirstInstallControl.PublishFreshRoot(ServiceLayout.DataRoot, InitializeTarget);
        else
            InitializeTarget(ServiceLayout.DataRoot);
        // When the caller does not already hold it, the lock file is opened with FileShare.None
        // and kept until the method returns, so another holder makes this open throw.
        using var installLease = ownsUpdateLease
            ? null
            : new FileStream(Path.Combine(ServiceLayout.DataParent, "auto-update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        step("새 버전 파일 복사");
        // The folder name is the version, a hyphen and 16 uppercase characters of a new GUID. Each
        // install therefore writes a new folder and leaves the previous package in place for
        // rollback.
        var packageName = PackageVersion + "-" + Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant();
        var newRoot = Path.Combine(ServiceLayout.PackagesRoot, packageName);
        FileProtection.CreateTrustedDirectory(newRoot, recursive: true);
        InstalledPackageFiles.Write(
            newRoot,
            package,
            file => FileProtection.ProtectFile(file, true),
            checkpoint: null,
            cancellation);
        step("복사한 패키지 무결성 확인");
        PackageIntegrity.Validate(newRoot);
        step("첫 설치 제어 상태 준비");
        FirstInstallControl.TryInitializeFresh(
            ServiceLayout.DataRoot,
            freshProtectedInstall: false);
        var newRuntime = Path.Combine(newRoot, "Bralazo.Runtime.exe");
        // Tells the catch block whether the service configuration was touched, and so whether to
        // restore or remove the service or just restart the old one.
        var changedService = false;
        try
        {
            step("기존 서비스 중지");
            if (previous.Installed)
                await ServiceControl.StopAsync(cancellation);
            step("저장된 시간표 확인");
            var store = new DraftStore(new PathProvider(ServiceLayout.DataRoot));
            // The loaded drafts are discarded; unreadable stored data throws here, before the
            // service is reconfigured.
            _ = store.Load();
            step("새 서비스 실행 경로 등록");
            if (previous.Installed)
            {
                // Set before Configure so a partly applied reconfiguration is still rolled back,
                // whereas Install sets it only afterwards so a failed Install does not lead to
                // RemoveAsync.
                changedService = true;
                ServiceControl.Configure(newRuntime, previous.StartType == 2);
            }
            else
            {
                ServiceControl.Install(newRuntime);
                changedService = true;
            }
            step("새 서비스 시작");
            await ServiceControl.StartAsync(cancellation);
            step("새 서비스 연결·실행 버전 확인");
            var startup = await ServicePipe.Client().ReadStartupStatusAsync(cancellation);
            // The pipe status must report success, a protected service, healthy startup and
            // exactly version 1.11.1, or the install is treated as failed and rolled back.
            if (!startup.Ok || !startup.ProtectedService || !startup.StartupHealthy || startup.Version != PackageVersion)
                throw new IOException("설치한 서비스의 연결·버전을 확인하지 못했습니다. 설치를 완료하지 않았습니다.");
            step("시작 메뉴 바로가기 등록");
            DesktopRegistration.Register(newRoot);
            step("자동 시작 설정 적용");
            // Auto start is switched on only for type 2; type 4 also gets the service start
            // disabled again after the new runtime was started.
            DesktopRegistration.SetAutoStart(installedStartType == 2);
            if (installedStartType == 4)
                ServiceControl.DisableStart();
            step("서비스·자동 시작 등록 확인");
            VerifyInstalledStartup(newRuntime, installedStartType);
            try
            {
                UpdateReportStore.ConfirmVerifiedInstallation(
                    ServiceLayout.DataRoot,
                    PackageVersion);
            }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException or JsonException)
            {
                // The parent-retryable report remains; status reporting never
                // turns an already verified replacement into a rollback.
            }
            PackageRetention.CleanupInstalled(previous.Installed
                ? Path.GetDirectoryName(ServiceLayout.RuntimeFromCommand(previous.BinaryPath))
                : null);
        }
        catch
        {
            // Rollback uses its own 25-second token so it can still run when the caller's token is
            // what cancelled the install.
            using var rollback = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            if (changedService)
            {
                try
                {
                    await ServiceControl.StopAsync(rollback.Token);
                    if (previous.Installed)
                    {
                        var oldRuntime = ServiceLayout.RuntimeFromCommand(previous.BinaryPath);
                        ServiceControl.Configure(oldRuntime, previous.StartType == 2);
                        var oldRoot = Path.GetDirectoryName(oldRuntime)!;
                        // Shortcuts and auto start are restored only if the old package folder
                        // still holds the console executable; otherwise they are removed.
                        if (File.Exists(Path.Combine(oldRoot, "Galnolio.Console.exe")))
                        {
                            DesktopRegistration.Register(oldRoot);
                            DesktopRegistration.SetAutoStart(previous.StartType == 2);
                        }
                        else
                            DesktopRegistration.Unregister();
                        // The old service is started again only if it was running before, and a
                        // previously disabled service is disabled again afterwards.
                        if (previous.Running)
                            await ServiceControl.StartAsync(rollback.Token);
                        if (previous.StartType == 4)
                            ServiceControl.DisableStart();
                    }
                    else
                    {
                        // With no previous service, rollback removes the newly installed service
                        // and its desktop registration.
                        await ServiceControl.RemoveAsync(rollback.Token);
                        DesktopRegistration.Unregister();
                    }
                }
                catch (Exception ex)
                {
                    // A rollback failure is wrapped and thrown in place of the install failure,
                    // with the rollback exception as the inner exception.
                    throw new IOException("설치에 실패했고 이전 서비스 복원도 완료하지 못했습니다. 유지보수에서 복구를 실행해 주세요. 설정과 이전 파일은 보존했습니다.", ex);
                }
            }
            else if (previous.Running)
            {
                try { await ServiceControl.StartAsync(rollback.Token); }
                catch { /* Preserved; report the original failure. */ }
            }
            throw;
        }

        // Ensures the target data folder holds auth.json. An existing file is validated and loaded
        // through AuthStore. Otherwise the parent authentication is copied from sourceData, which
        // must have it, along with drafts and any server connection the target lacks.
        void InitializeTarget(string target)
        {
            FileProtection.CreateTrustedDirectory(target, recursive: false);
            var authPath = Path.Combine(target, "auth.json");
            if (File.Exists(authPath))
            {
                FileProtection.Validate(authPath, false, false);
                _ = new AuthStore(target);
                return;
            }
            ServiceLayout.RejectReparsePoints(Path.Combine(sourceData, "auth.json"));
            var authState = new AuthStore(sourceData).State
                ?? throw new IOException("먼저 설정 앱에서 부모 비밀번호를 등록해 주세요.");
            ServiceLayout.RejectReparsePoints(Path.Combine(sourceData, "ui-draft.json"));
            var settings = new DraftStore(new PathProvider(sourceData)).Load();
            var connection = new ServerConnectionStore(sourceData, false).Load();
            // CreateNew makes this throw rather than overwrite if auth.json appeared in the
            // meantime, and Flush(true) forces the data to disk before the file is protected.
            using (var stream = new FileStream(authPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, authState);
                stream.Flush(true);
            }
            FileProtection.ProtectFile(authPath, false);
            // Existing drafts in the target are kept; source settings are written only when the
            // target has none.
            if (!File.Exists(Path.Combine(target, "ui-draft.json")))
                new DraftStore(new PathProvider(target)).Save(settings);
            if (connection is not null && !File.Exists(Path.Combine(target, "server-connection.bin")))
            {
                new ServerConnectionStore(target, true).Save(connection);
                FileProtection.ProtectFile(Path.Combine(target, "server-connection.bin"), false);
            }
        }
    }

    public static Dictionary<string, byte[]> ReadPackage(string sourceDirectory)
    {
        var values = new Dictionary<string, byte[]>();
        foreach (var file in ServiceLayout.PackageFiles)
        {
            var path = Path.Combine(sourceDirectory, file);
            ServiceLayout.RejectReparsePoints(path);
            if (!File.Exists(path) || new FileInfo(path).Length > RuntimePayload.MaximumSize(file))
                throw new IOException($"배포 파일이 없거나 너무 큽니다: {file}");
            if (ServiceLayout.CorePackageFiles.Contains(file)
                && (file.EndsWith(".exe", StringComparison.Ordinal) || file.EndsWith(".dll", StringComparison.Ordinal))
                && FileVersionInfo.GetVersionInfo(path).FileVersion != $"{PackageVersion}.0")
                throw new IOException($"서로 다른 버전의 파일이 섞여 있습니다: {file}");
            values.Add(file, File.ReadAllBytes(path));
        }
        RuntimePayload.Validate(values);
        return values;
    }

    /// <summary>
    /// Returns true only when an uninstall left files scheduled for deletion at the next restart.
    /// Every exception is annotated with the last stage name reached and rethrown.
    /// </summary>
    public static async Task<bool> ApplyAuthorizedAsync(
        string action, MaintenanceAuthorization? authorization, string? sourceDirectory, string? sourceData, CancellationToken token)
    {
        if (authorization is null)
            throw new UnauthorizedAccessException("작업하려면 부모 비밀번호를 다시 입력해야 합니다.");
        var stage = "Windows 관리자 권한 확인";
        try
        {
            RequireAdministrator();
            stage = "다른 업데이트 작업 확인";
            // The lock is taken only when the data root exists. Install passes ownsUpdateLease so
            // InstallAsync does not reopen the same file, which would fail against this
            // FileShare.None handle.
            using var updateLease = Directory.Exists(ServiceLayout.DataRoot)
                ? new FileStream(
                    Path.Combine(ServiceLayout.DataParent, "auto-update.lock"),
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None)
                : null;
            stage = "부모 승인 확인";
            // The authorization is consumed for this action and its authentication root before any
            // change is made.
            authorization.Consume(MaintenanceAuthorization.AuthenticationRoot(action, sourceData), action);
            stage = "이전 자동 업데이트·복구 예약 정리";
            // Pending automatic updates are cancelled only when the lock is held and the action is
            // install, remove or remove-data.
            if (updateLease is not null && action is "install" or "remove" or "remove-data")
                AutomaticUpdater.CancelForMaintenance();
            token.ThrowIfCancellationRequested();
            stage = MaintenanceAuthorization.Label(action);
            switch (action)
            {
                case "install":
                    await InstallAsync(
                        sourceDirectory!,
                        sourceData ?? throw new IOException("설정 경로가 없습니다."),
                        token,
                        value => stage = value,
                        ownsUpdateLease: updateLease is not null);
                    return false;
                case "start":
                    await ServiceControl.StartAsync(token);
                    return false;
                case "auto-on":
                    DesktopRegistration.SetAutoStart(true);
                    return false;
                case "auto-off":
                    DesktopRegistration.SetAutoStart(false);
                    return false;
                case "remove":
                    return await UninstallAsync(deleteData: false, token);
                case "remove-data":
                    return await UninstallAsync(deleteData: true, token);
                default:
                    throw new ArgumentException("지원하지 않는 유지 관리 작업입니다.");
            }
        }
        catch (Exception ex)
        {
            MaintenanceError.Annotate(ex, stage);
            throw;
        }
    }

    /// <summary>
    /// Removes the service and desktop registration first, then the owned package folders and
    /// payload files, and finally the data if asked. It returns whether any deletion was deferred
    /// to the next restart.
    /// </summary>
    private static async Task<bool> UninstallAsync(bool deleteData, CancellationToken token)
    {
        if (ServiceControl.Query().Installed)
        {
            DesktopRegistration.DisableForNormalStop();
            await ServiceControl.RemoveAsync(token);
        }
        DesktopRegistration.Unregister();
        var pendingRestart = false;
        var retainedFiles = new List<string>();
        if (Directory.Exists(ServiceLayout.PackagesRoot))
        {
            ServiceLayout.RejectReparsePoints(ServiceLayout.PackagesRoot);
            foreach (var package in PackageRetention.OwnedPackages(ServiceLayout.PackagesRoot))
                if (ServiceLayout.IsTrustedRuntimePath(Path.Combine(package, "Bralazo.Runtime.exe")))
                {
                    var result = InstalledPackageFiles.Remove(
                        ServiceLayout.PackagesRoot,
                        package,
                        file => RemoveOwnedFile(file, ServiceLayout.InstallRoot),
                        directory =>
                        {
                            if (!MoveFileExW(directory, null, MoveFileDelayUntilReboot))
                                throw new IOException("재부팅 후 설치 폴더 정리를 예약하지 못했습니다.");
                        });
                    pendingRestart |= result.PendingRestart;
                    if (result.RetainedUnknownFiles) retainedFiles.Add(package);
                }
        }
        foreach (var file in ServiceLayout.PayloadFiles)
            pendingRestart |= RemoveOwnedFile(Path.Combine(ServiceLayout.InstallRoot, file), ServiceLayout.InstallRoot);
        // If any package kept files with no ownership record, this throws after the service is
        // removed and before data deletion, so settings stay; up to three locations are listed.
        if (retainedFiles.Count > 0)
            throw new IOException(
                "서비스와 바로가기는 제거했지만, 소유 기록을 확인할 수 없는 파일을 보존했습니다. 설정도 보존했습니다. "
                + $"남은 위치: {string.Join(" · ", retainedFiles.Take(3))}. "
                + "설치 파일을 다시 실행해 복구한 뒤 제거하거나 이 위치의 파일을 확인해 주세요.");
        // Walks the data tree depth-first with a stack, rejecting reparse points at every entry,
        // and aborts before deleting anything once files and directories together exceed 20,000.
        if (deleteData && Directory.Exists(ServiceLayout.DataRoot))
        {
            ServiceLayout.RejectReparsePoints(ServiceLayout.DataRoot);
            var files = new List<string>();
            var directories = new List<string>();
            var pending = new Stack<string>();
            pending.Push(ServiceLayout.DataRoot);
            while (pending.TryPop(out var current))
            {
                ServiceLayout.RejectReparsePoints(current);
                foreach (var entry in Directory.EnumerateFileSystemEntries(current))
                {
                    ServiceLayout.RejectReparsePoints(entry);
                    if (Directory.Exists(entry))
                    {
                        directories.Add(entry);
                        pending.Push(entry);
                    }
                    else
                        files.Add(entry);
                    if (files.Count + directories.Count > 20_000)
                        throw new IOException("설정 폴더의 파일 수가 너무 많아 자동 제거를 중단했습니다.");
                }
            }
            foreach (var file in files)
                pendingRestart |= RemoveOwnedFile(file, ServiceLayout.DataRoot);
            // Longest paths are deleted first so children go before parents, and only empty
            // directories are deleted because files deferred to restart still occupy theirs.
            foreach (var directory in directories.OrderByDescending(path => path.Length))
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    Directory.Delete(directory);
            if (!Directory.EnumerateFileSystemEntries(ServiceLayout.DataRoot).Any())
                Directory.Delete(ServiceLayout.DataRoot);
        }
        return pendingRestart;
    }

    /// <summary>
    /// Returns true only when deletion was deferred to the next restart; a missing file returns
    /// false. The root is trimmed and given one separator, so for root C:\X the file C:\X2\f is
    /// rejected as outside.
    /// </summary>
    private static bool RemoveOwnedFile(string file, string root)
    {
        var path = Path.GetFullPath(file);
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new IOException("정리 경로가 설치 폴더 밖입니다.");
        ServiceLayout.RejectReparsePoints(path);
        if (!File.Exists(path)) return false;
        try { File.Delete(path); return false; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A delete that fails with an I/O or access error is scheduled for the next restart
            // instead; if that scheduling fails too, this throws.
            if (!MoveFileExW(path, null, MoveFileDelayUntilReboot))
                throw new IOException("사용 중인 파일의 재부팅 후 정리를 예약하지 못했습니다.", ex);
            return true;
        }
    }

    public static void RequireAdministrator()
    {
        // Checks the current process token for the Administrators role; under UAC an unelevated
        // token does not pass this check.
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("설치·업데이트·자동 시작 변경·제거에는 Windows 관리자 승인이 필요합니다.");
    }
}
