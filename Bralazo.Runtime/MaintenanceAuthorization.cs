/*
 * Authorizes a maintenance action by checking the parent password and returns a single-use
 * authorization that expires two minutes later. It first picks the data root: the service data
 * folder, or for a first install the given source folder. If the service, or a preview holding
 * runtime.lock, is running, the password is checked over its pipe. For a preview install the
 * preview is also asked to stop, and the code waits on its lock. Otherwise stored credentials are
 * verified while runtime.lock is held. Consume later spends the authorization for the same root
 * and action, and MaintenanceError formats failures with a stage tag.
 */
using System.ComponentModel;
using Galnolio.Platform;
using Galnolio.Shared;
using KidTimeGuard.Win.Models;
using KidTimeGuard.Win.Storage;

namespace Bralazo.Runtime;

public sealed class MaintenanceAuthorization {
    /// <summary>
    /// Also acts as the list of known actions: other methods call it and discard the result just so
    /// an unknown action throws ArgumentException.
    /// </summary>
    public static string Label(string action) => action switch {
        "install" => "설치·업데이트·복구",
        "start" => "서비스 시작",
        "auto-on" => "자동 시작 켜기",
        "auto-off" => "자동 시작 끄기",
        "remove" => "앱 제거 · 설정 보존",
        "remove-data" => "설정까지 모두 제거",
        _ => throw new ArgumentException("지원하지 않는 유지 관리 작업입니다.")
    };

    /// <summary>
    /// Returns the full path of sourceData only for an install while the service is not installed
    /// and DataRoot does not exist. Every other case uses DataRoot, and a first install without
    /// sourceData throws.
    /// </summary>
    internal static string AuthenticationRoot(string action, string? sourceData) {
        Label(action);
        var current = ServiceControl.Query();
        if (current.Installed) {
            // A malformed image path reports no running PID. Refuse that
            // before preview authentication or destructive actions proceed.
            ServiceControl.RequireOwnService(current);
        }
        return action == "install" &&
               !current.Installed &&
               !Directory.Exists(ServiceLayout.DataRoot)
            ? Path.GetFullPath(sourceData ??
                throw new IOException("최초 설치의 부모 설정 경로가 없습니다."))
            : ServiceLayout.DataRoot;
    }

    /// <summary>
    /// Performs the password check and opens one 120-second authorization.
    /// </summary>
    public static async Task<MaintenanceAuthorization> AuthenticateAsync(
        string password,
        string action,
        string? sourceData,
        CancellationToken token
    ) {
        ServiceInstaller.RequireAdministrator();
        var root = AuthenticationRoot(action, sourceData);
        // Any root other than DataRoot is treated as an unprotected preview store, which decides
        // how running is detected and which pipe is used.
        var protectedStore = root.Equals(
            ServiceLayout.DataRoot, StringComparison.OrdinalIgnoreCase);
        ServiceLayout.RejectReparsePoints(root);
        if (protectedStore) {
            // The service starts after the parent is trusted. Validate only
            // enough to read auth.json and inspect preview execution state.
            FileProtection.Validate(
                ServiceLayout.DataParent, allowUsers: false, inherit: false, createMissing: true);
            FileProtection.Validate(
                root, allowUsers: false, inherit: false, createMissing: true);
            FileProtection.Validate(
                Path.Combine(root, "auth.json"), allowUsers: false, inherit: false, createMissing: false);
        }
        var service = ServiceControl.Query();
        // The service counts as running from its service state, a preview when another process
        // holds runtime.lock.
        var serviceRunning = protectedStore ? service.Running : PreviewRunning(root);
        if (serviceRunning) {
            await AuthenticateRunningAsync(
                protectedStore ? ServicePipe.MaintenanceClient()
                               : ServicePipe.PreviewMaintenanceClient(root),
                password, action, root, protectedStore, token: token).ConfigureAwait(false);
            // The pipe exchange itself checked the password, so no stored verification follows.
            return new MaintenanceAuthorization(root, action, TimeProvider.System);
        }
        token.ThrowIfCancellationRequested();
        return AuthenticateStored(root, password, action, TimeProvider.System);
    }

    /// <summary>
    /// waitPreviewStop lets a caller replace the lock wait. The client's Token is cleared on every
    /// exit, and a failed preview install that had logged in is logged out before rethrowing.
    /// </summary>
    internal static async Task AuthenticateRunningAsync(
        RuntimeClient client,
        string password,
        string action,
        string root,
        bool protectedStore,
        Func<CancellationToken, Task>? waitPreviewStop = null,
        CancellationToken token = default
    ) {
        var previewInstall = action == "install" && !protectedStore;
        var authenticated = false;
        try {
            // Read startup counters without presenting a session. Authenticate
            // then locks attempts and shutdown to this one connection.
            await client.ReadStartupStatusAsync(token).ConfigureAwait(false);
            var login = await client.SendAsync(new RuntimeRequest {
                Command = "login",
                Password = password
            }, 6000, token).ConfigureAwait(false);
            // The reply must be ok with a valid session, its protected flag must match the kind of
            // store chosen, and the token must be 64 characters; any mismatch counts as a failed
            // password.
            if (login is not {
                    Ok: true,
                    SessionValid: true,
                    ProtectedService: var loginProtected
                } ||
                loginProtected != protectedStore ||
                string.IsNullOrEmpty(login.Token) ||
                login.Token.Length != 64) {
                throw new UnauthorizedAccessException(
                    login.Error ?? "부모 비밀번호를 확인하지 못했습니다.");
            }
            client.Token = login.Token;
            authenticated = true;
            // For every action other than installing over a preview, a successful login is enough:
            // the session is closed and the method returns.
            if (!previewInstall) {
                _ = await client.SendAsync(new RuntimeRequest { Command = "logout" }, 2000, token)
                    .ConfigureAwait(false);
                return;
            }

            // Only a real per-user execution process and its local lock are a
            // preview. Reject loopback/version readers and loading servers.
            if (client.IsService || login.ProcessId <= 0)
                throw new IOException("설치 전 실행부를 확인하지 못했습니다. 변경하지 않았습니다.");
            // This and every later reply are compared with the login reply by process id and
            // version, so a preview that restarted in between is rejected.
            var preview = await client.SendAsync(
                new RuntimeRequest { Command = "status" }, 2000, token).ConfigureAwait(false);
            if (!SamePreview(preview, login))
                throw new IOException("설치 전 실행부가 바뀌었습니다. 다시 실행해 주세요.");
            var approved = await client.SendAsync(new RuntimeRequest {
                Command = "authorize-action",
                Password = password,
                Action = "stop-runtime"
            }, 6000, token).ConfigureAwait(false);
            if (!SamePreview(approved, login) ||
                string.IsNullOrEmpty(approved.Token) || approved.Token.Length != 64 ||
                string.IsNullOrEmpty(approved.ActionApproval) ||
                approved.ActionApproval.Length != 64) {
                throw new UnauthorizedAccessException(
                    approved.Error ?? "기존 실행부의 정상 종료 승인을 확인하지 못했습니다.");
            }
            // The approval reply's new session token replaces the login token before stop-runtime
            // is sent.
            client.Token = approved.Token;
            client.ApproveAction("stop-runtime", approved.ActionApproval);
            var stop = await client.SendAsync(
                new RuntimeRequest { Command = "stop-runtime" }, 6000, token).ConfigureAwait(false);
            if (!SamePreview(stop, login))
                throw new IOException(stop.Error ?? "기존 실행부를 정상 종료하지 못했습니다.");
            // Completes only after the preview has released runtime.lock, or throws.
            await (waitPreviewStop is null
                ? WaitForPreviewStopAsync(root, token)
                : waitPreviewStop(token)).ConfigureAwait(false);
        } catch {
            if (previewInstall && authenticated) {
                try {
                    _ = await client.SendAsync(
                        new RuntimeRequest { Command = "logout" }, 2000, token).ConfigureAwait(false);
                } catch (Exception) {
                    // The preview lock remains authoritative: installation
                    // cannot replace anything while it is held.
                }
            }
            throw;
        } finally {
            client.Token = null;
        }
    }

    private static bool SamePreview(RuntimeReply value, RuntimeReply expected) =>
        value.Ok && !value.ProtectedService && value.SessionValid &&
        value.ProcessId == expected.ProcessId && value.Version == expected.Version;

    /// <summary>
    /// Polls every 100 ms for up to 12 seconds, about 120 tries, until runtime.lock opens
    /// exclusively. The deadline or the caller's token ends the wait with an
    /// OperationCanceledException. FileMode.Open never recreates the lock here.
    /// </summary>
    internal static async Task WaitForPreviewStopAsync(string root, CancellationToken token) {
        var guardLock = Path.Combine(Path.GetFullPath(root), "runtime.lock");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The helper waits on the same preview process. Keep this below the
        // pipe exchange timeout so handoff reports one explicit failure.
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        while (true) {
            deadline.Token.ThrowIfCancellationRequested();
            ServiceLayout.RejectReparsePoints(guardLock);
            // Opening with FileShare.None succeeds only when no other process has the file open,
            // which is taken as the preview having stopped; IO errors other than codes 32 and 33
            // propagate.
            try {
                using var probe = new FileStream(
                    guardLock, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                return;
            } catch (FileNotFoundException error) {
                // A verified ready response precedes locking. Disappearance of
                // the lock file is ambiguous and must never authorize replace.
                throw new IOException(
                    "기존 실행부의 종료 잠금을 확인하지 못했습니다. 설치하지 않았습니다.", error);
            } catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33) {
                // ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION: the preview
                // holds runtime.lock until its shutdown reaches final cleanup.
                await Task.Delay(100, deadline.Token).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// OpenOrCreate creates a missing lock. Success means nobody holds it, and the handle closes at
    /// once. Errors other than codes 32 and 33 propagate.
    /// </summary>
    private static bool PreviewRunning(string root) {
        var guardLock = Path.Combine(root, "runtime.lock");
        // Share flags are an observation, not an open window where a symlink
        // can move the protected lock to a chosen file.
        ServiceLayout.RejectReparsePoints(guardLock);
        try {
            using var probe = new FileStream(
                guardLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return false;
        } catch (IOException error) when ((error.HResult & 0xFFFF) is 32 or 33) {
            return true;
        }
    }

    /// <summary>
    /// Holds runtime.lock exclusively until it returns, so no other process can hold that lock
    /// while the store is read and the password verified.
    /// </summary>
    internal static MaintenanceAuthorization AuthenticateStored(
        string root, string password, string action, TimeProvider clock) {
        Label(action);
        ServiceLayout.RejectReparsePoints(root);
        var guardLock = Path.Combine(root, "runtime.lock");
        ServiceLayout.RejectReparsePoints(guardLock);
        using var guard = new FileStream(
            guardLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var store = new AuthStore(root, clock);
        if (store.State is null) {
            throw new UnauthorizedAccessException(
                "저장된 부모 인증 정보를 찾지 못해 작업을 중단했습니다.");
        }
        // Failed-attempt and lockout settings come from the draft store under the same root and
        // are passed to Verify.
        var draft = new DraftStore(new PathProvider(root)).Load();
        if (!store.Verify(password,
                useWindowsHello: false, draft.FailedAttempts, draft.LockoutMinutes)) {
            // When locked, the message adds LockedUntil in local time as MM.dd HH:mm:ss.
            throw new UnauthorizedAccessException(store.IsLocked
                ? "인증이 잠겨 있습니다. 다시 시도: " +
                  store.State.LockedUntil?.ToLocalTime()
                      .ToString("MM.dd HH:mm:ss")
                : "부모 비밀번호가 맞지 않습니다.");
        }
        return new MaintenanceAuthorization(root, action, clock);
    }

    /// <summary>
    /// The exchange runs first, so any call spends the authorization, even one that then fails, and
    /// a second call always throws. Created at time t, it expires at t+2 minutes, and a call
    /// exactly at t+2 already fails because of &lt;=. The root is compared after GetFullPath,
    /// ignoring case; the action must match exactly.
    /// </summary>
    internal void Consume(string root, string action) {
        if (Interlocked.Exchange(ref _consumed, 1) != 0 || _expires <= _clock.GetUtcNow() ||
            _action != action || !_root.Equals(Path.GetFullPath(root),
                StringComparison.OrdinalIgnoreCase)) {
            throw new UnauthorizedAccessException(
                "부모 승인이 만료되었거나 작업과 일치하지 않습니다. 비밀번호를 다시 입력해 주세요.");
        }
    }

    /// <summary>
    /// Private, so an authorization only comes from a successful pipe exchange or stored check.
    /// </summary>
    private MaintenanceAuthorization(string root, string action, TimeProvider clock) {
        _root = Path.GetFullPath(root);
        _action = action;
        _clock = clock;
        _expires = clock.GetUtcNow().AddMinutes(2);
    }

    private readonly string _action;
    private readonly string _root;
    private readonly TimeProvider _clock;
    private readonly DateTimeOffset _expires;
    /// <summary>
    /// 0 until Consume runs, then 1; changed only through Interlocked.Exchange.
    /// </summary>
    private int _consumed;
}

public static class MaintenanceError {
    private const string StageKey = "Galnolio.Maintenance.Stage";

    /// <summary>
    /// Stores the stage in Exception.Data for Describe; a later call for the same exception
    /// overwrites it.
    /// </summary>
    internal static void Annotate(Exception error, string stage) {
        error.Data[StageKey] = stage;
    }

    /// <summary>
    /// Exposes the native error code and failing handoff stage for support
    /// without printing paths or diagnostic logs from a parent computer.
    /// </summary>
    public static string Describe(Exception error) {
        // Builds three lines: stage, message and code. Without a stage it names the preparation
        // stage, and cancellation is worded as a timeout. A Win32Exception shows its native code,
        // anything else its HResult as eight hex digits, so -2147024864 becomes 0x80070020.
        var stage = error.Data[StageKey] as string ?? "유지 관리 준비";
        var message = error is OperationCanceledException
            ? "응답 시간이 초과되었습니다. 유지 관리에서 서비스 상태를 확인해 주세요."
            : error.Message;
        var code = error is Win32Exception native
            ? $"Windows 오류 {native.NativeErrorCode}"
            : unchecked($"0x{error.HResult:X8}");
        return $"실패 단계: {stage}\n{message}\n오류 코드: {code} · {error.GetType().Name}";
    }
}
