/*
 * Handles one runtime request under _gate, so commands read and change engine state one at a time.
 * Commands that need no session are answered first: status, time-info, emergency pause, login,
 * registration, password change and recovery, logout, and the refused shutdown redemption. Every
 * other command needs a valid session for the caller, a one-time action approval when
 * ParentActions requires one, and control readiness for commands that depend on it. Most
 * state-changing commands break to a shared tail that runs Tick(false) and returns fresh status.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Galnolio.Shared;
using KidTimeGuard.Win.Core.Scheduling;

namespace Bralazo.Runtime;

public sealed partial class RuntimeEngine
{
    public RuntimeReply Handle(RuntimeRequest request, string caller)
    {
        lock (_gate)
        {
            // A null or empty command is treated as "status".
            string command = string.IsNullOrEmpty(request.Command) ? "status" : request.Command;
            // One timestamp serves the whole request, so approval expiry and usage changes use the
            // same instant.
            var now = _clock.GetUtcNow();
            switch (command)
            {
                case "status": return Status(request.Token, caller);
                case "time-info": return ChildTimeInfoReply();
                case "emergency-pause": return EmergencyPauseReply();
                case "login" or "authorize-action": return Login(request, caller);
                case "register":
                    // Registration is only possible while no password exists; later changes must
                    // go through change-password.
                    return _auth.State is not null
                        ? Failure("ALREADY_REGISTERED", "부모 비밀번호가 이미 등록되어 있습니다. 비밀번호 변경을 이용해 주세요.")
                        : Change(request, "auth.registered", caller);
                case "change-password":
                    // VerifyPassword returns null on success, so Change runs only after the
                    // current password matched.
                    return VerifyPassword(request.Password, "auth.failed") ?? Change(request, "auth.changed", caller);
                case "recover-password":
                    if (_auth.State?.RecoveryEnabled != true)
                        return Failure("RECOVERY_DISABLED", "복구 코드 사용이 꺼져 있습니다.");
                    // Recovery codes count against the same failure limit and lockout length as
                    // passwords.
                    if (!_auth.VerifyRecoveryCode(request.RecoveryCode ?? "", _draft.FailedAttempts, _draft.LockoutMinutes))
                    {
                        Record("auth", "auth.failed");
                        // IsLocked is read after the failed attempt, so the attempt that triggers
                        // the lock already reports AUTH_LOCKED.
                        return Failure(_auth.IsLocked ? "AUTH_LOCKED" : "RECOVERY_CODE", _auth.IsLocked ? LockedMessage() : "복구 코드가 맞지 않습니다.");
                    }
                    return Change(request, "auth.recovered", caller);
                case "logout":
                    // A missing or foreign token ends nothing and still gets a status reply.
                    if (request.Token is { } ended && SessionValid(ended, caller))
                    {
                        _sessions.Remove(ended);
                        // Keys are copied to an array before removal so the dictionary isn't
                        // changed while it is being enumerated.
                        foreach (var key in _approvals.Where(pair => pair.Value.Session == ended).Select(pair => pair.Key).ToArray()) _approvals.Remove(key);
                        if (_editingOwner == ended) ClearEditingGrace();
                    }
                    return Status(null, caller);
                case "redeem-shutdown":
                    // This engine always refuses ticket redemption with SERVICE_ONLY.
                    return Failure("SERVICE_ONLY", "종료 승인은 설치된 관리 서비스에서만 사용할 수 있습니다.");
            }
            if (!SessionValid(request.Token, caller))
                return Failure("AUTH_REQUIRED", "부모 재인증이 필요합니다.");
            // Remove consumes the approval even when it doesn't match, so each approval works at
            // most once. The command, session and caller must all match, and the approval must not
            // have expired.
            if (ParentActions.RequiresApproval(command) &&
                (request.ActionApproval is not { } approval || !_approvals.Remove(approval, out var permit) ||
                 permit.Command != command || permit.Session != request.Token || permit.Caller != caller || permit.Expires <= now))
                return Failure("APPROVAL_REQUIRED", "부모 승인이 만료되었거나 작업과 일치하지 않습니다. 비밀번호를 다시 입력해 주세요.");
            var readiness = ControlReadiness();
            // These commands fail while recovery or boot control is pending, using the
            // cancel-extra-time reason and message from readiness.
            if (RequiresHealthyControl(command) && (ControlRecoveryRequired || BootControlPending))
                return Failure(readiness.CancelExtraTimeBlockReason!, readiness.CancelExtraTimeBlockMessage!);
            if (RequiresReadyControl(command) && readiness.GrantExtraTimeBlockReason is { } blocked)
                return Failure(blocked, readiness.GrantExtraTimeBlockMessage!);
            RuntimeReply reply;
            switch (command)
            {
                case "get-settings":
                    reply = Status(request.Token, caller);
                    // A clone is returned so the reply can't change the live draft.
                    reply.Draft = Clone(_draft);
                    reply.WasMigrated = _store.WasMigrated;
                    reply.Notice = _loadError ?? _store.LoadNotice;
                    reply.ShortcutKey = _draft.ShortcutKey;
                    return reply;
                case "save-settings": return SaveSettings(request, caller);
                case "get-history":
                    reply = Status(request.Token, caller);
                    reply.History = [.. _draft.ChangeHistory];
                    return reply;
                case "get-events":
                    reply = Status(request.Token, caller);
                    reply.Events = _log.ReadRecent();
                    return reply;
                case "get-server-connection" or "save-server-connection" or "forget-server-connection":
                    return ServerConnectionRequest(request, caller);
                case "repair-control-state": return RepairControlState(request, caller);
                // Break falls through to Tick(false) and a status reply.
                case "sync-now": RequestSynchronization(); break;
                case "grant-extra-time":
                    // Grant rejects bad minute counts with an ArgumentException, whose message is
                    // returned as EXTRA_TIME.
                    try { _usage.Grant(request.ExtraMinutes, now); }
                    catch (ArgumentException error) { return Failure("EXTRA_TIME", error.Message); }
                    Record("usage", "usage.extra-granted");
                    break;
                case "cancel-extra-time":
                    if (readiness.CancelExtraTimeBlockReason is { } cancelBlocked)
                        return Failure(cancelBlocked, readiness.CancelExtraTimeBlockMessage!);
                    // The caller's expected end time and revision must still match, so a cancel
                    // based on a stale view is refused.
                    if (!_usage.CancelExtra(request.ExpectedExtraUntilUtc, request.ExpectedExtraRevision, now))
                        return Failure("EXTRA_TIME_CHANGED", "추가 허용이 이미 바뀌었거나 끝났습니다. PC 상태를 다시 확인해 주세요.");
                    Record("usage", "usage.extra-cancelled");
                    break;
                case "confirm-usage":
                    if (UsageConfirmationReadiness() is { Reason: { } reason, Message: var reasonMessage })
                        return Failure(reason, reasonMessage!);
                    // USAGE_SECONDS gets the range message; any other error code means the record
                    // changed since the caller read it.
                    if (_usage.ConfirmAccounting(request.UsageConfirmationId ?? "", request.ConfirmedUsageSeconds,
                            request.ObservedUsageTicks, now, _clock.LocalTimeZone, _draft.DayBoundary,
                            _shutdown.PendingCalendarCorrection) is { } usageError)
                        return Failure(usageError, usageError == "USAGE_SECONDS"
                            ? "사용 시간은 0초~7일 범위로 입력해 주세요."
                            : "사용 기록이 그 사이 바뀌었습니다. PC 기록을 다시 읽고 확인해 주세요.");
                    // Clearing the cache makes the next time-info request recompute the child's
                    // time.
                    _childTimeInfoCache = null;
                    Record("usage", "usage.confirmed");
                    break;
                case "acknowledge-clock":
                    AcknowledgeTime();
                    _childTimeInfoCache = null;
                    Record("protection", "protection.clock-approved");
                    RequestSynchronization();
                    break;
                case "repair-policy":
                    // Repair runs only while the stored policy failed to load.
                    if (_loadError is null)
                        return Failure("POLICY_NOT_DAMAGED", "시간표를 정상적으로 읽고 있어 복구할 필요가 없습니다.");
                    var repaired = RecoveryPolicy();
                    _store.Repair(repaired);
                    ApplySavedDraft(repaired);
                    _loadError = null;
                    // Opens a five-minute repair period for the repaired policy.
                    _repairUntil = now.AddMinutes(5);
                    Record("protection", "protection.policy-repaired");
                    break;
                case "enable-shutdown":
                    // A second, explicit confirmation is needed, and real shutdown is only enabled
                    // in the service with shutdown available.
                    if (!request.ConfirmNormalShutdown)
                        return Failure("CONFIRM_REQUIRED", "실제 종료 켜기를 한 번 더 확인한 뒤 다시 시도해 주세요.");
                    if (!_service || !_shutdown.Available)
                        return Failure("SHUTDOWN_UNAVAILABLE", "설치 전 미리보기에서는 실제 종료를 켤 수 없습니다. 관리 서비스를 설치한 뒤 다시 시도해 주세요.");
                    _shutdown.Enable(_draft.ActivationGraceSeconds);
                    Record("shutdown", "shutdown.enabled");
                    break;
                case "disable-shutdown":
                    _shutdown.Disable();
                    Record("shutdown", "shutdown.disabled");
                    break;
                case "cancel-remote-shutdown":
                    // The receipt id and revision must match the caller's view, and its state must
                    // still be cancellable.
                    if (_remoteShutdown.Receipt is not { } receipt || receipt.Id != request.ExpectedRemoteShutdownId ||
                        receipt.Revision != request.ExpectedRemoteShutdownRevision || !RemoteShutdownStates.CanCancel(receipt.State))
                        return Failure("REMOTE_SHUTDOWN_CHANGED", "웹 종료 요청이 이미 바뀌었거나 전달되었습니다. PC 상태를 다시 확인해 주세요.");
                    _remoteShutdown.Cancel();
                    Record("command", "remote-shutdown.cancelled");
                    RequestSynchronization();
                    break;
                case "bypass-boot" or "resume-boot":
                    // Needs a boot tracker whose snapshot identifies the current boot.
                    if (_boot is not { Snapshot.Known: true })
                        return Failure("BOOT_UNKNOWN", "현재 Windows 부팅을 확인할 수 없어 이번 부팅 설정을 바꾸지 않았습니다. 관리 서비스에서 다시 시도해 주세요.");
                    _boot.SetBypass(command == "bypass-boot");
                    Record("shutdown", command == "bypass-boot" ? "shutdown.boot-bypassed" : "shutdown.boot-resumed");
                    break;
                case "preview-warning" or "cancel-warning":
                    // Warning demos are refused in the service and run only in the preview.
                    if (_service)
                        return Failure("PREVIEW_ONLY", "모의 경고는 설치 전 미리보기에서만 사용할 수 있습니다.");
                    if (command == "preview-warning") _simulation.StartDemo(now);
                    else _simulation.CancelDemo();
                    break;
                case "stop-runtime" or "stop-preview":
                    Record("system", "runtime.stop-requested");
                    // Returns at once without Tick; the stop itself is left to the _normalStop
                    // callback.
                    StopRequested = true;
                    _normalStop?.Invoke();
                    return Status(request.Token, caller);
                default:
                    return Failure("UNKNOWN_COMMAND", "지원하지 않는 요청입니다. 앱과 실행부 버전을 확인해 주세요.");
            }
            Tick(false);
            return Status(request.Token, caller);
        }
    }

    /// <summary>
    /// Both login and action approval issue a session. Only authorize-action also issues an
    /// approval, and only for actions that require one.
    /// </summary>
    private RuntimeReply Login(RuntimeRequest request, string caller)
    {
        bool authorizeAction = request.Command == "authorize-action";
        if (authorizeAction && (request.Action is null || !ParentActions.RequiresApproval(request.Action)))
            return Failure("INVALID_ACTION", "승인할 수 없는 작업입니다.");
        if (VerifyPassword(request.Password, authorizeAction ? "auth.action-denied" : "auth.failed") is { } refused) return refused;
        var now = _clock.GetUtcNow();
        var token = IssueSession(caller);
        var reply = Status(token, caller);
        reply.Token = token;
        if (authorizeAction)
        {
            // Expired approvals are purged on each new approval, so unused ones don't pile up.
            foreach (var expired in _approvals.Where(pair => pair.Value.Expires <= now).Select(pair => pair.Key).ToArray()) _approvals.Remove(expired);
            // 32 random bytes, written as 64 hex characters.
            var approval = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // The approval is tied to the action, the new session and the caller, and lasts two
            // minutes.
            _approvals[approval] = new(request.Action!, token, caller, now.AddMinutes(2));
            reply.ActionApproval = approval;
            Record("auth", "auth.action-approved");
        }
        else
        {
            // Only a plain login opens the editing grace period; zero minutes turns it off.
            if (_draft.EditingGraceMinutes > 0) { _editingUntil = now.AddMinutes(_draft.EditingGraceMinutes); _editingOwner = token; }
            Record("auth", "auth.succeeded");
        }
        return reply;
    }

    private RuntimeReply? VerifyPassword(string? password, string failedEvent)
    {
        if (_auth.State is null) return Failure("SETUP_REQUIRED", "부모 비밀번호를 먼저 등록해 주세요.");
        // Windows Hello is never requested, so the password is always checked.
        if (_auth.Verify(password ?? "", useWindowsHello: false, _draft.FailedAttempts, _draft.LockoutMinutes)) return null;
        Record("auth", failedEvent);
        return Failure(_auth.IsLocked ? "AUTH_LOCKED" : "AUTH_FAILED", _auth.IsLocked ? LockedMessage() : "부모 비밀번호가 맞지 않습니다.");
    }

    /// <summary>
    /// Shows the lock's end in the local time zone as "MM.dd HH:mm:ss"; with no lock, the time part
    /// is empty.
    /// </summary>
    private string LockedMessage() => "인증이 잠겨 있습니다. 다시 시도: " + (_auth.State?.LockedUntil is { } until
        ? TimeZoneInfo.ConvertTime(until, _clock.LocalTimeZone).ToString("MM.dd HH:mm:ss") : "");

    private RuntimeReply SaveSettings(RuntimeRequest request, string caller)
    {
        if (request.Draft is not { } draft) return Failure("INVALID_SETTINGS", "저장할 설정이 비어 있습니다.");
        // Saving is blocked while the loaded policy is damaged; repair-policy has to clear
        // _loadError first.
        if (_loadError is not null) return Failure("INVALID_SETTINGS", _loadError);
        try { _store.Save(draft); }
        catch (InvalidDataException error) { return Failure("INVALID_SETTINGS", error.Message); }
        // The draft is applied only after the store accepted and saved it.
        ApplySavedDraft(draft);
        Record("settings", "draft.saved");
        RequestSynchronization();
        Tick(false);
        var reply = Status(request.Token, caller);
        reply.Draft = Clone(_draft);
        return reply;
    }

    private void ApplySavedDraft(KidTimeGuard.Win.Models.SettingsDraft draft)
    {
        // The plan and plan key are rebuilt from the new draft, so any change in its serialized
        // form gives a new key. The shutdown force mode is updated, and the child-time cache is
        // cleared.
        _draft = draft; _plan = WeeklySchedulePlan.Create(_draft);
        _planKey = SimulationState.Key(JsonSerializer.Serialize(_draft));
        _shutdown.ConfigureForce(_draft.ForceShutdown);
        _childTimeInfoCache = null;
    }
}
