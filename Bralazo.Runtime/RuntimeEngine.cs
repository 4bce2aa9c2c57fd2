/*
 * Coordinates the runtime's scheduling and shutdown control. It holds the parent's settings draft
 * and weekly plan, and drives usage accounting, local scheduled shutdown, web-issued shutdown and
 * extra-time commands, boot sessions and an emergency hold. From these it builds child time info,
 * parent status replies and server sync snapshots. Tick is the periodic step. The Capture and
 * Complete pairs snapshot state and a loaded connection under _gate, let the caller talk to the
 * server, then drop any response whose connection generation or identity no longer matches. While
 * ControlRecoveryRequired or BootControlPending holds, control paths return early and no new
 * automatic shutdown is dispatched.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using Galnolio.Platform;
using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Models;
using KidTimeGuard.Win.Services;
using KidTimeGuard.Win.Storage;
using Galnolio.Shared;

namespace Bralazo.Runtime;

public sealed partial class RuntimeEngine
{
    /// <summary>
    /// Last projection built by BaseChildTimeInfo, together with the key it was built for; a cache
    /// hit only refreshes the live usage figures. It is set to null after calendar corrections,
    /// server time confirmation and control repair, so the next call rebuilds it.
    /// </summary>
    private ChildTimeInfoReplyCache? _childTimeInfoCache;
    private sealed record ChildTimeInfoReplyCache(string Key, ChildTimeInfo Value);
    private readonly RemoteShutdownController _remoteShutdown;
    private readonly IShutdownAction? _nativeShutdown;
    /// <summary>
    /// Id of the latest web shutdown command held back because the clock or calendar was not yet
    /// trusted. A sync is requested only the first time each id is held, and the field is cleared
    /// once a command is accepted.
    /// </summary>
    private string? _timeWakeCommandId;
    /// <summary>
    /// Parent-facing text used as the failure message of connection requests. Through
    /// _connectionReadError it is also the web sync and management error while the connection file
    /// cannot be read.
    /// </summary>
    private const string ServerConnectionReadFailureMessage =
        "웹 연결 정보를 읽지 못해 웹 요청과 업데이트를 보류합니다. PC에 저장된 시간표와 부모 인증은 유지됩니다. 파일 잠금·저장 권한을 확인하면 자동으로 다시 시도합니다. 계속 실패하면 부모 비밀번호로 승인한 뒤 새 등록 코드로 다시 연결하거나 연결 정보를 삭제해 주세요. 복구 전 기존 파일은 보존합니다.";
    private readonly ControlRecoveryCoordinator _controlRecovery;
    private readonly string _controlRoot;
    /// <summary>
    /// Set when boot or shutdown storage could not be read or resumed. It makes BootStoragePending
    /// true, which stops Tick before control evaluation until a later RefreshBootControl clears it.
    /// </summary>
    private bool _bootObservationPending;
    /// <summary>
    /// Boot marker id last seen, with the wall-clock time and timestamp of its first sighting.
    /// ObserveBoot receives these first-sighting values even when storage retries delay the
    /// observation across several ticks.
    /// </summary>
    private string? _observedStorageBoot;
    private DateTimeOffset _firstStorageObservationUtc;
    private long _firstStorageObservationTimestamp;
    private readonly AuthStore _auth;
    private readonly DraftStore _store;
    /// <summary>
    /// Enforcement clock wrapping _wallClock and the shutdown controller, used for schedule, usage
    /// and session decisions. _wallClock stays the raw source for notice deadlines, the sync timing
    /// check and boot observation timestamps.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly TimeProvider _wallClock;
    private readonly UsageController _usage;
    private readonly Func<bool> _hasUserSession;
    private readonly bool _settingsRecovered;
    private string? _lastProtection;
    private DateTimeOffset? _repairUntil;
    private readonly SimulationState _simulation;
    private readonly ShutdownController _shutdown;
    private string? _lastShutdownPhase;
    private readonly BootSession? _boot;
    private readonly Func<BootMarker?>? _readBoot;
    private readonly Action? _normalStop;
    private readonly bool _service;
    /// <summary>
    /// Key derived from the serialized draft. It is part of the projection and quota cache keys and
    /// is passed to the simulation, so any settings change invalidates those caches.
    /// </summary>
    private string _planKey;
    private SettingsDraft _draft;
    private WeeklySchedulePlan _plan;
    private string? _loadError;
    private ScheduleState? _lastState;
    private readonly EmergencyPauseController _emergency;
    /// <summary>
    /// Set at startup when web schedules are enabled and a connection exists or cannot be read;
    /// while the boot's startup grace remains it holds scheduled deadlines back. Cleared by
    /// CompleteInitialPolicyAttempt and by control repair.
    /// </summary>
    private bool _initialPolicyPending;
    /// <summary>
    /// Whether a server connection existed, or could not be ruled out, at startup. Legacy time
    /// verification begins only when this is true.
    /// </summary>
    private bool _initialServerConnection;
    private EventOutbox _outbox;
    private ParentChangeInbox _parentInbox;
    private ManualUpdateInbox _manualUpdates;
    /// <summary>
    /// Last update revision that triggered a sync, kept with the identity of the connection it came
    /// from, so each newer revision requests one sync per connection.
    /// </summary>
    private long _updateWakeRevision;
    private string? _updateWakeConnection;
    private bool _handoff;
    /// <summary>
    /// Same role as _timeWakeCommandId, but for extra-time commands held back until time is
    /// trusted.
    /// </summary>
    private string? _extraTimeWakeCommandId;
    /// <summary>
    /// Set when usage could not be measured or stored. With a daily allowance enabled, it makes the
    /// projection wait, makes the control plan end quota time at once, and makes the forecast treat
    /// every instant as due.
    /// </summary>
    private bool _usageUnavailable;
    /// <summary>
    /// Set when a usage sample was delayed. It blocks usage confirmation and CalendarReady until a
    /// later UpdateUsage succeeds.
    /// </summary>
    private bool _usageSampleDelayed;
    /// <summary>
    /// Id of the calendar correction already applied to in-memory session, permit and grace
    /// deadlines, so repeated reconciliation of one correction shifts them only once.
    /// </summary>
    private string? _memoryCalendarCorrectionId;
    /// <summary>
    /// Cached quota projection for CurrentControlEvaluation, with the key it was built for. It is
    /// rebuilt when the key changes or a cached boundary has passed.
    /// </summary>
    private string? _quotaEvaluationKey;
    private ChildTimeInfo? _quotaEvaluation;

    /// <summary>
    /// Builds the child's status reply. Usage is refreshed and control re-run with dispatch off, so
    /// the reply shows current phases without itself triggering a shutdown request.
    /// CapturePublicControl reuses it for the public control report.
    /// </summary>
    private RuntimeReply ChildTimeInfoReply()
    {
        UpdateUsage();
        RefreshControl(false);
        return new RuntimeReply
        {
            ProtectedService = _service,
            ChildTimeInfo = ProjectChildTimeInfo(),
            ShortcutKey = _draft.ShortcutKey
        };
    }

    /// <summary>
    /// Child info for the parent status reply; unlike ChildTimeInfoReply, it updates usage but does
    /// not re-run control.
    /// </summary>
    private ChildTimeInfo StatusChildTimeInfo()
    {
        UpdateUsage();
        return ProjectChildTimeInfo();
    }

    /// <summary>
    /// Layers the projection in order: base schedule info, then control holds from
    /// ApplyChildControlState, then an optional note about a web shutdown awaiting its connection,
    /// and finally the local check-time label and the usage-confirmation flag.
    /// </summary>
    private ChildTimeInfo ProjectChildTimeInfo()
    {
        var now = _clock.GetUtcNow();
        var info = ApplyChildControlState(BaseChildTimeInfo(now), now);
        // The note is added only when a web shutdown is pending, no native delivery is being
        // reported, and ControlDeadlines finds the connection missing, unreadable or no longer
        // matching the reservation's credential.
        if (_remoteShutdown.Pending &&
            NativeDeliveryPresentation == ShutdownDeliveryState.None &&
            ControlDeadlines(now).RemoteConnectionWaiting)
        {
            info = info with
            {
                ControlMessage = (info.ControlMessage ?? info.Message) +
                    " 예약된 웹 종료는 PC의 웹 연결 정보를 확인할 때까지 보류돼요. " +
                    "부모님께 웹 연결을 확인해 달라고 해 주세요. 저장된 시간표와 실제 종료 설정은 그대로 유지돼요."
            };
        }
        // Invariant culture keeps digits and separators fixed whatever the user locale; the label
        // ends with the time zone id after a middle dot.
        return info with
        {
            CheckedAtLabel = TimeZoneInfo.ConvertTime(info.CheckedAtUtc, _clock.LocalTimeZone)
                .ToString("yyyy.MM.dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                + " · " + _clock.LocalTimeZone.Id,
            UsageRequiresConfirmation = _usage.RecoveryRequired || _usage.RequiresConfirmation
        };
    }

    /// <summary>
    /// Computes the schedule-based child info, reusing the cached projection when nothing in its
    /// key has changed within the same minute.
    /// </summary>
    private ChildTimeInfo BaseChildTimeInfo(DateTimeOffset now)
    {
        // Any one of these puts the projection into waiting mode. && binds tighter than ||, so
        // missing usage counts only when today's daily allowance is enabled. A boot session with
        // unknown state also waits, while having no boot session does not.
        bool waiting = ControlRecoveryRequired || BootControlPending || _shutdown.ClockNeedsConfirmation ||
            CalendarReconciliationPending || _loadError != null ||
            CurrentDailyAllowance().Enabled && _usageUnavailable ||
            _shutdown.AwaitingFirstPolicy || _boot?.Snapshot.Known == false;
        // Control applies only with real shutdown enabled and the boot not bypassed; with no boot
        // session the bypass check passes.
        bool controlling = _shutdown.Enabled && _boot?.Snapshot.Bypassed != true;
        var usage = _usage.Snapshot;
        // Picks the server-state text by precedence: web schedules off; a recorded conflict,
        // rejection or missing authorization; an applied web version whose hash no longer matches
        // the local schedule, meaning local edits; an applied version; otherwise still waiting for
        // the first web schedule.
        string serverState = !_draft.WebScheduleEnabled ? "PC에 저장된 시간표"
            : SyncResult is "conflict" or "rejected" or "auth-required" ? "새 시간표 적용 확인이 필요해요"
            : _draft.WebAppliedVersion > 0 && WebSchedule.From(_draft).Hash() != _draft.WebAppliedHash ? "PC에서 바꾼 시간표를 사용 중이에요"
            : _draft.WebAppliedVersion > 0 ? "웹 시간표가 반영되어 있어요" : "웹 시간표를 기다리고 있어요";
        // Latest parent change time, or null when the history is empty, since Max throws on an
        // empty sequence.
        DateTimeOffset? changedAt = _draft.ChangeHistory.Count == 0 ? null
            : _draft.ChangeHistory.Max(row => row.OccurredAt);
        // The minute bucket (Unix seconds divided by 60) limits reuse to one minute; seconds 120
        // through 179 all fall in bucket 2. Usage enters through its forecast key, which stays
        // stable while remaining time counts down normally.
        string key = string.Join('|', _planKey, now.ToUnixTimeSeconds() / 60,
            waiting, controlling, UsageForecastCacheKey(usage, now, !waiting && controlling),
            _usage.LogicalDay, _syncSuccess, SyncResult, _clock.LocalTimeZone.ToSerializedString());
        // Local builder; it refreshes the cache with every projection it returns.
        ChildTimeInfo Build()
        {
            // The control date is the logical usage day at midnight. It is null while waiting, or
            // when the logical day does not parse as yyyy-MM-dd.
            DateTime? controlDate = waiting || !DateOnly.TryParseExact(_usage.LogicalDay, "yyyy-MM-dd",
                out var parsedDate) ? null : parsedDate.ToDateTime(TimeOnly.MinValue);
            var controlled = ChildScheduleProjection.Create(_plan, now, _clock.LocalTimeZone,
                _draft.DayBoundary, _draft.UseSchedule, usage, controlling,
                waiting, serverState, _syncSuccess, changedAt, controlDate, _draft);
            _childTimeInfoCache = new(key, controlled);
            return controlled;
        }
        // Cache hit: the schedule structure is reused and only the fields that change second by
        // second are refreshed from current usage.
        if (_childTimeInfoCache is { Key: var cachedKey, Value: var cached } && cachedKey == key)
        {
            // Seconds until the next block, rounded up and never negative. A block 90.2 seconds
            // away shows 91; one already passed shows 0.
            var remaining = cached.NextBlockedAtUtc is { } blockedAt
                ? Math.Max(0, (long)Math.Ceiling((blockedAt - now).TotalSeconds)) : (long?)null;
            // The cache is reused only while neither cached boundary has been reached. A null
            // boundary compares false, so a missing boundary never forces a rebuild.
            if (!(cached.NextBlockedAtUtc <= now) && !(cached.NextAllowedAtUtc <= now))
            {
                return cached with
                {
                    CheckedAtUtc = now,
                    UsedSeconds = usage.UsedSeconds,
                    RemainingDailySeconds = usage.RemainingSeconds,
                    RemainingContinuousSeconds = remaining,
                    CarriedSeconds = usage.CarriedSeconds,
                    CarryResetAtUtc = usage.CarryResetAtUtc,
                    CarryState = usage.CarryState
                };
            }
        }
        return Build();
    }

    /// <summary>
    /// Overlays control state on the base info as a priority chain, and the first condition that
    /// holds returns. The order is: unavailable storage, uncertain native delivery, unknown
    /// shutdown history, unconfirmed console delivery, emergency hold, awaiting first policy,
    /// calendar reconciliation, startup hold, clock confirmation, legacy time check, editing grace,
    /// an earlier web shutdown, boot grace, scheduled warning. Failing all of these, the allowed
    /// deadline is aligned and a remote clock note may be added.
    /// </summary>
    private ChildTimeInfo ApplyChildControlState(ChildTimeInfo info, DateTimeOffset now)
    {
        var delivery = NativeDeliveryPresentation;
        if (ChildUnavailableControlState(info, now, delivery) is { } unavailable) return unavailable;
        // Returns the earlier of two optional instants, or whichever one is present; two nulls
        // give null.
        static DateTimeOffset? Combine(DateTimeOffset? left, DateTimeOffset? right) =>
            left is null ? right : right is null || left.Value < right.Value ? left : right;
        var deadlines = ControlDeadlines(now);
        _ = deadlines.RemoteNotice;
        var remoteReceipt = _remoteShutdown.Receipt;
        DateTimeOffset? remoteDeadline = deadlines.RemoteDeadline;
        bool remoteCalendarWaiting = deadlines.RemoteCalendarWaiting;
        NoticeSnapshot? scheduledActivationNotice = deadlines.ScheduledNotice;
        var scheduledDeadline = deadlines.ScheduledDeadline;
        var firstDeadline = deadlines.FirstDeadline;
        // Delivery states where a shutdown was requested but the machine state is unknown or may
        // be suspended show as a hold. The hold uses the presentation's own state and message and
        // has no deadline.
        if (delivery is ShutdownDeliveryState.RequestedMachineStateUnknown or ShutdownDeliveryState.ConfirmedShutdownMayBeSuspended)
        {
            var state = ShutdownDeliveryPresentation.ControlState(delivery);
            var message = ShutdownDeliveryPresentation.Message(delivery);
            return ChildHoldingControlState(info, now, state, message);
        }
        if (ShutdownHistoryUncertain)
        {
            const string message = "이 부팅의 이전 종료 전달 여부를 확인할 수 없어 재시작 전 추가 종료 요청을 보류해요. 문서를 저장하고 부모님께 알려 주세요.";
            return ChildHoldingControlState(info, now, "shutdown-history-unknown", message);
        }
        if (delivery == ShutdownDeliveryState.RequestedNotConfirmedByConsole)
        {
            var state = ShutdownDeliveryPresentation.ControlState(delivery);
            var message = ShutdownDeliveryPresentation.Message(delivery);
            return ChildHoldingControlState(info, now, state, message);
        }
        long emergencyRemaining = _emergency.RemainingSeconds(_boot?.Id);
        if (ChildUnavailableControlState(info, now, delivery) is { } stillUnavailable) return stillUnavailable;
        // During the hold, the scheduled deadline is pushed past the hold's end, and a web
        // deadline inside the hold is shown at the hold's end. With a 120 second hold from 10:00,
        // a web deadline at 10:01 shows as 10:02, while one at 10:05 stays. The earlier of the two
        // is shown.
        if (emergencyRemaining > 0)
        {
            var emergencyUntil = now.AddSeconds(emergencyRemaining);
            var holdDeadline = ScheduledDeadlineAfterHold(now, scheduledDeadline, emergencyUntil);
            firstDeadline = Combine(holdDeadline, remoteDeadline is { } remote && remote < emergencyUntil
                ? emergencyUntil : remoteDeadline);
            const string emergencyMessage =
                "긴급 보류 중이에요. 부모 인증을 완료하지 않으면 보류가 끝난 뒤 원래 제한이 다시 적용돼요.";
            return ChildHoldingControlState(info, now, "emergency-hold",
                emergencyMessage, firstDeadline, emergencyRemaining);
        }
        // The first-policy hold applies only when no web deadline is active and startup dispatch
        // is not uncertain. It clears the next allowed time, because keepAllowance is false.
        if (_shutdown.AwaitingFirstPolicy && remoteDeadline is null &&
            !deadlines.StartupDispatchUncertain)
        {
            // With no web reservation awaiting clock verification, the child is told automatic
            // shutdown waits for the first schedule. Otherwise the message says the web shutdown
            // waits for server time.
            if (!remoteCalendarWaiting)
            {
                const string message =
                    "첫 시간표를 기다리고 있어요. 처음 시간표를 저장하기 전에는 시간표에 따른 자동 종료를 요청하지 않아요. 부모님이 웹에서 직접 요청한 종료는 따로 적용돼요.";
                return ChildHoldingControlState(info, now, "awaiting-first-policy", message,
                    keepAllowance: false);
            }
            const string clockMessage =
                "첫 시간표를 기다리고 있어요. 부모님이 예약한 웹 종료는 부팅 후 서버 시각을 다시 확인한 뒤 적용돼요. 인터넷에 연결하거나 부모 설정에서 PC 시각을 승인해 주세요.";
            return ChildHoldingControlState(info, now, "remote-clock-check", clockMessage, keepAllowance: false);
        }
        if (CalendarReconciliationPending)
        {
            const string message = "시각 확인 후 사용 기록을 보호 저장하지 못했어요. 부모님이 저장 공간과 관리 서비스를 확인해 주세요.";
            return ChildHoldingControlState(info, now, "needs-setup", message, firstDeadline);
        }
        // StartupHoldUntil is set only while InitialPolicyHolding, and ControlDeadlines has
        // already moved the deadlines past it.
        if (deadlines.StartupHoldUntil is not null)
        {
            const string message = "부팅 후 웹 변경을 먼저 확인하고 있어요. 준비 시간이 끝나면 PC에 저장된 설정을 적용해요.";
            return ChildHoldingControlState(info, now, "boot-preparing", message,
                firstDeadline);
        }
        if (_shutdown.ClockNeedsConfirmation)
        {
            const string message = "PC 시각 승인이 필요해요. 인터넷에 연결해 웹 변경을 확인하거나 부모 설정에서 PC 시각을 승인해 주세요. 마지막 승인 후 72시간이 지났거나 시각·시간대가 바뀌었을 수 있어요.";
            return ChildHoldingControlState(info, now, "clock-confirmation", message, firstDeadline);
        }
        // Applies during legacy time verification with real control active. A web deadline within
        // the remaining grace is announced as a web shutdown; otherwise the child sees a wait of
        // up to the grace seconds, with no deadline.
        if (LegacyTimeVerificationHolding && _shutdown.Enabled &&
            _boot?.Snapshot.Bypassed != true)
        {
            // Grace is rounded up to whole seconds, so 12.1 seconds remaining shows as 13.
            long graceSeconds = (long)Math.Ceiling(
                _shutdown.LegacyVerificationGraceRemaining.TotalSeconds);
            if (remoteDeadline is { } legacyRemoteDeadline && legacyRemoteDeadline <= now.AddSeconds(graceSeconds))
            {
                var warning = remoteReceipt?.State == "waiting"
                    ? "부모님이 웹에서 PC 종료를 예약했어요. 표시된 시각에 종료를 요청해요."
                    : "부모님이 웹에서 PC 종료를 요청했어요. 문서를 지금 저장해 주세요.";
                var warningState = remoteReceipt?.State == "waiting" ? "remote-waiting" : "shutdown-warning";
                return ChildHoldingControlState(info, now, warningState, warning, legacyRemoteDeadline);
            }
            string message = $"업데이트 후 PC 시각과 웹 변경을 확인하고 있어요. " +
                $"시간표에 따른 자동 종료를 최대 {graceSeconds}초 기다려요. " +
                "서버 확인이 끝나지 않으면 PC에 저장된 시간표를 적용해요.";
            // State stays "waiting" and ControlState is then overridden to "legacy-time-check", so
            // here the two fields differ.
            return ChildHoldingControlState(
                info,
                now,
                "waiting",
                message,
                null,
                graceSeconds) with { ControlState = "legacy-time-check" };
        }
        // In editing grace, a web deadline that comes first shows the web warning; otherwise the
        // child is told scheduled shutdown waits while settings are checked. ControlDeadlines has
        // already moved the deadlines past the grace.
        if (deadlines.EditingGrace)
        {
            var editingState = deadlines.RemoteFirst ? remoteReceipt?.State == "waiting" ? "remote-waiting"
                : "shutdown-warning" : "editing-grace";
            var editingMessage = deadlines.RemoteFirst ? remoteReceipt?.State == "waiting"
                ? "부모님이 웹에서 PC 종료를 예약했어요. 표시된 시각에 종료를 요청해요."
                : "부모님이 웹에서 PC 종료를 요청했어요. 문서를 지금 저장해 주세요."
                : "부모 설정을 확인하는 동안 시간표에 따른 종료를 잠시 기다리고 있어요.";
            return ChildHoldingControlState(info, now, editingState, editingMessage, firstDeadline);
        }
        // A web deadline wins a tie with the scheduled one, because the comparison is <=. A
        // receipt in state "waiting" marks a reservation for later; any other state is worded as
        // an immediate request.
        if (remoteDeadline is { } remoteAt && (scheduledDeadline is null || remoteAt <= scheduledDeadline.Value))
        {
            var warning = remoteReceipt?.State == "waiting"
                ? "부모님이 웹에서 PC 종료를 예약했어요. 표시된 시각에 종료를 요청해요."
                : "부모님이 웹에서 PC 종료를 요청했어요. 문서를 지금 저장해 주세요.";
            var warningState = remoteReceipt?.State == "waiting" ? "remote-waiting" : "shutdown-warning";
            return ChildHoldingControlState(info, now, warningState, warning, remoteAt);
        }
        // During the boot grace phase, the scheduled deadline is shown and the next allowed time
        // is kept.
        if (_shutdown.Enabled && _boot?.Snapshot.Bypassed != true &&
            _shutdown.Snapshot.Phase == "grace")
        {
            return ChildHoldingControlState(
                info,
                now,
                "boot-preparing",
                "부팅 후 준비 시간이에요. 준비가 끝나면 PC에 저장된 시간표를 적용해요.",
                scheduledDeadline,
                keepAllowance: true);
        }
        // A scheduled notice in its warning phase shows the save-your-work message with the
        // scheduled deadline.
        if (scheduledActivationNotice is { Phase: "warning" } && scheduledDeadline is { } scheduledAt)
        {
            return ChildHoldingControlState(info, now, "shutdown-warning",
                "곧 PC 사용 시간이 끝나요. 문서를 지금 저장해 주세요.", scheduledAt, keepAllowance: true);
        }
        // For an allowed state, the shown block time is replaced by the held scheduled deadline
        // when the two differ, and the label and remaining seconds are recomputed; a deadline 30.5
        // seconds away gives 31.
        if (info.State == "allowed" && scheduledDeadline != info.NextBlockedAtUtc)
        {
            info = info with
            {
                NextBlockedAtUtc = scheduledDeadline,
                NextBlockedLabel = scheduledDeadline is { } d ? BlockLabel(d, now) : null,
                RemainingContinuousSeconds = scheduledDeadline is { } remainingAt
                    ? Math.Max(0, (long)Math.Ceiling((remainingAt - now).TotalSeconds)) : null
            };
        }
        // A reservation awaiting clock verification either turns an unrestricted state into
        // remote-clock-check or appends the same explanation to the existing message. Other states
        // keep their State value.
        if (!remoteCalendarWaiting) return info;
        return info with
        {
            State = info.State == "unrestricted" ? "remote-clock-check" : info.State,
            ControlState = "remote-clock-check",
            ControlMessage = info.State == "unrestricted"
                ? "예약된 웹 종료는 부팅 후 서버 시각을 다시 확인한 뒤 적용돼요. 인터넷에 연결하거나 부모 설정에서 PC 시각을 승인해 주세요."
                : info.Message + " 예약된 웹 종료는 부팅 후 서버 시각을 다시 확인한 뒤 적용돼요. 인터넷에 연결하거나 부모 설정에서 PC 시각을 승인해 주세요."
        };
    }

    /// <summary>
    /// Snapshot for the command exchange, or null when stopping, when the connection file cannot be
    /// read, or when no connection exists. Remote shutdown authorization is first reconciled with
    /// the current web credential. The first flag says whether native shutdown can be dispatched
    /// now: it needs healthy control, service mode and a native action.
    /// </summary>
    public CommandSyncSnapshot? CaptureCommands()
    {
        lock (_gate)
        {
            if (StopRequested) return null;
            if (!TryReadServerConnection(out var connection)) return null;
            if (connection is not null)
                _remoteShutdown.ReconcileAuthorization(_auth.WebCredential(connection.DeviceId)?.CredentialId);
            return connection is null ? null : new(connection, new(
                !ControlRecoveryRequired && !BootControlPending && _service &&
                _nativeShutdown is not null,
                _boot?.Id,
                _draft.BootGraceSeconds,
                _auth.WebCredential(connection.DeviceId)?.CredentialId,
                _remoteShutdown.Receipt, _usage.ExtraReceipt(WebSchedule.ConnectionKey(connection))));
        }
    }

    /// <summary>
    /// Applies a command response only when the captured connection is still current by generation
    /// and control is healthy. The stored connection must match the sent one on device id, token
    /// and URL, and the response must name the same device. Extra-time commands are handled before
    /// the shutdown command.
    /// </summary>
    public void CompleteCommands(CommandSyncSnapshot sent, CommandSyncResponse response)
    {
        lock (_gate)
        {
            if (StopRequested || !CapturedServerConnectionIsCurrent(sent.Connection)) return;
            if (ControlRecoveryRequired || BootControlPending) return;
            if (!TryReadServerConnection(out var connection)) return;
            if (connection is null || connection.DeviceId != sent.Connection.DeviceId ||
                connection.DeviceToken != sent.Connection.DeviceToken ||
                connection.ServerUrl != sent.Connection.ServerUrl || response.DeviceId != connection.DeviceId)
                return;
            string identity = ManualUpdateInbox.ConnectionIdentity(connection);
            // Dedupes wakes: a sync is requested only when the revision exceeds the manual update
            // revision and differs from the last one that caused a wake, or comes from another
            // connection.
            if (response.UpdateRevision > _manualUpdates.RevisionFor(connection) &&
                (response.UpdateRevision != _updateWakeRevision || _updateWakeConnection != identity))
            {
                _updateWakeRevision = response.UpdateRevision;
                _updateWakeConnection = identity;
                RequestSynchronization();
            }
            CompleteExtraCommand(response.ExtraCommand, connection);
            var command = response.Command;
            if (command is null) return;
            // While native shutdown history is uncertain or boot control is pending, only cancel
            // actions pass and other actions are dropped.
            if (command.Action != "cancel" && UnsafeControlReadinessBlocked) return;
            // Non-cancel actions wait until the clock and calendar are trusted. Such a command is
            // not received here, and a sync is requested the first time each command id is held.
            if (command.Action != "cancel" && (_shutdown.ClockNeedsConfirmation ||
                _shutdown.CalendarProvisional || _shutdown.LegacyVerificationPending ||
                CalendarReconciliationPending))
            {
                if (_timeWakeCommandId != command.Id)
                {
                    _timeWakeCommandId = command.Id;
                    RequestSynchronization();
                }
                return;
            }
            _timeWakeCommandId = null;
            var before = _remoteShutdown.Receipt;
            // The controller receives the command bound to the connection key, boot, web
            // credential and boot grace, and is told whether native dispatch is possible.
            _remoteShutdown.Receive(
                command,
                WebSchedule.ConnectionKey(connection),
                _boot?.Id,
                _auth.WebCredential(connection.DeviceId)?.CredentialId,
                _draft.BootGraceSeconds,
                _service && _nativeShutdown is not null);
            // An active emergency hold may cover the new reservation, so the reservation is
            // deferred at once; a changed receipt requests a sync to report it.
            DeferRemoteReservationForEmergency();
            if (before != _remoteShutdown.Receipt) RequestSynchronization();
        }
    }

    /// <summary>
    /// Advances the web shutdown reservation. Nothing happens while control needs recovery, boot
    /// storage is pending, there is no work or the connection file cannot be read. An absent
    /// connection passes a null key and credential. Recovery is checked again after the emergency
    /// deferral step.
    /// </summary>
    private void TickRemoteShutdown(bool dispatch = true)
    {
        if (ControlRecoveryRequired || BootControlPending) return;
        if (!_remoteShutdown.HasWork || !TryReadServerConnection(out var connection)) return;
        var before = _remoteShutdown.Receipt;
        DeferRemoteReservationForEmergency();
        if (ControlRecoveryRequired || BootControlPending) return;
        // The dispatch callback is supplied only in service mode with a native action. Dispatch is
        // further disabled while native history is uncertain or boot control is pending.
        _remoteShutdown.Tick(
            connection is null ? null : WebSchedule.ConnectionKey(connection),
            _boot?.Id,
            connection is null ? null : _auth.WebCredential(connection.DeviceId)?.CredentialId,
            _service && _nativeShutdown is not null ? RequestRemoteShutdown : null,
            dispatch && !UnsafeControlReadinessBlocked);
        if (before != _remoteShutdown.Receipt) RequestSynchronization();
    }

    /// <summary>
    /// Dispatches a web shutdown. When real shutdown is enabled and the control plan is already
    /// ShutdownDue, the request goes through the shutdown controller's remote path; otherwise the
    /// native action is called directly. Any exception other than NativeDispatchDeferredException
    /// still marks the native request as issued for this boot before rethrowing, so a failed call
    /// counts as possibly delivered.
    /// </summary>
    private ShutdownResult RequestRemoteShutdown()
    {
        Record("command", "remote-shutdown.requesting");
        bool hold = _shutdown.Enabled && ControlPlan().StateAt(_clock.GetUtcNow(), _clock.LocalTimeZone) == ScheduleState.ShutdownDue;
        ShutdownResult result;
        try { result = hold ? _shutdown.RequestForRemoteAutomatically() : _nativeShutdown!.Request(); }
        catch (NativeDispatchDeferredException) { throw; }
        catch { _emergency.MarkNativeRequestIssued(_boot?.Id); throw; }
        _emergency.MarkNativeRequestIssued(_boot?.Id);
        Record("command", result.Accepted ? "remote-shutdown.requested" : "remote-shutdown.failed");
        return result;
    }

    /// <summary>
    /// Server connection file inside the control root; if it is absent, there is no connection.
    /// </summary>
    private string ServerConnectionFile => Path.Combine(_controlRoot, "server-connection.bin");
    /// <summary>
    /// Unknown before the first read. Unavailable means a storage error; Disconnected means the
    /// file is absent or loads as null.
    /// </summary>
    private enum ServerConnectionAvailability { Unknown, Disconnected, Connected, Unavailable }
    /// <summary>
    /// Weakly keyed table that tags each loaded connection instance with the connection generation,
    /// without keeping the instance alive. The Complete and update methods look up the exact
    /// instance they handed out.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ServerConnection, ConnectionCapture> _connectionCaptures = new();
    private sealed record ConnectionCapture(long Generation);
    /// <summary>
    /// True while the last connection read failed with a storage error.
    /// </summary>
    public bool ServerConnectionReadPending
    {
        get { lock (_gate) return _connectionAvailability == ServerConnectionAvailability.Unavailable; }
    }
    internal bool ServerConnectionProvenAbsent
    {
        get { lock (_gate) return _connectionAvailability == ServerConnectionAvailability.Disconnected; }
    }
    /// <summary>
    /// Re-reads only after a failed read; ObserveServerConnectionAvailability requests a sync when
    /// the retry connects.
    /// </summary>
    public void RetryServerConnectionRead()
    {
        lock (_gate)
            if (!StopRequested && _connectionAvailability == ServerConnectionAvailability.Unavailable)
                TryReadServerConnection(out _);
    }
    /// <summary>
    /// Records the read outcome and sets or clears the shared error text. A sync is requested when
    /// a read first fails, or when a failed read is followed by a connected read. Recovering to
    /// Disconnected does not request one.
    /// </summary>
    private void ObserveServerConnectionAvailability(ServerConnectionAvailability next)
    {
        var previous = _connectionAvailability;
        _connectionAvailability = next;
        _connectionReadError = next == ServerConnectionAvailability.Unavailable
            ? ServerConnectionReadFailureMessage : null;
        if ((next == ServerConnectionAvailability.Unavailable &&
             previous != next) ||
            (previous == ServerConnectionAvailability.Unavailable &&
             next == ServerConnectionAvailability.Connected))
            RequestSynchronization();
    }
    /// <summary>
    /// Reads the connection file. A missing file or directory returns true with null
    /// (Disconnected). A directory at the path, or any storage-class error from the store, returns
    /// false (Unavailable), and callers treat false as unknown and hold their work back.
    /// </summary>
    private bool TryReadServerConnection(out ServerConnection? connection)
    {
        connection = null;
        try
        {
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(ServerConnectionFile);
            }
            catch (FileNotFoundException)
            {
                ObserveServerConnectionAvailability(ServerConnectionAvailability.Disconnected);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                ObserveServerConnectionAvailability(ServerConnectionAvailability.Disconnected);
                return true;
            }
            if ((attributes & FileAttributes.Directory) != 0)
                throw new IOException("Connection path is a directory.");
            connection = _serverStore.Load();
            // Each loaded instance is tagged with the current generation, so a capture taken
            // before a later connection change no longer counts as current.
            if (connection is not null)
                _connectionCaptures.Add(connection, new(_connectionGeneration));
            ObserveServerConnectionAvailability(connection is null
                ? ServerConnectionAvailability.Disconnected
                : ServerConnectionAvailability.Connected);
            return true;
        }
        catch (Exception error) when (ServerConnectionStorageError(error))
        {
            ObserveServerConnectionAvailability(ServerConnectionAvailability.Unavailable);
            return false;
        }
    }
    /// <summary>
    /// Exception types treated as connection storage failures; any other exception propagates.
    /// </summary>
    private static bool ServerConnectionStorageError(Exception error) => error is IOException or
        InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException or
        System.ComponentModel.Win32Exception;
    /// <summary>
    /// Connection identity is URL, device id and device token; other fields are not compared.
    /// </summary>
    private static bool SameServerConnection(ServerConnection current, ServerConnection captured) =>
        current.ServerUrl == captured.ServerUrl && current.DeviceId == captured.DeviceId &&
        current.DeviceToken == captured.DeviceToken;
    /// <summary>
    /// Strict check for captured snapshots: an instance never loaded here, or loaded under an older
    /// generation, is rejected.
    /// </summary>
    private bool CapturedServerConnectionIsCurrent(ServerConnection connection) =>
        _connectionCaptures.TryGetValue(connection, out var capture) &&
        capture.Generation == _connectionGeneration;
    /// <summary>
    /// Lenient check for update contexts: unknown instances pass and only those tagged with an
    /// older generation fail. Callers then compare the identity fields themselves.
    /// </summary>
    private bool UpdateConnectionContextIsCurrent(ServerConnection connection)
    {
        return !_connectionCaptures.TryGetValue(connection, out var capture) ||
               capture.Generation == _connectionGeneration;
    }
    /// <summary>
    /// Handles get, save and forget of the server connection. Get returns the status with the
    /// loaded connection, and save validates the new connection first. When the connection is
    /// forgotten, unreadable, absent or changes identity, dependent state is reset before the file
    /// is written. The file is then read back and returned with a copy of the draft.
    /// </summary>
    private RuntimeReply ServerConnectionRequest(RuntimeRequest request, string callerId)
    {
        try
        {
            var loaded = TryReadServerConnection(out var previous);
            if (request.Command == "get-server-connection")
            {
                if (!loaded) return Failure("SERVER_SETTINGS", ServerConnectionReadFailureMessage);
                var current = Status(request.Token, callerId);
                current.ServerConnection = previous;
                return current;
            }
            if (request.Command == "save-server-connection")
            {
                if (request.ServerConnection is null) return Failure("SERVER_SETTINGS", "서버 연결 정보가 비어 있습니다.");
                ServerConnector.ValidateConnection(request.ServerConnection);
            }
            // An unreadable file is preserved as a recovery original before it is replaced or
            // removed.
            if (!loaded) LastApprovedFile.PreserveRecoveryOriginals([ServerConnectionFile]);
            if (request.Command == "forget-server-connection" || !loaded || previous is null ||
                !SameServerConnection(previous, request.ServerConnection!))
            {
                // Bumping the generation invalidates every in-flight capture; pending web
                // shutdown, update authorization, queued events and web schedule consent are then
                // dropped. ResetSynchronizationConsent throws IOException when settings failed to
                // load, which ends in the storage failure reply.
                _connectionGeneration++;
                _remoteShutdown.Cancel("connection-changed");
                _manualUpdates.InvalidateConnection();
                _outbox.Clear();
                ResetSynchronizationConsent();
            }
            // Saving the same identity skips the reset above but still rewrites the file.
            if (request.Command == "save-server-connection")
            {
                _serverStore.Save(request.ServerConnection!);
                Record("server", "server.connection-saved");
            }
            else
            {
                _serverStore.Forget();
                Record("server", "server.connection-forgotten");
            }
            RequestSynchronization();
            // A failed read-back is reported as a failure even though the write may have
            // completed.
            if (!TryReadServerConnection(out var saved))
                return Failure("SERVER_SETTINGS", ServerConnectionReadFailureMessage);
            var reply = Status(request.Token, callerId);
            reply.ServerConnection = saved;
            // A serialized copy keeps the caller from changing the engine's draft.
            reply.Draft = Clone(_draft);
            return reply;
        }
        catch (Exception error) when (ServerConnectionStorageError(error))
        {
            return Failure("SERVER_SETTINGS",
                "웹 연결 정보를 보호 저장하거나 원본을 보존하지 못했습니다. 파일 잠금·저장 권한을 확인한 뒤 부모 승인으로 다시 시도해 주세요.");
        }
    }

    /// <summary>
    /// Builds the deadlines used by the child view and notices. The remote deadline is dropped
    /// while the reservation is inactive or waits for clock verification or a usable connection.
    /// The scheduled deadline comes from the activation notice, else the next block, else now when
    /// already blocked or due. It is then pushed past first-policy activation, editing grace and
    /// the initial policy hold in turn.
    /// </summary>
    private ControlDeadlineProjection ControlDeadlines(DateTimeOffset now)
    {
        // Maps a wall-clock instant onto the enforcement clock by keeping its distance from
        // wall-clock now; a notice 10 seconds ahead on the wall clock becomes now plus 10 seconds.
        DateTimeOffset Protected(DateTimeOffset display) => now.Add(display - _wallClock.GetUtcNow());
        // May return the cached projection or build a new one.
        var baseInfo = BaseChildTimeInfo(now);
        NoticeSnapshot? remoteNotice = _remoteShutdown.NoticeForBoot(_boot?.Id);
        var receipt = _remoteShutdown.Receipt;
        var control = _remoteShutdown.ControlForBoot(_boot?.Id);
        // A reservation counts only with a receipt, outstanding work and control active for this
        // boot.
        bool remoteReservationActive = receipt is not null && _remoteShutdown.HasWork && control.ActiveForBoot;
        bool remoteCalendarWaiting = remoteReservationActive && control.CalendarVerificationRequired;
        // The reservation waits for its connection when the connection cannot be read, is absent,
        // or its key and credential no longer match the reservation's authorization.
        bool remoteConnectionWaiting = remoteReservationActive &&
            (!TryReadServerConnection(out var connection) || connection is null ||
             !_remoteShutdown.AuthorizationMatches(WebSchedule.ConnectionKey(connection),
                 _auth.WebCredential(connection.DeviceId)?.CredentialId));
        // The notice deadline is preferred; otherwise a receipt in the waiting state supplies its
        // own deadline.
        DateTimeOffset? remoteDeadline = remoteNotice?.DeadlineUtc is { } noticeDeadline
            ? Protected(noticeDeadline)
            : receipt?.State == "waiting" ? receipt.DeadlineUtc : null;
        if (!remoteReservationActive || remoteCalendarWaiting || remoteConnectionWaiting)
            remoteDeadline = null;
        // A warning notice is withdrawn while the reservation waits, so no save-your-work warning
        // is shown for a shutdown that is not yet dispatched.
        if ((remoteCalendarWaiting || remoteConnectionWaiting) && remoteNotice?.Phase == "warning")
            remoteNotice = null;

        // There is no scheduled notice when the boot is bypassed or real shutdown is disabled.
        NoticeSnapshot? scheduledActivationNotice = _boot?.Snapshot.Bypassed == true || !_shutdown.Enabled
            ? null
            : _shutdown.Notification;

        DateTimeOffset? scheduledDeadline = scheduledActivationNotice?.DeadlineUtc is { } activationNoticeAt
            ? Protected(activationNoticeAt) : baseInfo.NextBlockedAtUtc;
        // With no next block, but the schedule currently blocked or the notice already due, the
        // deadline is now.
        if (scheduledDeadline is null && _shutdown.Enabled &&
            _boot?.Snapshot.Bypassed != true &&
            (baseInfo.State == "blocked" || scheduledActivationNotice?.Phase == "due"))
            scheduledDeadline = now;
        // Before the first policy's activation deadline, scheduled shutdown is held: the deadline
        // moves to the activation instant, or to the next block after it.
        if (_shutdown.Enabled && _boot?.Snapshot.Bypassed != true &&
            _shutdown.ActivationDeadlineUtc is { } publicActivation &&
            publicActivation > now)
        {
            bool dueBeforeActivation = scheduledDeadline <= publicActivation;
            scheduledDeadline = ScheduledDeadlineAfterHold(now, scheduledDeadline, publicActivation);
            // The is pattern applies to Phase, so either phase qualifies. A notice whose deadline
            // was due before activation is dropped when the deadline vanishes or lands after
            // activation; one landing exactly on activation is kept.
            if (dueBeforeActivation && scheduledActivationNotice?.Phase is "warning" or "due" &&
                (scheduledDeadline is null || scheduledDeadline > publicActivation))
            {
                scheduledActivationNotice = null;
            }
        }

        var editingUntil = EditingDeadline();
        // Editing grace only matters when a scheduled deadline exists.
        bool editingGrace = editingUntil > now && scheduledDeadline is not null;
        if (editingGrace && editingUntil is { } editingDeadline)
        {
            bool dueBeforeEditing = scheduledDeadline <= editingDeadline;
            scheduledDeadline = ScheduledDeadlineAfterHold(now, scheduledDeadline, editingDeadline);
            if (dueBeforeEditing && scheduledActivationNotice?.Phase is "warning" or "due")
            {
                // The old notice is replaced by a synthetic warning keyed "editing:" plus the held
                // deadline in round-trip format. Its deadline is converted back to the wall-clock
                // scale, the inverse of Protected. A held deadline past the grace gives no notice.
                scheduledActivationNotice = scheduledDeadline is { } editingHeld && editingHeld <= editingDeadline
                    ? new NoticeSnapshot($"editing:{editingHeld:O}", "warning", _wallClock.GetUtcNow()
                        .Add(editingHeld - now), false, true, false, false)
                    : null;
            }
        }

        // InitialPolicyHolding requires a positive startup grace, which also guarantees a boot
        // session, so the null-forgiving operators hold.
        DateTimeOffset? initialPolicyUntil = !InitialPolicyHolding ? null
            : now.Add(_boot!.StartupGraceRemaining!.Value);
        bool startupDispatchUncertain = false;
        if (initialPolicyUntil is { } holdUntil)
        {
            bool dueBeforeHold = scheduledDeadline <= holdUntil;
            scheduledDeadline = ScheduledDeadlineAfterHold(now, scheduledDeadline, holdUntil);
            // Same replacement as for editing grace, keyed "initial-policy:" and bounded by the
            // hold's end.
            if (dueBeforeHold && scheduledActivationNotice?.Phase is "warning" or "due")
            {
                scheduledActivationNotice = scheduledDeadline is { } policyHeld && policyHeld <= holdUntil
                    ? new NoticeSnapshot($"initial-policy:{policyHeld:O}", "warning", _wallClock.GetUtcNow()
                        .Add(policyHeld - now), false, true, false, false)
                    : null;
            }
            // A pending web deadline inside the initial hold clears both deadlines and any warning
            // notices and sets StartupDispatchUncertain. That flag suppresses notices and the
            // first-policy hold message.
            if (remoteDeadline is { } remote && remote < holdUntil && RemoteShutdownStates.IsPending(receipt?.State))
            {
                startupDispatchUncertain = true;
                remoteDeadline = null;
                scheduledDeadline = null;
                scheduledActivationNotice = null;
                if (remoteNotice?.Phase == "warning") remoteNotice = null;
            }
        }
        return new(scheduledActivationNotice, remoteNotice, scheduledDeadline, remoteDeadline,
            remoteCalendarWaiting, editingGrace, initialPolicyUntil, startupDispatchUncertain,
            remoteConnectionWaiting);
    }

    /// <summary>
    /// Returns where a scheduled deadline lands once a hold ending at until is over. A deadline
    /// after until, or none, is returned unchanged. If the forecast says shutdown is still due at
    /// until, until is returned; otherwise the schedule is projected from until with usage forecast
    /// to that instant. A 10:00 deadline under a hold to 10:05 gives 10:05 if still due then, else
    /// the next block after 10:05.
    /// </summary>
    private DateTimeOffset? ScheduledDeadlineAfterHold(
        DateTimeOffset now, DateTimeOffset? deadline, DateTimeOffset until)
    {
        if (deadline is null || deadline.Value > until) return deadline;
        if (CreateShutdownForecast()(until)) return until;

        // Logical usage day as a date, or null when it does not parse.
        DateTime? date = DateOnly.TryParseExact(_usage.LogicalDay, "yyyy-MM-dd",
            out var parsedDate) ? parsedDate.ToDateTime(TimeOnly.MinValue) : null;
        var quota = new DailyAllowanceForecast(_usage.Snapshot, now, _clock.LocalTimeZone,
            _draft.DayBoundary, date, _draft);
        quota.RemainingAt(until);
        quota.SelectionAt(until);
        var usage = quota.SnapshotAt(until, true);
        return ChildScheduleProjection.Create(_plan, until, _clock.LocalTimeZone, _draft.DayBoundary,
            _draft.UseSchedule, usage, _shutdown.Enabled && _boot?.Snapshot.Bypassed != true, false, "",
            _syncSuccess, null, date, _draft).NextBlockedAtUtc;
    }

    /// <summary>
    /// True when the recovery coordinator is pending or any of the nine control stores reports
    /// recovery; control refresh, web shutdown ticks and time confirmation then return early.
    /// </summary>
    private bool ControlRecoveryRequired => _controlRecovery.Pending ||
                                            _shutdown.RecoveryRequired ||
                                            _boot?.RecoveryRequired == true ||
                                            _usage.RecoveryRequired ||
                                            _outbox.RecoveryRequired || _parentInbox.RecoveryRequired ||
                                            _manualUpdates.RecoveryRequired ||
                                            _simulation.RecoveryRequired ||
                                            _remoteShutdown.RecoveryRequired ||
                                            _emergency.RecoveryRequired;

    /// <summary>
    /// Names of the stores that need recovery, in a fixed order, passed to the coordinator's
    /// Stores. The result feeds the public report and the repair.
    /// </summary>
    private string[] ControlRecoveryStores()
    {
        return _controlRecovery.Stores(
            (_shutdown.RecoveryRequired ? new[] { "shutdown-control" } : [])
            .Concat(_boot?.RecoveryRequired == true ? ["boot-session"] : [])
            .Concat(_usage.RecoveryRequired ? ["usage"] : [])
            .Concat(_outbox.RecoveryRequired ? ["event-outbox"] : [])
            .Concat(_parentInbox.RecoveryRequired ? ["parent-change"] : [])
            .Concat(_manualUpdates.RecoveryRequired ? ["manual-update"] : [])
            .Concat(_simulation.RecoveryRequired ? ["runtime-state"] : [])
            .Concat(_remoteShutdown.RecoveryRequired ? ["remote-shutdown"] : [])
            .Concat(_emergency.RecoveryRequired ? ["emergency-pause"] : []));
    }

    /// <summary>
    /// Reads the boot marker directly. Only a marker whose id is 64 characters long is used, and a
    /// storage error yields null.
    /// </summary>
    private BootMarker? RecoveryBoot()
    {
        try { return _readBoot?.Invoke() is { Id.Length: 64 } marker ? marker : null; }
        catch (Exception error) when (ControlRecoveryRead.StorageError(error)) { return null; }
    }

    /// <summary>
    /// Every file preserved before repair: three base files, each with approved and configured
    /// variants (nine paths); the shutdown control file and its last-good copy; the coordinator's
    /// files; and the files of ancillary stores that need recovery.
    /// </summary>
    private string[] ControlRecoveryFiles() =>
        new[] { "boot-session.json", "shutdown-control.json.consent", "emergency-pause.json" }
            .SelectMany(name => new[] { name, name + ".approved", name + ".configured" })
            .Select(name => Path.Combine(_controlRoot, name))
            .Concat([
                Path.Combine(_controlRoot, "shutdown-control.json"),
                Path.Combine(_controlRoot, "shutdown-control.json.lastgood")
            ])
            .Concat(_controlRecovery.Files)
            .Concat(AncillaryRecoveryFiles())
            .ToArray();

    private IEnumerable<string> AncillaryRecoveryFiles() =>
        (_usage.RecoveryRequired ? _usage.RecoveryFiles : [])
        .Concat(_outbox.RecoveryRequired ? _outbox.RecoveryFiles : [])
        .Concat(_parentInbox.RecoveryRequired ? _parentInbox.RecoveryFiles : [])
        .Concat(_manualUpdates.RecoveryRequired ? _manualUpdates.RecoveryFiles : [])
        .Concat(_simulation.RecoveryRequired ? _simulation.RecoveryFiles : [])
        .Concat(_remoteShutdown.RecoveryRequired ? _remoteShutdown.RecoveryFiles : []);

    /// <summary>
    /// Describes recovery to the parent. The message depends on whether originals can be preserved,
    /// whether this is the service and whether the current boot is known, with notes on native
    /// delivery, usage and emergency appended. Repair is offered only when all three conditions
    /// hold, and the recovery id covers the file set and the boot id.
    /// </summary>
    private ControlRecoverySnapshot ControlRecoveryStatus()
    {
        // Healthy control reports no recovery, with an empty id and no stores.
        if (!ControlRecoveryRequired) return new(false, "", [], false, "");
        var boot = RecoveryBoot();
        string[] files = ControlRecoveryFiles();
        bool canPreserve = LastApprovedFile.CanPreserveRecoveryOriginals(files);
        string message = canPreserve
            ? "PC 제어·관리 기록 일부를 확인할 수 없어 새 자동 종료 요청과 원격 제어를 보류했습니다. 부모 인증 후 기록을 복구해 주세요. 시간표·부모 인증·연결은 유지하며 신뢰하지 못한 원본은 별도로 보관합니다."
            : "제어 기록이 자동 보존 상한(파일당 1MiB)을 초과하거나 경로를 안전하게 보존할 수 없습니다. 원본을 보존하고 Windows 관리자에게 복구를 요청해 주세요. 새 자동 종료 요청과 원격 제어는 보류 중입니다.";
        if (canPreserve && !_service)
            message = "제어 기록 복구는 설치된 관리 서비스에서만 진행할 수 있습니다. 설치된 Windows Galnolio을 열고 관리 서비스 연결 상태를 확인해 주세요.";
        else if (canPreserve && boot is null)
            message = "현재 Windows 부팅 정보를 확인하지 못해 제어 기록 복구를 보류했습니다. 관리 서비스와 Windows 부팅 상태를 확인한 뒤 현재 PC 상태를 다시 읽어 주세요. 새 자동 종료 요청과 원격 제어는 보류 중입니다.";
        if (NativeDeliveryPresentation != ShutdownDeliveryState.None)
            message += " " + ShutdownDeliveryPresentation.ParentMessage(NativeDeliveryPresentation);
        else if (ShutdownHistoryUncertain)
            message += " 이 부팅의 이전 종료 전달 여부를 확인할 수 없으니 문서를 저장해 주세요.";
        if (_usage.RecoveryRequired)
            message += " 사용 기록은 복구 후 부모님이 현재 하루의 사용량을 따로 확인해야 합니다.";
        if (_emergency.RecoveryRequired)
            message += " 긴급 정지 준비 기록도 복구하며, 안전을 위해 이번 부팅의 2분 준비 기회는 사용한 것으로 처리합니다. 다음 부팅부터 다시 사용할 수 있습니다.";
        return new(true, _controlRecovery.Id(files, boot?.Id), ControlRecoveryStores(),
            canPreserve && _service && boot is not null, message);
    }

    private static bool RequiresHealthyControl(string command) => command is "enable-shutdown" or "preview-warning" or
        "disable-shutdown" or "grant-extra-time" or "bypass-boot" or "resume-boot" or
        "cancel-extra-time" or "acknowledge-clock" or "confirm-usage" or "cancel-warning" or "stop-runtime" or "stop-preview";

    /// <summary>
    /// Repairs control records after parent approval. It refuses when no recovery is needed, when
    /// the approved recovery id no longer matches, without explicit confirmation, outside the
    /// service, with an unknown boot, or when originals cannot be preserved. Originals are copied
    /// before any store is rewritten.
    /// </summary>
    private RuntimeReply RepairControlState(RuntimeRequest request, string callerId)
    {
        if (!ControlRecoveryRequired) return Failure("CONTROL_RECOVERY_NOT_REQUIRED", "제어 기록 복구가 이미 완료되었거나 필요하지 않습니다.");
        var status = ControlRecoveryStatus();
        // The id ties the approval to the exact file set and boot it was shown for.
        if (request.ExpectedControlRecoveryId != status.RecoveryId)
            return Failure("CONTROL_RECOVERY_CHANGED", "복구할 제어 기록이나 부팅이 바뀌었습니다. 현재 상태를 다시 확인하고 승인해 주세요.");
        if (!request.ConfirmControlRecovery)
            return Failure("CONFIRM_REQUIRED", "실제 종료 끄기와 준비 기회 소진을 확인한 뒤 복구해 주세요.");
        var boot = RecoveryBoot();
        if (!_service || boot is null || _boot is null)
            return Failure("BOOT_UNKNOWN", "현재 부팅을 확인한 뒤 제어 기록을 복구할 수 있습니다.");
        if (!status.CanRepair)
            return Failure("CONTROL_RECOVERY_ADMIN_REQUIRED", status.Message);
        try
        {
            _controlRecovery.Begin(status.Stores);
            LastApprovedFile.PreserveRecoveryOriginals(ControlRecoveryFiles());
            var timestamp = _clock.GetUtcNow();
            // Proof of calendar approval for this boot is passed to each repaired store.
            var proof = _shutdown.CalendarApprovedForBoot(boot.Id);
            if (_outbox.RecoveryRequired) _outbox.RepairForRecovery(timestamp, proof, boot.Id);
            if (_parentInbox.RecoveryRequired) _parentInbox.RepairForRecovery(timestamp, proof, boot.Id);
            if (_manualUpdates.RecoveryRequired) _manualUpdates.RepairForRecovery(timestamp, proof, boot.Id);
            if (_simulation.RecoveryRequired) _simulation.RepairForRecovery(timestamp, proof, boot.Id);
            if (_remoteShutdown.RecoveryRequired) _remoteShutdown.RepairForRecovery(timestamp, proof, boot.Id);
            if (_usage.RecoveryRequired)
                _usage.RepairForRecovery(timestamp, _clock.LocalTimeZone, _draft.DayBoundary, boot.Id, _hasUserSession(), proof);
            // This boot's emergency chance is consumed. The boot session and shutdown control are
            // then bound to the current boot, and any web shutdown is cancelled, before the
            // coordinator completes.
            _emergency.ConsumeForRecovery(boot.Id);
            _boot.RepairForCurrentBoot(boot);
            _shutdown.RepairForCurrentBoot(boot.Id);
            _remoteShutdown.Cancel("cancelled");
            _controlRecovery.Complete();
            // In-memory holds and the projection cache are cleared so the next status reflects the
            // repaired state.
            _initialPolicyPending = false;
            _repairUntil = null;
            ClearEditingGrace();
            _childTimeInfoCache = null;
            Record("protection", "protection.control-repaired");
            RequestSynchronization(); return Status(request.Token, callerId);
        }
        catch (Exception error) when (ControlRecoveryRead.StorageError(error))
        {
            // A storage error part-way through leaves the outcome unknown; a sync is requested and
            // the reply asks the parent to re-read state.
            RequestSynchronization();
            return Failure("CONTROL_RECOVERY_FAILED",
                "제어 기록 복구 결과를 확인하지 못했습니다. 앞선 복구가 반영되었을 수도 있습니다. ‘PC 적용본 다시 읽기’로 현재 복구 필요 여부를 확인하고, 필요한 경우 새로 승인해 주세요.");
        }
    }

    /// <summary>
    /// True while boot observation or any of four stores waits for a storage retry; Tick then skips
    /// control evaluation.
    /// </summary>
    private bool BootStoragePending => _bootObservationPending || _shutdown.StoragePending ||
        _boot?.StoragePending == true || _emergency.StoragePending || _remoteShutdown.StoragePending;
    /// <summary>
    /// Lock guarding engine state. Monitor locks are reentrant, so a locked method may call another
    /// locked one; CompleteExtraCommand calls Tick.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Files whose errors count as retryable during boot observation.
    /// </summary>
    private string[] BootStoragePaths => new[] {
        "boot-session.json", "boot-session.json.approved", "boot-session.json.configured",
        "shutdown-control.json", "shutdown-control.json.lastgood", "shutdown-control.json.consent",
        "shutdown-control.json.consent.approved", "shutdown-control.json.consent.configured" }
        .Select(name => Path.Combine(_controlRoot, name)).ToArray();

    /// <summary>
    /// Resumes boot-related storage in order: emergency, boot marker read, shutdown control, remote
    /// shutdown, boot session. A failed marker read or boot session resume leaves
    /// _bootObservationPending set. A failed shutdown or remote shutdown resume sets it only if
    /// that store did not move into recovery. Only after all succeed is the boot observed and
    /// shutdown control bound to it.
    /// </summary>
    private void RefreshBootControl()
    {
        _emergency.TryResumeStorage();
        BootMarker? marker;
        try { marker = _readBoot?.Invoke(); }
        catch (Exception error) when (ControlStorageRetry.IsRetryable(error, BootStoragePaths))
        {
            _bootObservationPending = true; return;
        }
        // The first sighting of each new marker id is recorded once, so retries keep the original
        // time.
        if (marker is not null && _observedStorageBoot != marker.Id)
        {
            _observedStorageBoot = marker.Id;
            _firstStorageObservationUtc = _wallClock.GetUtcNow();
            _firstStorageObservationTimestamp = _wallClock.GetTimestamp();
        }
        if (!_shutdown.TryResumeStorage(out bool clearedDuringNewBootRecovery, _boot is not null))
        {
            _bootObservationPending = !_shutdown.RecoveryRequired;
            return;
        }
        // If shutdown storage was cleared while recovering into a new boot, sessions, permits and
        // editing grace are dropped.
        if (clearedDuringNewBootRecovery)
        {
            _sessions.Clear(); _approvals.Clear(); ClearEditingGrace();
        }
        if (!_remoteShutdown.TryResumeStorage())
        {
            _bootObservationPending = !_remoteShutdown.RecoveryRequired;
            return;
        }
        if (_boot is null) { _bootObservationPending = false; return; }
        if (!_boot.TryResumeStorage()) { _bootObservationPending = true; return; }
        // Recovery takes precedence over boot observation. The pending flag is cleared because
        // recovery now blocks control.
        if (ControlRecoveryRequired) { _bootObservationPending = false; return; }
        try
        {
            var newBoot = ObserveBoot(marker, _firstStorageObservationUtc, _firstStorageObservationTimestamp);
            if (_boot.StoragePending) { _bootObservationPending = true; return; }
            // A known marker binds shutdown control to the boot, with its grace end and remaining
            // startup grace.
            if (marker is not null)
                _shutdown.NewBoot(
                    _boot.Snapshot.GraceUntilUtc!.Value,
                    marker.Id,
                    _boot.StartupGraceRemaining);
            _bootObservationPending = false;
            if (newBoot) Record("system", "boot.started");
        }
        catch (Exception error) when (ControlStorageRetry.IsRetryable(error, BootStoragePaths))
        {
            _bootObservationPending = true;
        }
    }
    public bool StopRequested { get; private set; }
    /// <summary>
    /// Parent sessions keyed by 64-character token; at most 16 are kept and each lasts 30 minutes
    /// from issue.
    /// </summary>
    private readonly Dictionary<string, Session> _sessions = [];
    /// <summary>
    /// Action permits; in this class they are only cleared or rebased after calendar corrections.
    /// </summary>
    private readonly Dictionary<string, ActionPermit> _approvals = [];
    private sealed record Session(DateTimeOffset Expires, string CallerId);

    private sealed record ActionPermit(string Command, string Session, string Caller, DateTimeOffset Expires);
    /// <summary>
    /// Wake signal for the sync loop with a maximum count of 1, paired with _syncPending so a
    /// request made while the loop is busy is still seen at the next cycle start.
    /// </summary>
    private readonly SemaphoreSlim _syncSignal = new(0, 1);
    /// <summary>
    /// Starts true, so the first cycle syncs.
    /// </summary>
    private bool _syncPending = true;
    private string _updateRoot = "";
    /// <summary>
    /// Update report that starts as disabled and is refreshed from update records during management
    /// activity.
    /// </summary>
    private UpdateReport _updateReport = new("disabled", null, null, null, null, null, null, null);
    private string _syncState = "연결 대기";
    private readonly ScheduleApplicationState _scheduleApplication = new();

    /// <summary>
    /// Opens all stores under paths.Root. The order matters: the enforcement clock wraps the
    /// shutdown controller, so that controller opens first, and usage reads time through a lambda
    /// over _clock. The shutdown action, boot reader, stop callback and default session check apply
    /// only in service mode. A service without provisioned authentication throws, and unreadable
    /// settings fall back to RecoveryPolicy with _loadError set.
    /// </summary>
    public RuntimeEngine(PathProvider paths, TimeProvider? clock = null, bool service = false,
        IShutdownAction? shutdown = null, Func<BootMarker?>? readBoot = null,
        Action? normalStop = null, Func<bool>? hasUserSession = null)
    {
        _wallClock = clock ?? TimeProvider.System;
        _shutdown = ShutdownController.OpenForRuntime(paths.Root, _wallClock, service ? shutdown : null);
        _controlRoot = paths.Root;
        _controlRecovery = new(paths.Root);
        _clock = new EnforcementTimeProvider(_wallClock, _shutdown);
        _hasUserSession = hasUserSession ?? (service ? UserSessionUsage.HasLoggedInSession : () => false);
        // With the real clock in service mode, usage counts awake ticks at a frequency of
        // 10,000,000 per second; otherwise it uses the given clock's timestamps and frequency.
        _usage = UsageController.OpenForRuntime(paths.Root,
            clock is null && service ? UserSessionUsage.AwakeTicks : _wallClock.GetTimestamp,
            clock is null && service ? 10_000_000L : _wallClock.TimestampFrequency,
            () => _clock.GetUtcNow());
        _auth = new AuthStore(paths.Root, _clock, CredentialCommitted);
        _store = new DraftStore(paths, _clock,
            upgradeBarrier: null,
            compatibilityFloor: () => _usage.MinimumSettingsSchema);
        _log = new LogManager(paths, true);
        // Unless shutdown storage needs recovery, the pending calendar correction is taken as
        // already reflected in memory at startup.
        if (!_shutdown.RecoveryRequired) _memoryCalendarCorrectionId = _shutdown.PendingCalendarCorrection?.Id;
        _serverStore = new(paths.Root, service);
        _service = service;
        _emergency = new(paths.Root, _wallClock);
        if (service && _auth.State is null) throw new InvalidDataException("Service authentication must be provisioned during installation.");
        _outbox = EventOutbox.OpenForRuntime(paths.Root, _clock);
        _parentInbox = ParentChangeInbox.OpenForRuntime(paths.Root, _clock);
        _updateRoot = paths.Root;
        _manualUpdates = ManualUpdateInbox.OpenForRuntime(paths.Root, _clock);
        _simulation = SimulationState.OpenForRuntime(paths.Root);
        _nativeShutdown = service ? shutdown : null;
        _remoteShutdown = RemoteShutdownController.OpenForRuntime(
            paths.Root,
            _wallClock,
            () => _shutdown.TrustedNowUtc,
            _emergency.DefersReservation,
            _emergency.ReservationDeadline);
        _readBoot = service ? readBoot : null;
        _boot = _readBoot is null ? null : BootSession.OpenForRuntime(paths.Root, _wallClock);
        _normalStop = service ? normalStop : null;
        if (_simulation.RecoveredFromUncleanExit) Record("system", "runtime.recovered");
        try { _draft = _store.Load(); }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException or InvalidDataException)
        {
            // RecoveryPolicy blocks every hour of every day, so a failed load leaves the plan
            // blocking. _loadError also stops web sync and marks the policy as unavailable.
            _draft = RecoveryPolicy();
            _loadError = "부모 승인 설정을 복구하지 못했습니다. 실제 종료가 켜져 있었다면 제한을 유지합니다. 부모 승인 복구가 필요합니다.";
        }
        // Any store that reported recovery when opened marks settings as recovered for the
        // protection warnings.
        _settingsRecovered = _store.Recovered || _auth.Recovered || _usage.Recovered || _shutdown.JournalRecovered;
        _shutdown.ConfigureForce(_draft.ForceShutdown);
        _plan = WeeklySchedulePlan.Create(_draft);
        _planKey = SimulationState.Key(JsonSerializer.Serialize(_draft));
        // Boot observation runs at construction unless control already needs recovery.
        if (!ControlRecoveryRequired) RefreshBootControl();
        if (service)
        {
            bool readable = TryReadServerConnection(out var connection);
            // An unreadable connection counts as present, so the startup holds still apply.
            _initialServerConnection = !readable || connection is not null;
            if (readable && connection is not null)
                _remoteShutdown.ReconcileAuthorization(_auth.WebCredential(connection.DeviceId)?.CredentialId);
            // The initial policy hold needs web schedules enabled and a possible connection.
            _initialPolicyPending = _draft.WebScheduleEnabled && _initialServerConnection;
            BeginLegacyTimeVerification();
        }
        UpdateUsage();
        if (_settingsRecovered) Record("protection", "protection.settings-recovered");
        if (_loadError is not null) Record("protection", "protection.policy-unavailable");
        if (ControlRecoveryRequired) Record("protection", "protection.control-recovery-required");
    }

    /// <summary>
    /// Periodic step under _gate. It retries a deferred settings upgrade and refreshes boot
    /// storage; while recovery or boot storage is pending, it only keeps usage and sync events
    /// current. Otherwise it expires grace holds, evaluates the schedule, runs the simulation
    /// outside real control, advances web shutdown, refreshes local control and reports protection
    /// changes. With dispatchShutdown false, state updates without any dispatch.
    /// </summary>
    public void Tick(bool dispatchShutdown = true)
    {
        lock (_gate)
        {
        if (StopRequested) return;
        RetryDeferredSettingsUpgrade();
        RefreshBootControl();
        if (ControlRecoveryRequired) { UpdateUsage(); ObserveSyncEvents(); return; }
        if (BootStoragePending) { UpdateUsage(); ObserveSyncEvents(); return; }
        // Editing grace ends at its deadline, or as soon as its owning session is gone or expired.
        if (_editingUntil <= _clock.GetUtcNow() ||
            (_editingOwner is not null && (!_sessions.TryGetValue(_editingOwner, out var owner) || owner.Expires <= _clock.GetUtcNow())))
            ClearEditingGrace();
        if (_repairUntil is not null && _repairUntil <= _clock.GetUtcNow()) _repairUntil = null;
        BeginLegacyTimeVerification();
        UpdateUsage();
        var evaluation = CurrentControlEvaluation();
        if (_lastState != evaluation.State)
        {
            _lastState = evaluation.State;
            Record("scheduler", "preview." + evaluation.State.ToString().ToLowerInvariant());
        }

        // The simulated notice runs only outside the service, when real shutdown is off or
        // unavailable.
        if (!_service && (!_shutdown.Enabled || !_shutdown.Available) &&
            _simulation.Update(evaluation, _clock.GetUtcNow(), _planKey, _clock.LocalTimeZone))
            Record("simulation", "simulation." + _simulation.Notice!.Phase);

        _remoteShutdown.RetryAuthorizationCancellation();
        // Web dispatch is suppressed during an emergency or initial policy hold, while the
        // reservation itself still advances.
        if (dispatchShutdown) TickRemoteShutdown(!EmergencyHolding && !InitialPolicyHolding);
        // Checked again before local control runs; if the web shutdown step left storage pending,
        // local control is skipped.
        if (BootStoragePending) { ObserveSyncEvents(); return; }
        var beforeRecorded = _shutdown.Snapshot.Phase;
        RefreshControl(dispatchShutdown);
        // A pending web shutdown is superseded when this tick moved local shutdown into requested,
        // failed or uncertain.
        if (_remoteShutdown.Pending &&
            beforeRecorded is not ("requested" or "failed" or "uncertain") &&
            _shutdown.Snapshot.Phase is "requested" or "failed" or "uncertain")
            _remoteShutdown.Cancel("superseded");
        ObserveSyncEvents();

        // A change in the set of protection warnings logs a clock change if one is flagged, and
        // requests a sync.
        string protectionKey = string.Join("|", ProtectionState().Warnings);
        if (_lastProtection != protectionKey)
        {
            if (_shutdown.TimeIntegrityWarning) Record("protection", "protection.clock-changed");
            _lastProtection = protectionKey;
            RequestSynchronization();
        }
        CompleteScheduleRefreshAfterTick();
        }
    }

    /// <summary>
    /// Updates local shutdown inside the controller's automatic-control wrapper. It first activates
    /// the first approved policy, then passes the control plan, warning seconds, a dispatch
    /// permission and the shutdown forecast. Dispatch needs a known, unbypassed boot or no boot
    /// session, no uncertain history, no emergency, initial or legacy hold, and no editing or
    /// repair grace.
    /// </summary>
    private void RefreshControl(bool dispatch)
    {
        if (ControlRecoveryRequired || BootControlPending) return;
        if (!_shutdown.RunAutomaticControl(() =>
        {
            ActivateFirstApprovedPolicy();
            bool bootReady = _boot is null || _boot.Snapshot is { Known: true, Bypassed: false };
            _shutdown.Update(
                ControlPlan(), _draft.WarningSeconds, dispatch && bootReady && !UnsafeControlReadinessBlocked &&
                !EmergencyHolding && !InitialPolicyHolding && !LegacyTimeVerificationHolding &&
                _editingUntil is null && _repairUntil is null,
                CreateShutdownForecast());
        })) return;
        // A native request recorded for this boot is mirrored into the emergency controller.
        if (_shutdown.NativeRequestRecordedForBoot(ControlBootId)) _emergency.MarkNativeRequestIssued(ControlBootId);
        var phase = _shutdown.Snapshot.Phase;
        // Each phase change is logged once, and only when real shutdown is available.
        if (_lastShutdownPhase != phase)
        {
            _lastShutdownPhase = phase;
            if (_shutdown.Available) Record("shutdown", "shutdown." + phase);
        }
    }

    /// <summary>
    /// Observes the boot marker with the configured boot grace. When the marker is new, or the
    /// session lacks a startup grace, and web schedules are enabled with a connection present or
    /// unreadable, an unknown-timeline value of 120 is passed; otherwise 0 is passed.
    /// </summary>
    private bool ObserveBoot(BootMarker? marker,
        DateTimeOffset? observedUtc = null, long? observedTimestamp = null)
    {
        if (_boot is null) return false;
        int unknownTimeline = 0;
        if (marker is not null && (_boot.Id != marker.Id || _boot.StartupGraceUntilUtc is null))
        {
            if (_draft.WebScheduleEnabled && (!TryReadServerConnection(out var connection) || connection is not null))
                unknownTimeline = 120;
        }
        return _boot.Observe(marker, _draft.BootGraceSeconds,
            observedUtc ?? _wallClock.GetUtcNow(), unknownTimeline,
            observedTimestamp ?? _wallClock.GetTimestamp());
    }

    private NoticeSnapshot? CurrentNotice()
    {
        var current = CurrentNoticeCore();
        return current is null ? null : current with
        {
            ForceShutdown = _draft.ForceShutdown
        };
    }

    /// <summary>
    /// Chooses the notice. There is none during recovery, an emergency hold or uncertain startup
    /// dispatch; legacy verification gives the web notice. A web warning gives way to the scheduled
    /// notice when the scheduled deadline comes first, and then only a warning or due one is shown.
    /// Otherwise it is the scheduled notice under real control, or the simulated notice outside the
    /// service.
    /// </summary>
    private NoticeSnapshot? CurrentNoticeCore()
    {
        if (ControlRecoveryRequired) return null;
        if (EmergencyHolding) return null;
        var deadlines = ControlDeadlines(_clock.GetUtcNow());
        if (deadlines.StartupDispatchUncertain) return null;
        var activationNotice = deadlines.RemoteNotice;
        if (LegacyTimeVerificationHolding)
            return activationNotice;
        if (activationNotice is not null)
        {
            if (activationNotice.Phase == "warning" &&
                !deadlines.RemoteFirst &&
                deadlines.ScheduledDeadline is not null)
            {
                var scheduledNotice = deadlines.ScheduledNotice;
                if (scheduledNotice?.Phase is not ("warning" or "due")) return null;
                return scheduledNotice;
            }
            return activationNotice;
        }

        if (_shutdown.Enabled && _shutdown.Available)
        {
            if (_boot?.Snapshot.Bypassed == true || deadlines.RemoteFirst) return null;
            return deadlines.ScheduledNotice;
        }

        return _service ? null : _simulation.Notice;
    }

    /// Logs the event and queues it for the parent's web event list.
    private void Record(string category, string name)
    {
        // I/O and access failures are swallowed separately for each sink, so a log failure does
        // not stop event queuing and neither failure reaches the caller.
        try { _log.Info(category, name, name); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        try { _outbox.Add(category, name); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Flushes usage and marks the simulation's clean exit under _gate; RecoveredFromUncleanExit
    /// then tells the next start which kind of stop it was.
    /// </summary>
    public void MarkCleanExit()
    {
        lock (_gate)
        {
            _usage.Flush(_clock.GetUtcNow());
            _simulation.MarkCleanExit();
        }
    }

    /// <summary>
    /// Sets the parent password and issues a session for the caller. It is refused with
    /// PASSWORD_SYNC_REQUIRED when the pending rotation count reaches the limit checked here and a
    /// connection exists or cannot be read. Password policy errors from SetPassword become
    /// PASSWORD_POLICY.
    /// </summary>
    private RuntimeReply Change(RuntimeRequest request, string eventName, string callerId)
    {
        RuntimeReply result;
        try
        {
            if ((!TryReadServerConnection(out var connection) || connection is not null) &&
                _auth.PendingRotations >= 8)
            {
                result = Failure("PASSWORD_SYNC_REQUIRED", "부모 비밀번호 변경의 서버 확인이 필요합니다. 지금 동기화 후 다시 변경해 주세요.");
            }
            else
            {
                // Preserve an existing valid grace deadline when changing the
                // password again. Rotation is independently bounded to eight.
                DateTimeOffset? grace = _editingUntil is { } until && until > _clock.GetUtcNow() ? until : null;
                var recoveryCode = _auth.SetPassword(request.NewPassword,
                    request.AllowEmptyPassword ?? false,
                    request.RecoveryEnabled ?? true);
                // The preserved grace is assigned again after the new session is issued, and is
                // now owned by the new token.
                var token = IssueSession(callerId);
                _editingUntil = grace;
                _editingOwner = grace is null ? null : token;
                var reply = Status(token, callerId);
                reply.RecoveryCode = recoveryCode;
                reply.Token = token; Record("auth", eventName);
                RequestSynchronization();
                result = reply;
            }
        }
        catch (ArgumentException ex)
        {
            result = Failure("PASSWORD_POLICY", ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Callback handed to AuthStore. It ends every session, permit and editing grace, invalidates
    /// web shutdown authorization and requests a sync.
    /// </summary>
    private void CredentialCommitted()
    {
        _sessions.Clear();
        _approvals.Clear();
        ClearEditingGrace();
        _remoteShutdown.InvalidateAuthorization();
        RequestSynchronization();
    }

    /// <summary>
    /// A session is valid only for a 64-character token held by the same caller and not yet
    /// expired.
    /// </summary>
    private bool SessionValid(string? token, string callerId = "local") =>
        token is { Length: 64 } && _sessions.TryGetValue(token, out var session) &&
        session.CallerId == callerId && session.Expires > _clock.GetUtcNow();

    private void ClearEditingGrace()
    {
        _editingUntil = null;
        _editingOwner = null;
    }

    /// <summary>
    /// Issues a 30-minute session. Expired sessions are purged first, and at 16 sessions the one
    /// expiring soonest is evicted. The 32 random bytes become 64 uppercase hex characters,
    /// matching SessionValid's length check.
    /// </summary>
    private string IssueSession(string callerId)
    {
        foreach (var expired in _sessions.Where(pair => pair.Value.Expires <= _clock.GetUtcNow())
                     .Select(pair => pair.Key).ToArray()) _sessions.Remove(expired);

        if (_sessions.Count >= 16)
            _sessions.Remove(_sessions.MinBy(pair => pair.Value.Expires).Key);

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _sessions[token] = new(_clock.GetUtcNow().AddMinutes(30), callerId);
        return token;
    }

    /// <summary>
    /// Builds the status reply. Without a valid session, only public fields such as setup, lock
    /// state, startup health, time context and emergency state are filled. The connection is
    /// re-read first so the sync error text is current.
    /// </summary>
    private RuntimeReply Status(string? token, string callerId = "local")
    {
        _emergency.RemainingSeconds(ControlBootId);
        TryReadServerConnection(out var connection);
        return new RuntimeReply
        {
            ChildTimeInfo = SessionValid(token, callerId) ? StatusChildTimeInfo() : null,
            TimeContext = TimeContext(),
            RequiresSetup = _auth.State is null,
            AllowEmptyPassword = _auth.State?.AllowEmptyPassword == true,
            RecoveryEnabled = _auth.State?.RecoveryEnabled != false,
            LockedUntil = _auth.IsLocked ? _auth.State?.LockedUntil : null,
            SessionValid = SessionValid(token, callerId), ProtectedService = _service,
            StartupHealthy = ServiceStartupHealthy,
            ControlRecovery = SessionValid(token, callerId) ? ControlRecoveryStatus() : null,
            ControlReadiness = SessionValid(token, callerId) ? ControlReadiness() : null,
            RecoveredFromUncleanExit = _simulation.RecoveredFromUncleanExit,
            Notification = SessionValid(token, callerId) ? CurrentNotice() : null,
            CanControlShutdown = SessionValid(token, callerId) && _shutdown.Available &&
                                 !ControlRecoveryRequired && !BootControlPending,
            ShutdownHistoryUncertain = ShutdownHistoryUncertain,
            Shutdown = SessionValid(token, callerId)
                ? ControlRecoveryRequired
                    ? new(false, "control-recovery", null, null)
                    : _shutdown.Snapshot : null,
            Boot = SessionValid(token, callerId) ? PublishedBoot() : null,
            RemoteShutdown = SessionValid(token, callerId) ? _remoteShutdown.Receipt : null,
            RemoteShutdownControl = SessionValid(token, callerId)
                ? _remoteShutdown.ControlForBoot(_boot?.Id) : null,
            Evaluation = SessionValid(token, callerId) ? CurrentControlEvaluation() : null,
            Management = SessionValid(token, callerId) ? ManagementState() : null,
            Usage = SessionValid(token, callerId) ? _usage.Snapshot : null,
            UsageAccounting = SessionValid(token, callerId) ? StatusUsageAccounting() : null,
            ExtraTimeRevision = !SessionValid(token, callerId) ? null : _usage.ExtraRevision,
            Protection = SessionValid(token, callerId) ? ProtectionState() : null,
            WebSync = SessionValid(token, callerId) ? new(
                _draft.WebScheduleEnabled, _connectionReadError ?? _syncState,
                _syncSuccess, _draft.WebAppliedVersion, _draft.Revision) : null,
            EmergencyPause = ControlRecoveryRequired || BootControlPending
                ? new("storage-unavailable", ControlBootId is not null, true, 0, NativeRequestIssued)
                : _emergency.Snapshot(
                    _boot?.Id,
                    _service && _shutdown.Available,
                    NativeRequestIssued)
        };
    }

    /// <summary>
    /// Failures carry an unauthenticated status, so no session-gated details appear in error
    /// replies.
    /// </summary>
    private RuntimeReply Failure(string code, string message)
    {
        var reply = Status(null);
        reply.Ok = false;
        reply.Code = code;
        reply.Error = message;
        return reply;
    }

    /// <summary>
    /// Deep copy by JSON round trip.
    /// </summary>
    private static SettingsDraft Clone(SettingsDraft draft) =>
        JsonSerializer.Deserialize<SettingsDraft>(JsonSerializer.Serialize(draft))!;

    private bool EmergencyHolding => _emergency.RemainingSeconds(_boot?.Id) > 0;
    /// <summary>
    /// During recovery, the boot id comes from the marker read directly rather than from the boot
    /// session.
    /// </summary>
    private string? ControlBootId => ControlRecoveryRequired ? RecoveryBoot()?.Id : _boot?.Id;
    /// <summary>
    /// Delivery is classified from four inputs: whether shutdown, web shutdown or emergency issued
    /// a native request for this boot; whether shutdown or web shutdown confirmed delivery; and the
    /// two delivery outcomes.
    /// </summary>
    private ShutdownDeliveryState NativeDeliveryPresentation =>
        ShutdownDeliveryPresentation.Classify(
            _shutdown.NativeDeliveryIntentForBoot(ControlBootId) ||
            _remoteShutdown.NativeRequestIssuedForBoot(ControlBootId) ||
            _emergency.NativeRequestIssuedForBoot(ControlBootId),
            _shutdown.NativeDeliveryConfirmedForBoot(ControlBootId) ||
            _remoteShutdown.NativeDeliveryConfirmedForBoot(ControlBootId),
            _shutdown.NativeDeliveryOutcomeForBoot(ControlBootId),
            _remoteShutdown.NativeDeliveryOutcomeForBoot(ControlBootId));
    /// <summary>
    /// With no boot id, the shutdown controller's boot-independent flag is used instead.
    /// </summary>
    private bool NativeRequestIssued =>
        (ControlBootId is { } bootId
            ? _shutdown.NativeRequestRecordedForBoot(bootId)
            : _shutdown.NativeRequestAlreadyIssued) ||
        _remoteShutdown.NativeRequestIssuedForBoot(ControlBootId) ||
        _emergency.NativeRequestIssuedForBoot(ControlBootId);
    /// <summary>
    /// Starts the emergency hold. Unavailable storage reports storage-unavailable without starting
    /// anything. A web reservation the hold would cover is passed in, and once a hold is running
    /// that reservation is deferred.
    /// </summary>
    private RuntimeReply EmergencyPauseReply()
    {
        if (ControlRecoveryRequired || BootControlPending)
            return new RuntimeReply
            {
                ProtectedService = _service,
                EmergencyPause = new("storage-unavailable",
                    ControlBootId is not null, true, 0, NativeRequestIssued)
            };
        var remoteReservation = _remoteShutdown.ReservationCoveredByEmergency(_boot?.Id, EmergencyPauseController.HoldSeconds);
        var snapshot = _emergency.TryStart(_boot?.Id, _service && _shutdown.Available, NativeRequestIssued, remoteReservation);
        if (snapshot.HoldRemainingSeconds > 0)
            DeferRemoteReservationForEmergency();
        return new RuntimeReply { ProtectedService = _service, EmergencyPause = snapshot };
    }
    private void DeferRemoteReservationForEmergency()
    {
        int remaining = _emergency.RemainingSeconds(_boot?.Id);
        if (_remoteShutdown.ReservationCoveredByEmergency(_boot?.Id, remaining) is { } reservationId)
            _emergency.DeferReservation(_boot?.Id, reservationId);
    }

    /// <summary>
    /// The initial policy hold lasts only while startup grace remains positive.
    /// </summary>
    private bool InitialPolicyHolding =>
        _initialPolicyPending && _boot?.StartupGraceRemaining is { TotalSeconds: > 0 };

    private bool LegacyTimeVerificationHolding => _shutdown.LegacyVerificationGraceRemaining > TimeSpan.Zero;

    /// <summary>
    /// Starts legacy verification grace only in the service, with an initial connection, and when
    /// no native request has been issued.
    /// </summary>
    private void BeginLegacyTimeVerification()
    {
        if (ControlRecoveryRequired || BootControlPending) return;
        if (!_service || !_initialServerConnection || NativeRequestIssued) return;
        _shutdown.RunAutomaticControl(() => _shutdown.BeginLegacyVerificationGrace(_boot?.Id));
    }

    public void CompleteInitialPolicyAttempt()
    {
        lock (_gate) _initialPolicyPending = false;
    }

    /// <summary>
    /// Activates real shutdown for the first policy once a service with loaded settings,
    /// credentials and a known boot has a configured daily limit or an effective schedule. An
    /// effective schedule means schedules are in use, an enabled rule or exception exists, and the
    /// current state is Allowed or ShutdownDue.
    /// </summary>
    private void ActivateFirstApprovedPolicy()
    {
        if (ControlRecoveryRequired || !_service || !_shutdown.AwaitingFirstPolicy ||
            _loadError is not null || _auth.State is null || _boot?.Snapshot.Known != true)
            return;

        bool hasEffectiveSchedule = _draft.UseSchedule && (_draft.Schedules.Any(rule => rule.Enabled) ||
            _draft.DateExceptions.Any(item => item.Enabled));
        if (hasEffectiveSchedule)
        {
            var state = _plan.StateAt(_clock.GetUtcNow(), _clock.LocalTimeZone);
            hasEffectiveSchedule = state is ScheduleState.Allowed or ScheduleState.ShutdownDue;
        }
        if (!DailyAllowancePolicy.HasConfiguredLimit(_draft) && !hasEffectiveSchedule)
            return;

        // Logged only when the controller reports that activation happened.
        if (_shutdown.ActivateFirstPolicy(_draft.ActivationGraceSeconds))
            Record("shutdown", "shutdown.first-policy-activated");
    }

    private void RefreshUpdateReport()
    {
        var refreshed = UpdateAuxiliaryRecords.ForManagement(_updateRoot, _updateReport, _draft.AutoUpdateEnabled);
        if (refreshed != _updateReport) { _updateReport = refreshed; RequestSynchronization(); }
    }

    /// <summary>
    /// These getters take _gate so callers outside the engine see consistent values.
    /// </summary>
    public bool PeriodicSync { get { lock (_gate) return _draft.PeriodicSync; } }
    public bool AutoUpdateEnabled { get { lock (_gate) return _service && _draft.AutoUpdateEnabled; } }
    public bool SyncPending { get { lock (_gate) return _syncPending; } }
    /// <summary>
    /// Sets the pending flag under _gate, then releases the semaphore only when it is empty. If a
    /// concurrent release fills it first, the SemaphoreFullException is caught and ignored.
    /// </summary>
    public void RequestSynchronization()
    {
        lock (_gate) _syncPending = true;
        if (_syncSignal.CurrentCount == 0) { try { _syncSignal.Release(); } catch (SemaphoreFullException) { } }
    }

    /// <summary>
    /// Completes with true when signalled within the timeout.
    /// </summary>
    public Task<bool> WaitForSynchronization(TimeSpan timeout, CancellationToken token) =>
        _syncSignal.WaitAsync(timeout, token);

    public void BeginSynchronization() => BeginSynchronizationCycle(false);

    /// <summary>
    /// Starts a cycle: returns whether a sync was pending or this is the initial cycle, clears the
    /// flag, and drains the semaphore so wakes requested before this point do not trigger a second
    /// cycle.
    /// </summary>
    internal bool BeginSynchronizationCycle(bool initial)
    {
        lock (_gate)
        {
            bool started = _syncPending || initial;
            _syncPending = false;
            while (_syncSignal.Wait(0)) { }
            return started;
        }
    }

    /// <summary>
    /// Requests a sync when a real-shutdown warning first appears, and once more when its deadline
    /// is within 12 seconds of the wall clock; each happens at most once per notice id.
    /// </summary>
    private void ObserveSyncEvents()
    {
        RefreshUpdateReport();
        var notice = CurrentNotice();
        if (notice is { RealShutdown: true, Phase: "warning", DeadlineUtc: { } deadline })
        {
            if (_noticeSyncId != notice.Id)
            {
                _noticeSyncId = notice.Id; RequestSynchronization();
            }

            if (deadline <= _wallClock.GetUtcNow().AddSeconds(12) && _finalSyncId != notice.Id)
            {
                _finalSyncId = notice.Id; RequestSynchronization();
            }
        }
    }

    /// <summary>
    /// Management snapshot, built only in service mode with a readable, present connection; manual
    /// update state is refreshed first. The parent-inbox key is withheld while that inbox needs
    /// recovery, and queued events are included only when log upload is enabled.
    /// </summary>
    public ManagementSnapshot? CaptureManagement()
    {
        lock (_gate)
        {
            RefreshUpdateReport();
            if (!TryReadServerConnection(out var connection)) return null;
            if (!_service || StopRequested || connection is null) return null;
            _manualUpdates.Refresh(connection, _auth.WebCredential(connection.DeviceId)?.CredentialId, _draft.AutoUpdateEnabled, _updateReport, ProductInfo.Version);
            return new(connection, new(_service, _draft.PeriodicSync ? "periodic" : "events",
                _draft.AutoUpdateEnabled, _draft.UploadLogs,
                _parentInbox.RecoveryRequired ? null : _parentInbox.PublicKey,
                _parentInbox.RecoveryRequired ? null : _parentInbox.KeyId,
                _parentInbox.Receipt, UpdateAuxiliaryRecords.ForUpload(_updateReport, ProductInfo.Version),
                _outbox.Count,
                _draft.UploadLogs ? _outbox.Batch() : [],
                _manualUpdates.Receipt, _usage.Snapshot,
                ProtectionState(), CapturePublicControl(),
                _remoteShutdown.RecoveryGeneration, _usage.RecoveryGeneration,
                _manualUpdates.RecoveryGeneration));
        }
    }

    /// <summary>
    /// Applies a management response when the captured connection is current and the stored
    /// connection still matches on device, token and key; otherwise it returns false. Server time
    /// is confirmed before anything else is applied.
    /// </summary>
    public bool CompleteManagement(ManagementSnapshot sent, ManagementResponse response)
    {
        lock (_gate)
        {
            if (!CapturedServerConnectionIsCurrent(sent.Connection)) return false;
            if (!TryReadServerConnection(out var currentConnection)) return false;
            if (currentConnection is null || currentConnection.DeviceId != response.DeviceId ||
                currentConnection.DeviceToken != sent.Connection.DeviceToken ||
                WebSchedule.ConnectionKey(currentConnection) != WebSchedule.ConnectionKey(sent.Connection))
                return false;
            ConfirmTime(response.ServerUtc);
            if (_draft.UploadLogs) _outbox.Acknowledge(response.AcceptedEvents, sent.Report.Events);
            // A full batch of 50 events with more still queued asks for another sync to keep
            // draining the outbox.
            if (_draft.UploadLogs && sent.Report.Events.Length == 50 && _outbox.Count > 0)
                RequestSynchronization();
            bool calendarReady = TryReconcileAuthenticationCalendar();
            var change = response.PasswordChange;
            // A remote password change is applied only after pending calendar corrections are
            // reconciled and while the inbox is healthy. If it is not applied, but a change is
            // present and the sent receipt differs from the current one, another sync is
            // requested.
            if (change is not null && calendarReady && !_parentInbox.RecoveryRequired && _parentInbox.Receive(change, _auth,
                currentConnection))
            {
                Record("auth", "auth.remote-changed"); RequestSynchronization();
            }
            else if (response.PasswordChange is not null && calendarReady && sent.Report.PasswordReceipt != _parentInbox.Receipt)
                RequestSynchronization();
            // The success time is recorded even when parts of the response were not applied.
            _managementSuccess = _clock.GetUtcNow();
            _managementError = null;
            var request = response.UpdateRequest;
            // Update requests are ignored while manual update storage needs recovery; a changed
            // receipt requests a sync.
            if (request is not null && !_manualUpdates.RecoveryRequired)
            {
                var before = _manualUpdates.Receipt;
                _manualUpdates.Receive(request, currentConnection, _auth.WebCredential(currentConnection.DeviceId)?.CredentialId, _draft.AutoUpdateEnabled, response.UpdateEnvelope);
                if (before != _manualUpdates.Receipt) RequestSynchronization();
            }
            return true;
        }
    }
    public void ManagementFailed() { lock (_gate) _managementError = "서버 확인 실패 · 로컬 일정 유지, 다음 동기화 때 재시도"; }
    /// <summary>
    /// Starts a manual update only for the current, identical connection. Returns null when
    /// stopping, or when the connection changed or cannot be read.
    /// </summary>
    public UpdateRequest? StartManualUpdate(ServerConnection connection, string envelope)
    {
        lock (_gate)
        {
            if (StopRequested || !UpdateConnectionContextIsCurrent(connection) ||
                !TryReadServerConnection(out var current) || current is null ||
                !SameServerConnection(current, connection))
                return null;
            return _manualUpdates.Start(current, _auth.WebCredential(current.DeviceId)?.CredentialId,
                _draft.AutoUpdateEnabled, envelope);
        }
    }
    public bool ManualUpdateAuthorized(UpdateRequest request, ServerConnection connection)
    {
        lock (_gate)
        {
            if (StopRequested || !UpdateConnectionContextIsCurrent(connection) ||
                !TryReadServerConnection(out var current) || current is null ||
                !SameServerConnection(current, connection))
                return false;
            return _manualUpdates.Authorizes(request, current,
                _auth.WebCredential(current.DeviceId)?.CredentialId,
                _draft.AutoUpdateEnabled);
        }
    }

    /// <summary>
    /// Gives the first matching reason in a fixed order: recovery, unknown shutdown history,
    /// untrusted calendar, issued native shutdown, any live parent session, pending web shutdown.
    /// When none applies it returns "schedule".
    /// </summary>
    public string? UpdateWaitReason
    {
        get
        {
            lock (_gate)
                return ControlRecoveryRequired ? "control-recovery" : ShutdownHistoryUncertain ? "shutdown-history-unknown" : !CalendarReady ? "clock-confirmation"
                    : NativeRequestIssued ? "shutdown-pending" : _sessions.Values.Any(s => s.Expires > _clock.GetUtcNow()) ? "parent-settings"
                    : _remoteShutdown.Pending ? "shutdown-pending" : "schedule";
        }
    }
    public void EndUpdateHandoff() { lock (_gate) _handoff = false; }
    private ManagementStatus ManagementState()
    {
        RefreshUpdateReport();
        return new(_draft.PeriodicSync ? "periodic" : "events", _syncPending, _outbox.Count,
        _managementSuccess, _connectionReadError ?? _managementError, _updateReport, EditingDeadline());
    }
    private DateTimeOffset? _managementSuccess; private DateTimeOffset? _editingUntil;
    private string? _editingOwner; private string? _managementError;
    private string? _noticeSyncId;
    private string? _finalSyncId;
    private const string UnsafeControlReadinessMessage =
        "이 부팅의 이전 종료 전달 여부를 확인할 수 없어 재시작 전 추가 종료 요청을 보류합니다. 문서를 저장하고 PC를 다시 시작해 주세요.";
    private bool ShutdownHistoryUncertain =>
        _remoteShutdown.NativeHistoryUncertainForBoot(ControlBootId);
    /// <summary>
    /// Pending when boot storage is pending, or when shutdown control is not bound to the current
    /// boot id.
    /// </summary>
    private bool BootControlPending => BootStoragePending || (ControlBootId is { } current && !_shutdown.ControlBoundToBoot(current));
    /// <summary>
    /// Healthy needs loaded settings and no pending boot storage; a recovery state still counts as
    /// healthy as long as both hold.
    /// </summary>
    private bool ServiceStartupHealthy => _loadError is null && !BootStoragePending &&
        (ControlRecoveryRequired || !BootControlPending);
    /// <summary>
    /// Blocks non-cancel commands and dispatch while shutdown history is uncertain or boot control
    /// is pending.
    /// </summary>
    private bool UnsafeControlReadinessBlocked => ShutdownHistoryUncertain || BootControlPending;
    private static bool RequiresReadyControl(string command) => command is "enable-shutdown" or "bypass-boot" or "grant-extra-time";
    /// <summary>
    /// Parent readiness. The fault code is the first of recovery, pending boot, calendar
    /// reconciliation or an issued native request. Unknown shutdown history then overrides the
    /// shown code but not the fault code, and clock confirmation or invalid settings fill the code
    /// only when nothing else has set it.
    /// </summary>
    private ControlReadinessSnapshot ControlReadiness()
    {
        bool nativeRequestIssued = NativeRequestIssued;
        ShutdownDeliveryState delivery = NativeDeliveryPresentation;
        string? code = null, message = null;
        if (ControlRecoveryRequired) { code = "CONTROL_RECOVERY_REQUIRED"; message = "부팅·종료 제어 기록을 먼저 복구해 주세요. 시간표 저장과 부모 인증은 계속 사용할 수 있습니다."; }
        else if (BootControlPending) { code = "BOOT_TRANSITION_PENDING"; message = "현재 부팅의 제어 기록을 읽거나 저장하는 중입니다. 잠시 후 자동으로 다시 시도합니다. 저장 공간과 파일 잠금 상태를 확인해 주세요."; }
        else if (CalendarReconciliationPending) { code = "USAGE_RECOVERY"; message = "시각 보정 후 사용 기록을 복구하는 중입니다. 잠시 후 다시 시도해 주세요."; }
        else if (nativeRequestIssued)
        {
            code = "SHUTDOWN_ALREADY_REQUESTED";
            message = ShutdownDeliveryPresentation.ParentMessage(delivery) +
                " 이 부팅에서 종료를 이미 시도하여 추가 시간 허용·취소를 보류합니다. 추가 시간으로 앞선 종료 요청을 되돌릴 수 없습니다.";
        }
        var usageConfirmationReadiness = UsageConfirmationReadiness();
        string? faultCode = code;
        string? faultMessage = message;
        if (!ControlRecoveryRequired && !BootControlPending && ShutdownHistoryUncertain)
        {
            code = "SHUTDOWN_HISTORY_UNKNOWN";
            message = UnsafeControlReadinessMessage;
        }
        else if (code is null && _shutdown.ClockNeedsConfirmation)
        { code = "CLOCK_CONFIRMATION"; message = "서버 확인 또는 부모 승인으로 PC 시각을 먼저 확인해 주세요."; }
        else if (code is null && _loadError is not null)
        { code = "INVALID_SETTINGS"; message = _loadError; }
        return new(ControlBootId is not null, nativeRequestIssued, ShutdownHistoryUncertain, delivery, code, message,
            faultCode, faultMessage)
        {
            UsageConfirmationReadinessKnown = true,
            ConfirmUsageBlockReason = usageConfirmationReadiness.Reason,
            ConfirmUsageBlockMessage = usageConfirmationReadiness.Message
        };
    }

    /// <summary>
    /// Reason usage confirmation cannot run now, in priority order; (null, null) means confirmation
    /// is allowed.
    /// </summary>
    private (string? Reason, string? Message) UsageConfirmationReadiness()
    {
        if (ControlRecoveryRequired)
            return ("CONTROL_RECOVERY_REQUIRED", "위쪽의 ‘종료 제어 기록 복구 · 부모 승인’을 먼저 완료해 주세요. 입력한 사용 시간은 보관합니다.");
        if (BootControlPending)
            return ("BOOT_TRANSITION_PENDING", "현재 부팅의 제어 기록을 읽거나 저장하는 중입니다. 잠시 후 자동으로 다시 시도합니다. 완료된 뒤 PC 기록을 다시 읽어 주세요. 입력한 사용 시간은 보관합니다.");
        if (_usageSampleDelayed)
            return ("USAGE_SAVE_FAILED", "사용 시간을 다시 측정하고 있습니다. 잠시 후 PC 기록을 다시 읽고 시도해 주세요.");
        if (_shutdown.ClockNeedsConfirmation || _shutdown.CalendarProvisional)
            return ("CLOCK_CONFIRMATION", "PC 시각·시간대를 먼저 승인해 주세요. 인터넷에 연결하고 ‘웹 변경 지금 확인’을 누르거나 부모가 시각을 승인할 수 있습니다.");
        if (!_usage.RequiresConfirmation)
            return ("USAGE_CONFIRMATION_NOT_REQUIRED", "지금은 확인이 필요한 사용 기록이 없습니다.");
        return (null, null);
    }

    private UsageAccountingSnapshot StatusUsageAccounting()
    {
        return _usage.AccountingSnapshot(UsageConfirmationReadiness().Reason is null);
    }

    /// <summary>
    /// Applies a web extra-time command. Only cancel-extra passes uncertain history or a pending
    /// boot, but every action waits for trusted time, requesting one sync per held id. A changed
    /// receipt runs a nested Tick without dispatch, then logs the change and requests a sync.
    /// </summary>
    private void CompleteExtraCommand(RemoteExtraCommand? command, ServerConnection connection)
    {
        if (command is null) return;
        if (command.Action != "cancel-extra" && UnsafeControlReadinessBlocked) return;
        if (_shutdown.ClockNeedsConfirmation || _shutdown.CalendarProvisional || _shutdown.LegacyVerificationPending ||
            CalendarReconciliationPending)
        {
            if (_extraTimeWakeCommandId != command.Id)
            {
                _extraTimeWakeCommandId = command.Id;
                RequestSynchronization();
            }
            return;
        }
        _extraTimeWakeCommandId = null;
        var connectionKey = WebSchedule.ConnectionKey(connection);
        var before = _usage.ExtraReceipt(connectionKey);
        // A grant is possible only in the service with a native action, loaded settings and usable
        // usage; the issued-request flag is passed along as well.
        var after = _usage.ReceiveExtra(
            command, connectionKey, _boot?.Id,
            _auth.WebCredential(connection.DeviceId)?.CredentialId, _clock.GetUtcNow(),
            _service && _nativeShutdown is not null && _loadError is null && !_usageUnavailable, NativeRequestIssued);
        if (after == before) return;
        Tick(false);
        Record("command", "remote-extra." + after.State);
        RequestSynchronization();
    }

    /// <summary>
    /// Public control report for the server, built from the child reply. The hold is clamped to 0
    /// through 604,800 seconds (seven days) before the int cast, and recovery stores are listed
    /// only while recovery is required.
    /// </summary>
    private PublicControlReport CapturePublicControl()
    {
        var child = ChildTimeInfoReply().ChildTimeInfo;
        return new(child.CheckedAtUtc, child.State, child.Message,
            child.RemainingContinuousSeconds, child.NextBlockedAtUtc, child.NextAllowedAtUtc,
            child.NextBlockedLabel, child.NextAllowedLabel, child.ControlState, child.ControlMessage,
            (int)Math.Clamp(child.HoldRemainingSeconds ?? 0, 0, 604800), child.UsageRequiresConfirmation,
            ControlRecoveryRequired ? ControlRecoveryStores() : null);
    }

    /// <summary>
    /// The calendar is ready only in the service, with a known boot and none of these: recovery, a
    /// pending boot, clock confirmation, a provisional calendar, pending reconciliation, or
    /// unavailable or delayed usage.
    /// </summary>
    private bool CalendarReady => !ControlRecoveryRequired && !BootControlPending && _service && _boot?.Snapshot.Known == true &&
        _boot.Id is not null && !_shutdown.ClockNeedsConfirmation && !_shutdown.CalendarProvisional &&
        !CalendarReconciliationPending && !_usageUnavailable && !_usageSampleDelayed;
    /// <summary>
    /// Always outputs the enforcement time; the return value says whether that time can be trusted
    /// for updates.
    /// </summary>
    public bool TryGetUpdateTime(out DateTimeOffset now)
    {
        lock (_gate)
        {
            now = _clock.GetUtcNow();
            return CalendarReady && !UnsafeControlReadinessBlocked;
        }
    }

    /// <summary>
    /// An update context is current only for the latest generation and an identical stored
    /// connection, with healthy control, service mode, automatic updates on and no stop requested.
    /// </summary>
    public bool IsUpdateContextCurrent(ServerConnection connection)
    {
        lock (_gate)
        {
            if (!UpdateConnectionContextIsCurrent(connection)) return false;
            if (!TryReadServerConnection(out var current)) return false;
            return !ControlRecoveryRequired && !UnsafeControlReadinessBlocked && _service && !StopRequested && _draft.AutoUpdateEnabled && current is not null &&
                   current.ServerUrl == connection.ServerUrl && current.DeviceId == connection.DeviceId &&
                   current.DeviceToken == connection.DeviceToken &&
                   WebSchedule.ConnectionKey(current) == WebSchedule.ConnectionKey(connection);
        }
    }

    private ControlTimeContext TimeContext()
    {
        var now = _clock.GetUtcNow();
        var zone = _clock.LocalTimeZone;
        return new(CalendarReady, now, _boot?.Id, TimeZoneInfo.ConvertTime(now, zone)
            .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), zone.Id);
    }

    /// <summary>
    /// For a known boot, GraceUntilUtc is recomputed on the enforcement clock from the remaining
    /// startup grace offset. An unknown or missing snapshot is returned unchanged.
    /// </summary>
    private BootSnapshot? PublishedBoot()
    {
        var snapshot = _boot?.Snapshot;
        if (snapshot is null || !snapshot.Known) return snapshot;
        return snapshot with
        {
            GraceUntilUtc = _boot?.StartupGraceOffset is { } remaining ? _clock.GetUtcNow().Add(remaining) : null
        };
    }

    /// <summary>
    /// A pending shutdown correction always counts. Provisional or unconfirmed usage calendars
    /// count only once the shutdown clock itself is confirmed and not provisional.
    /// </summary>
    private bool CalendarReconciliationPending => _shutdown.PendingCalendarCorrection is not null ||
        (!_shutdown.ClockNeedsConfirmation && !_shutdown.CalendarProvisional &&
         (_usage.HasProvisionalCalendar || _usage.HasUnconfirmedCalendar));

    /// <summary>
    /// Cache key for usage. The exhaustion instant is absolute, so a normal countdown does not
    /// change it: at Unix second 1000 with 300 left it is 1300, and at 1010 with 290 left it is
    /// still 1300. It is null when usage is not running, disabled or already exhausted.
    /// </summary>
    private static string UsageForecastCacheKey(UsageSnapshot usage, DateTimeOffset now, bool running)
    {
        long? exhaustedAt = !running || !usage.Enabled || usage.RemainingSeconds <= 0 ? null
            : now.AddSeconds(usage.RemainingSeconds).ToUnixTimeSeconds();
        return string.Join('|', usage.Enabled, usage.LimitMinutes, exhaustedAt, usage.RemainingSeconds == 0,
            usage.ExtraUntilUtc, usage.State, usage.CarriedSeconds, usage.CarryResetAtUtc, usage.CarryState);
    }

    /// <summary>
    /// Allowance selected for the logical day that contains now, using the draft's day boundary.
    /// </summary>
    private DailyAllowanceSelection CurrentDailyAllowance() =>
        DailyAllowancePolicy.Resolve(_draft, LogicalDayInterval.Resolve(
            _clock.GetUtcNow(), _clock.LocalTimeZone, _draft.DayBoundary).Date);

    /// <summary>
    /// The later of editing and repair grace, or whichever one is set.
    /// </summary>
    private DateTimeOffset? EditingDeadline() =>
        _editingUntil is null ? _repairUntil
        : _repairUntil is null || _editingUntil > _repairUntil ? _editingUntil : _repairUntil;

    /// <summary>
    /// Parent clock acknowledgement. It finishes any pending correction, refreshes usage, records
    /// the acknowledgement with a usage calendar checkpoint, then finishes the correction that step
    /// may create. Each failure throws IOException.
    /// </summary>
    private void AcknowledgeTime()
    {
        if (!CompletePendingCalendarCorrection())
            throw new IOException("Calendar control storage is awaiting a retry.");
        UpdateUsage();
        if (ControlRecoveryRequired || BootControlPending)
            throw new IOException("Calendar control storage is unavailable.");
        _shutdown.AcknowledgeClock(_usage.PrepareCalendarCheckpoint());
        if (!CompletePendingCalendarCorrection())
            throw new IOException("Calendar completion is awaiting a retry.");
    }

    /// <summary>
    /// Applies a pending calendar correction to in-memory deadlines, authentication and usage,
    /// syncs trusted time into web shutdown when the clock is settled, then marks the correction
    /// complete. Returns false when storage is pending or a step needs a retry, and true when
    /// nothing is pending.
    /// </summary>
    private bool CompletePendingCalendarCorrection()
    {
        if (_shutdown.RecoveryRequired || _shutdown.StoragePending || _remoteShutdown.StoragePending) return false;
        var correction = _shutdown.PendingCalendarCorrection;
        if (correction is null) return true;
        ReconcileAuthenticationCalendar(correction);
        _usage.ApplyCalendarCorrection(correction, _clock.GetUtcNow(), _clock.LocalTimeZone, _draft);
        // The trusted time sync is skipped while recovery, a pending boot or clock confirmation is
        // outstanding, so its failure blocks completion only in the settled case.
        if (!ControlRecoveryRequired && !BootControlPending && !_shutdown.ClockNeedsConfirmation &&
            !_shutdown.CalendarProvisional && !_remoteShutdown.TrySyncTrustedTimeAutomatically(_boot?.Id))
            return false;
        if (!_shutdown.RunAutomaticControl(() => _shutdown.CompleteCalendarCorrection(correction.Id)))
            return false;
        _childTimeInfoCache = null;
        return true;
    }

    /// <summary>
    /// Shifts in-memory deadlines by the correction's jump, After minus Before; a jump from 10:00
    /// to 10:05 moves each deadline five minutes later. These move only once per correction id.
    /// Authentication is rebased on every call, and a sync is requested when its applied id
    /// changes.
    /// </summary>
    private void ReconcileAuthenticationCalendar(CalendarCorrection correction)
    {
        DateTimeOffset? Rebase(DateTimeOffset? end) => end?.Add(correction.After - correction.Before);
        if (_memoryCalendarCorrectionId != correction.Id)
        {
            _editingUntil = Rebase(_editingUntil);
            _repairUntil = Rebase(_repairUntil);
            foreach (var token in _sessions.Keys.ToArray())
                _sessions[token] = _sessions[token] with { Expires = Rebase(_sessions[token].Expires).Value };
            foreach (var permit in _approvals.Keys.ToArray())
                _approvals[permit] = _approvals[permit] with { Expires = Rebase(_approvals[permit].Expires).Value };
            _memoryCalendarCorrectionId = correction.Id;
        }
        bool changed = _auth.State?.AppliedCalendarCorrectionId != correction.Id;
        _auth.RebaseClock(correction.Before, correction.After, correction.Id);
        if (changed) RequestSynchronization();
    }

    /// <summary>
    /// Returns true when no correction is pending or shutdown needs recovery; false only on a
    /// storage error during reconciliation.
    /// </summary>
    private bool TryReconcileAuthenticationCalendar()
    {
        if (_shutdown.RecoveryRequired || _shutdown.PendingCalendarCorrection is not { } correction) return true;
        try
        {
            ReconcileAuthenticationCalendar(correction);
            return true;
        }
        catch (Exception error) when (ControlRecoveryRead.StorageError(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Samples usage. With boot storage pending, usage is recorded against the observed boot only.
    /// Usage recovery publishes without sampling. Control recovery or an unconfirmed clock ticks
    /// usage without calendar trust. Otherwise provisional and approved calendars are reconciled
    /// first, then usage ticks.
    /// </summary>
    private void UpdateUsage()
    {
        try
        {
            if (BootStoragePending) { ObservePendingUsage(); return; }
            // Checked again after any pending calendar correction is applied.
            CompletePendingCalendarCorrection();
            if (BootStoragePending) { ObservePendingUsage(); return; }
            if (_usage.RecoveryRequired)
            {
                _usage.Publish(_draft, _clock.GetUtcNow(), _clock.LocalTimeZone);
                _usageUnavailable = true;
                _usageSampleDelayed = false;
                return;
            }
            if (ControlRecoveryRequired)
            {
                string? recoveryBootId = RecoveryBoot()?.Id;
                bool approved = _shutdown.CalendarApprovedForBoot(recoveryBootId);
                ReconcileApprovedUsageCalendar(recoveryBootId, approved);
                _usage.Tick(_draft, _clock.GetUtcNow(), _clock.LocalTimeZone, recoveryBootId, _hasUserSession(), false, !approved);
                _usageUnavailable = false;
                _usageSampleDelayed = false;
                return;
            }
            if (_shutdown.ClockNeedsConfirmation || BootControlPending)
            {
                _usage.Tick(_draft, _clock.GetUtcNow(), _clock.LocalTimeZone, _boot?.Id, _hasUserSession(), false, true);
                _usageUnavailable = false;
                _usageSampleDelayed = false;
                return;
            }
            var now = _clock.GetUtcNow();
            if (!_shutdown.CalendarProvisional && _usage.HasProvisionalCalendar)
                _usage.ReconcileCalendar(now, now, _clock.LocalTimeZone, _draft.DayBoundary, _boot?.Id);
            ReconcileApprovedUsageCalendar(_boot?.Id, _shutdown.CalendarApprovedForBoot(_boot?.Id));
            _usage.Tick(_draft, now, _clock.LocalTimeZone, _boot?.Id, _hasUserSession(),
                _shutdown.CalendarProvisional, _usage.ControlCalendarUnavailable);
            _usageUnavailable = false;
            _usageSampleDelayed = false;
        }
        catch (UsageObservationDelayedException)
        {
            // After a delay, usage counts as unavailable only if it already requires confirmation.
            _usageSampleDelayed = true;
            _usageUnavailable = _usage.RequiresConfirmation;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Logged only on the first failure; the last usage state is published and usage marked
            // unavailable.
            if (!_usageUnavailable) Record("protection", "protection.usage-unavailable");
            _usage.Publish(_draft, _clock.GetUtcNow(), _clock.LocalTimeZone, CalendarReconciliationPending);
            _usageUnavailable = true;
            _usageSampleDelayed = false;
        }
    }

    /// <summary>
    /// Usage while boot storage is pending. It is attributed to the first observed marker, if any,
    /// and uses the shutdown controller's pending clock when it has one.
    /// </summary>
    private void ObservePendingUsage()
    {
        string? bootId = _observedStorageBoot ?? _boot?.Id;
        if (_shutdown.PendingUsageClock(bootId) is { } pending)
            _usage.ObservePendingControl(_draft, bootId, _hasUserSession(), pending.Clock, pending.Zone);
        else
            _usage.ObserveUnavailableCalendar(_draft, bootId, _hasUserSession());
        _usageUnavailable = false;
        _usageSampleDelayed = false;
    }

    private void ReconcileApprovedUsageCalendar(string? bootId, bool calendarApproved)
    {
        if (!calendarApproved || !_usage.CanReconcileApprovedCalendar(bootId)) return;
        var now = _clock.GetUtcNow();
        _usage.ReconcileApprovedCalendar(now, _clock.LocalTimeZone, _draft.DayBoundary, bootId);
    }

    /// <summary>
    /// Plan that drives control. While recovery, clock confirmation or calendar reconciliation is
    /// outstanding, it is an all-day block policy. Otherwise it is the weekly plan combined with
    /// the quota end and any active extra time; which combination applies depends on whether a
    /// daily limit is configured.
    /// </summary>
    private WeeklySchedulePlan ControlPlan()
    {
        if (ControlRecoveryRequired || _shutdown.ClockNeedsConfirmation || CalendarReconciliationPending)
            return WeeklySchedulePlan.Create(true, RecoveryPolicy().Schedules, _draft.WarningSeconds, "00:00", null);
        var now = _clock.GetUtcNow();
        // Unavailable usage ends the quota now; with 600 seconds remaining it ends ten minutes
        // from now.
        DateTimeOffset? quotaEnd = CurrentDailyAllowance().Enabled
            ? _usageUnavailable ? now : now.AddSeconds(_usage.Snapshot.RemainingSeconds)
            : null;
        DateTimeOffset? extraUntil = _usage.Snapshot.ExtraUntilUtc is { } extra && extra > now ? extra : null;
        return DailyAllowancePolicy.HasConfiguredLimit(_draft)
            ? WeeklySchedulePlan.WithConfiguredUtcLimits(_plan, quotaEnd, extraUntil, _clock.LocalTimeZone)
            : WeeklySchedulePlan.WithUtcLimits(_plan, quotaEnd, extraUntil, _clock.LocalTimeZone);
    }

    /// <summary>
    /// Evaluates the control plan now. With a configured daily limit and trusted usage, the next
    /// change comes from a cached quota projection. Otherwise it comes from the plan's next local
    /// change, kept only when it lies in the future and leads to a different Allowed or ShutdownDue
    /// state.
    /// </summary>
    private ScheduleEvaluation CurrentControlEvaluation()
    {
        var now = _clock.GetUtcNow();
        var zone = _clock.LocalTimeZone;
        var plan = ControlPlan();
        var evaluation = plan.Evaluate(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        var state = plan.StateAt(now, zone);
        var scheduleDate = LogicalDayInterval.Resolve(now, zone, _draft.DayBoundary).Date;
        if (DailyAllowancePolicy.HasConfiguredLimit(_draft) && !ControlRecoveryRequired &&
            !_shutdown.ClockNeedsConfirmation && !CalendarReconciliationPending && !_usageUnavailable)
        {
            var quotaUsage = _usage.Snapshot;
            // Uses the same minute bucket and forecast key as the child cache, plus the zone.
            string quotaKey = string.Join('|', _planKey, now.ToUnixTimeSeconds() / 60,
                UsageForecastCacheKey(quotaUsage, now, true), _usage.LogicalDay, zone.ToSerializedString());
            if (_quotaEvaluation is null || _quotaEvaluationKey != quotaKey ||
                _quotaEvaluation.NextBlockedAtUtc <= now || _quotaEvaluation.NextAllowedAtUtc <= now)
            {
                DateTime? logicalDate = DateOnly.TryParseExact(_usage.LogicalDay, "yyyy-MM-dd",
                    out var parsedDate) ? parsedDate.ToDateTime(TimeOnly.MinValue) : null;
                _quotaEvaluation = ChildScheduleProjection.Create(_plan, now, zone, _draft.DayBoundary,
                    _draft.UseSchedule, quotaUsage, true, false, "", null, null, logicalDate, _draft);
                _quotaEvaluationKey = quotaKey;
            }
            var quotaChange = state == ScheduleState.Allowed
                ? _quotaEvaluation.NextBlockedAtUtc : _quotaEvaluation.NextAllowedAtUtc;
            // The warning starts WarningSeconds before a block: a block at 18:00 with 300 seconds
            // gives 17:55. There is none when the state is not allowed or warnings are off.
            DateTimeOffset? quotaWarningAt = state == ScheduleState.Allowed && quotaChange is { } quotaBlockedAt &&
                _draft.WarningSeconds > 0
                ? quotaBlockedAt.AddSeconds(-_draft.WarningSeconds) : null;
            return evaluation with
            {
                State = state,
                ScheduleDate = scheduleDate,
                NextChange = quotaChange is { } quotaChangeAt ? TimeZoneInfo.ConvertTime(quotaChangeAt, zone).DateTime : null,
                AllowedAfterChange = quotaChange is null ? null : state != ScheduleState.Allowed,
                WarningStartsAt = quotaWarningAt is { } quotaWarningStart
                    ? TimeZoneInfo.ConvertTime(quotaWarningStart, zone).DateTime : null,
                InWarningWindow = quotaWarningAt is { } quotaWarningFrom && now >= quotaWarningFrom
            };
        }

        DateTime? nextChange = null, warningStartsAt = null;
        bool inWarningWindow = false;
        bool? allowedAfterChange = null;
        if (evaluation.NextChange is { } localChange)
        {
            var changeInstant = LogicalDayInterval.ToInstant(localChange, zone);
            var nextState = plan.StateAt(changeInstant, zone);
            if (changeInstant > now && nextState is ScheduleState.Allowed or ScheduleState.ShutdownDue &&
                nextState != state)
            {
                nextChange = TimeZoneInfo.ConvertTime(changeInstant, zone).DateTime;
                allowedAfterChange = nextState == ScheduleState.Allowed;
                if (state == ScheduleState.Allowed && _draft.WarningSeconds > 0)
                {
                    var warningInstant = changeInstant.AddSeconds(-_draft.WarningSeconds);
                    warningStartsAt = TimeZoneInfo.ConvertTime(warningInstant, zone).DateTime;
                    inWarningWindow = now >= warningInstant;
                }
            }
        }
        return evaluation with
        {
            State = state,
            ScheduleDate = scheduleDate,
            NextChange = nextChange,
            AllowedAfterChange = allowedAfterChange,
            WarningStartsAt = warningStartsAt,
            InWarningWindow = inWarningWindow
        };
    }

    /// <summary>
    /// Returns a predicate telling whether shutdown would be due at an instant, captured from
    /// current usage. Outside trusted time it uses the all-day recovery plan.
    /// </summary>
    private Func<DateTimeOffset, bool> CreateShutdownForecast()
    {
        var zone = _clock.LocalTimeZone;
        if (_shutdown.ClockNeedsConfirmation || CalendarReconciliationPending)
        {
            var recovery = WeeklySchedulePlan.Create(true, RecoveryPolicy().Schedules, _draft.WarningSeconds, "00:00", null);
            return instant => recovery.StateAt(instant, zone) == ScheduleState.ShutdownDue;
        }
        var basis = _plan;
        DateTime? date = DateOnly.TryParseExact(_usage.LogicalDay, "yyyy-MM-dd",
            out var parsedDate) ? parsedDate.ToDateTime(TimeOnly.MinValue) : null;
        var quota = new DailyAllowanceForecast(_usage.Snapshot, _clock.GetUtcNow(), zone, _draft.DayBoundary, date, _draft);
        var extraUntil = _usage.Snapshot.ExtraUntilUtc;
        return instant =>
        {
            // Any instant before the end of extra time is allowed.
            if (extraUntil is { } extra && instant < extra) return false;
            // && binds tighter than ||, so unavailable usage under an enabled allowance, or an
            // exhausted forecast, means due.
            if (quota.SelectionAt(instant).Enabled && _usageUnavailable || !quota.Allows(instant, true)) return true;
            // Any plan state other than Unrestricted or Allowed counts as due.
            return basis.StateAt(instant, zone) is not (ScheduleState.Unrestricted or ScheduleState.Allowed);
        };
    }

    /// <summary>
    /// Protection warnings in a fixed order; Tick joins them into a change key.
    /// </summary>
    private ProtectionSnapshot ProtectionState()
    {
        var warnings = new List<string>();
        if (ControlRecoveryRequired) warnings.Add("control-recovery-required");
        if (BootControlPending) warnings.Add("boot-control-pending");
        if (ShutdownHistoryUncertain) warnings.Add("shutdown-history-unknown");
        if (_shutdown.TimeIntegrityWarning) warnings.Add("clock-changed");
        if (_shutdown.ClockNeedsConfirmation) warnings.Add("clock-confirmation-required");
        if (_settingsRecovered) warnings.Add("settings-recovered");
        if (_loadError is not null) warnings.Add("policy-unavailable");
        if (_usageUnavailable) warnings.Add("usage-unavailable");
        if (_boot is not null && !_boot.Snapshot.Known) warnings.Add("boot-unavailable");
        if (_shutdown.Snapshot.Phase is "failed" or "uncertain") warnings.Add("shutdown-failed");
        // Added once retries reach the controller's maximum.
        if (_shutdown.RetryAttempts >= ShutdownController.MaximumAttempts) warnings.Add("shutdown-still-running");
        return new(_shutdown.TimeIntegrityWarning, _settingsRecovered, _loadError is not null, warnings.ToArray());
    }

    /// <summary>
    /// Applies server time from a sync response. Nothing runs during recovery or a pending boot, or
    /// without a time. Pending corrections are finished, usage is sampled, server time is confirmed
    /// with a usage checkpoint, that correction is finished and trusted time is synced into web
    /// shutdown. Only an actual change or a provisional usage calendar goes on to reconcile,
    /// refresh and log.
    /// </summary>
    private void ConfirmTime(DateTimeOffset? serverUtc)
    {
        if (ControlRecoveryRequired || BootControlPending) return;
        if (serverUtc is null) return;
        if (!CompletePendingCalendarCorrection()) return;
        UpdateUsage();
        if (ControlRecoveryRequired || BootControlPending) return;
        if (!_shutdown.TryConfirmServerTimeAutomatically(serverUtc.Value, _usage.PrepareCalendarCheckpoint(),
                out bool changed))
            return;
        if (!CompletePendingCalendarCorrection()) return;
        if (!_remoteShutdown.TrySyncTrustedTimeAutomatically(_boot?.Id)) return;
        if (!changed && !_usage.HasProvisionalCalendar) return;
        if (_usage.HasProvisionalCalendar)
            _usage.ReconcileCalendar(_clock.GetUtcNow(), _clock.GetUtcNow(), _clock.LocalTimeZone,
                _draft.DayBoundary, _boot?.Id);
        _childTimeInfoCache = null;
        UpdateUsage();
        Record("protection", "protection.server-time-confirmed");
        RequestSynchronization();
    }

    /// <summary>
    /// Fallback settings with two block rules, 00:00 to 12:00 and 12:00 to 00:00, every day, so the
    /// schedule blocks at all hours.
    /// </summary>
    private static SettingsDraft RecoveryPolicy() => new()
    {
        UseSchedule = true,
        Schedules = new ObservableCollection<ScheduleRule>
        {
            new ScheduleRule
            {
                Name = "설정 복구 필요", Days = ScheduleDays.All, StartTime = "00:00", EndTime = "12:00",
                Mode = ScheduleMode.Block
            },
            new ScheduleRule
            {
                Name = "설정 복구 필요", Days = ScheduleDays.All, StartTime = "12:00", EndTime = "00:00",
                Mode = ScheduleMode.Block
            }
        }
    };

    private readonly ServerConnectionStore _serverStore;
    private readonly LogManager _log;
    /// <summary>
    /// Read by ServerConnectionReadPending and ServerConnectionProvenAbsent; changed only by
    /// ObserveServerConnectionAvailability.
    /// </summary>
    private ServerConnectionAvailability _connectionAvailability;
    private string? _connectionReadError;
    /// <summary>
    /// Incremented whenever the connection changes identity, is forgotten or was unreadable;
    /// compared against each loaded instance's tag.
    /// </summary>
    private long _connectionGeneration;
    /// <summary>
    /// Turns web schedules off and forgets the applied web version, connection and hash, saving
    /// only when something was set; sync results and the upgrade retry are reset. Throws when
    /// settings failed to load, so this method does not save recovery settings.
    /// </summary>
    private void ResetSynchronizationConsent()
    {
        if (_loadError is not null)
            throw new IOException(_loadError);
        if (_draft.WebScheduleEnabled ||
            _draft.WebAppliedVersion != 0 ||
            _draft.WebAppliedConnection is not null)
        {
            var draft = Clone(_draft);
            draft.WebScheduleEnabled = false;
            draft.WebAppliedVersion = 0;
            draft.WebAppliedConnection = null;
            draft.WebAppliedHash = null;
            _store.Save(draft);
            _draft = draft;
        }
        _scheduleApplication.Reset();
        _syncSuccess = null;
        _syncState = "웹 시간표 동기화 꺼짐";
        _settingsUpgradeDeferred = false;
        _settingsUpgradeRetry = null;
    }

    /// <summary>
    /// Requests a sync when a deferred upgrade's retry cadence is due and web schedules are on.
    /// </summary>
    private void RetryDeferredSettingsUpgrade()
    {
        if (!_settingsUpgradeDeferred || !_draft.WebScheduleEnabled) return;
        if (_settingsUpgradeRetry?.IsDue != true) return;
        _settingsUpgradeRetry.Mark();
        RequestSynchronization();
    }

    /// <summary>
    /// Schedule sync snapshot, or null when stopping, when settings failed to load or when no
    /// connection exists. Applied version and hash are reported only when they belong to this
    /// connection, and the schedule body only when web schedules are enabled.
    /// </summary>
    public ScheduleSyncSnapshot? CaptureSynchronization()
    {
        lock (_gate)
        {
            if (StopRequested || _loadError is not null) return null;
            if (!TryReadServerConnection(out var connection)) return null;
            if (connection is null) return null;
            var schedule = WebSchedule.From(_draft);
            var matchingConnection = WebSchedule.ConnectionKey(connection) == _draft.WebAppliedConnection;
            return new(connection, new(
                _draft.WebScheduleEnabled,
                _draft.Revision, schedule.Hash(), _draft.WebScheduleEnabled ? schedule : null,
                matchingConnection ? _draft.WebAppliedVersion : 0,
                matchingConnection ? _draft.WebAppliedHash : null,
                SyncResultVersion, SyncResult, _clock.LocalTimeZone.Id,
                _shutdown.Enabled, _boot?.Snapshot.Bypassed == true,
                _auth.WebCredential(connection.DeviceId),
                _auth.RotationAuthorization(connection.DeviceId),
                _auth.RotationAuthorizations(connection.DeviceId)));
        }
    }

    /// <summary>
    /// Applies a web schedule response. After the identity checks, server time is confirmed and
    /// credential acceptance acknowledged. A policy is applied only when it is newer than the
    /// applied version, authorized by the current parent credential, based on the current revision
    /// and hash, compatible with weekly carryover, and in range.
    /// </summary>
    public void CompleteSynchronization(ScheduleSyncSnapshot sent, ScheduleSyncResponse received)
    {
        lock (_gate)
        {
            if (StopRequested || _loadError is not null) return;
            if (!TryReadServerConnection(out var currentConnection)) return;
            if (currentConnection is null || !CapturedServerConnectionIsCurrent(sent.Connection) ||
                currentConnection.DeviceId != sent.Connection.DeviceId ||
                currentConnection.ServerUrl != sent.Connection.ServerUrl ||
                currentConnection.DeviceToken != sent.Connection.DeviceToken ||
                received.DeviceId != currentConnection.DeviceId)
                return;
            ConfirmTime(received.ServerUtc);
            _syncSuccess = _clock.GetUtcNow();
            if (TryReconcileAuthenticationCalendar())
                _auth.AcknowledgeCredential(currentConnection.DeviceId, received.CredentialAcceptedId);
            if (!_draft.WebScheduleEnabled || !sent.Report.Enabled) { _syncState = "웹 시간표 동기화 꺼짐"; return; }
            var remoteSchedule = received.Policy;
            if (remoteSchedule is null)
            {
                _settingsUpgradeDeferred = false;
                _syncState = "연결됨 · 웹 시간표 등록 대기"; return;
            }
            // A version the application state already treats as superseded is ignored.
            if (_scheduleApplication.IsObsolete(remoteSchedule.Version))
                return;
            var currentConnectionKey = WebSchedule.ConnectionKey(currentConnection);
            long appliedVersion = currentConnectionKey == _draft.WebAppliedConnection ? _draft.WebAppliedVersion : 0;
            // Not newer: a recorded result may be reconciled with the committed version, either
            // retrying a pending refresh or restating the sync text; a changed result requests a
            // sync.
            if (remoteSchedule.Version <= appliedVersion)
            {
                _settingsUpgradeDeferred = false;
                var previousResultVersion = SyncResultVersion;
                var previousResult = SyncResult;
                if (_scheduleApplication.ReconcileCommitted(appliedVersion))
                {
                    if (_scheduleApplication.RefreshPending)
                        RefreshAppliedSchedule();
                    else
                        DescribeAppliedSchedule();
                    if (previousResultVersion != SyncResultVersion || previousResult != SyncResult)
                        RequestSynchronization();
                }
                return;
            }
            var publishedResultVersion = SyncResultVersion;
            var publishedResult = SyncResult;
            // Requests a sync when the recorded result or version differs from what was published
            // before this response.
            void ReportOutcome()
            {
                if (publishedResultVersion != SyncResultVersion || publishedResult != SyncResult)
                    RequestSynchronization();
            }

            _settingsUpgradeDeferred = false;
            if (remoteSchedule.ParentCredentialId is null || remoteSchedule.ParentCredentialId != _auth.WebCredential(currentConnection.DeviceId)?.CredentialId)
            {
                _scheduleApplication.Record(remoteSchedule.Version, "auth-required");
                _syncState = "부모 비밀번호 확인 필요 · 웹에서 현재 PC 부모 비밀번호로 다시 저장해 주세요.";
                ReportOutcome();
                return;
            }
            if (remoteSchedule.BaseRevision != _draft.Revision || remoteSchedule.BaseHash != WebSchedule.From(_draft).Hash())
            {
                _scheduleApplication.Record(remoteSchedule.Version, "conflict");
                _syncState = "변경 충돌 · 웹에서 현재 PC 시간표를 확인한 뒤 다시 저장해 주세요.";
                ReportOutcome();
                return;
            }
            // Profiles older than format 3 are rejected while the draft has weekly carryover.
            if (_draft.WeeklyCarryover is not null &&
                remoteSchedule.Profile is { Format: < 3 })
            {
                _scheduleApplication.Record(remoteSchedule.Version, "rejected");
                _syncState = "이월 설정 확인 필요 · 웹 화면을 새로 연 뒤 현재 설정으로 다시 저장해 주세요.";
                ReportOutcome();
                return;
            }
            SettingsDraft upgraded;
            WeeklySchedulePlan upgradedPlan;
            try
            {
                // Versions must lie between 1 and 2^53−1, the largest integer a double holds
                // exactly.
                if (remoteSchedule.Version is < 1 or > 9007199254740991 || remoteSchedule.Profile is null)
                    throw new InvalidDataException("지원하지 않는 웹 시간표입니다.");
                upgraded = remoteSchedule.Profile.Apply(_draft); upgraded.WebAppliedConnection = currentConnectionKey;
                upgraded.WebAppliedVersion = remoteSchedule.Version;
                upgraded.WebAppliedHash = remoteSchedule.Profile.Hash();
                upgradedPlan = WeeklySchedulePlan.Create(upgraded);
                // The save happens before the in-memory draft changes, so a failed save leaves the
                // running schedule untouched.
                _store.Save(upgraded);
            }
            catch (SettingsUpgradePendingException)
            {
                // The store asked to wait for an install or update. The version is not recorded,
                // and RetryDeferredSettingsUpgrade requests syncs on a 30-second cadence.
                _settingsUpgradeDeferred = true;
                _settingsUpgradeRetry ??= new(_clock, TimeSpan.FromSeconds(30));
                _settingsUpgradeRetry.Mark();
                _syncState = "설치·업데이트 완료 대기 · 완료 후 새 사용 시간 설정을 자동으로 다시 확인합니다.";
                return;
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException)
            {
                _scheduleApplication.Record(remoteSchedule.Version, "rejected");
                _syncState = "웹 시간표 적용 실패 · 마지막 저장 일정을 확인해 주세요.";
                Record("server", "server.schedule-rejected");
                ReportOutcome();
                return;
            }
            // The plan key is recomputed so the caches and the simulation see the new settings.
            _draft = upgraded; _plan = upgradedPlan;
            _planKey = SimulationState.Key(JsonSerializer.Serialize(_draft));
            _scheduleApplication.Record(remoteSchedule.Version, "applied");
            RefreshAppliedSchedule(recordApplied: true);
            RequestSynchronization();
        }
    }

    /// <summary>
    /// Marks a refresh pending, runs a non-dispatching Tick, then completes the refresh if control
    /// is healthy. Storage-class errors keep it pending for CompleteScheduleRefreshAfterTick, and
    /// the sync text is restated either way.
    /// </summary>
    private void RefreshAppliedSchedule(bool recordApplied = false)
    {
        _scheduleApplication.DeferRefresh();
        try
        {
            Tick(dispatchShutdown: false);
            CompleteAppliedScheduleRefresh();
            if (recordApplied) Record("server", "server.schedule-applied");
        }
        catch (Exception error) when (error is IOException or InvalidDataException or
            UnauthorizedAccessException or JsonException or ArgumentException)
        {
            _scheduleApplication.DeferRefresh();
        }
        DescribeAppliedSchedule();
    }

    /// <summary>
    /// Completes only with healthy control, no pending boot and no pending carryover storage; the
    /// result tells whether the refresh completed.
    /// </summary>
    private bool CompleteAppliedScheduleRefresh()
    {
        return _scheduleApplication.CompleteRefresh(
            !ControlRecoveryRequired && !BootControlPending &&
            !_usage.CarryStoragePending);
    }

    /// <summary>
    /// The text says applied when the local schedule still hashes to the applied web hash,
    /// otherwise locally changed, with a retry suffix while a refresh is pending.
    /// </summary>
    private void DescribeAppliedSchedule()
    {
        _syncState = WebSchedule.From(_draft).Hash() == _draft.WebAppliedHash
            ? "웹 시간표 적용 완료"
            : "PC에서 시간표 변경됨";
        if (_scheduleApplication.RefreshPending)
            _syncState += ScheduleRefreshPendingSuffix;
    }

    private const string ScheduleRefreshPendingSuffix = " · PC 제어 기록 갱신 재시도 중";

    /// <summary>
    /// After each Tick, a completed refresh removes the retry suffix and requests a sync.
    /// </summary>
    private void CompleteScheduleRefreshAfterTick()
    {
        if (CompleteAppliedScheduleRefresh())
        {
            if (_syncState.EndsWith(ScheduleRefreshPendingSuffix, StringComparison.Ordinal))
                DescribeAppliedSchedule();
            RequestSynchronization();
        }
    }
    /// <summary>
    /// A null error keeps a generic waiting text; otherwise the connector summarizes the error.
    /// </summary>
    public void SynchronizationFailed(Exception? error = null)
    {
        lock (_gate)
            _syncState = error is null ? "서버 연결 대기 · 마지막 로컬 일정 유지"
                : ServerConnector.SyncFailureSummary(error);
    }
    private DateTimeOffset? _syncSuccess;
    private bool _settingsUpgradeDeferred;
    private MonotonicCadence? _settingsUpgradeRetry;
    private long SyncResultVersion => _scheduleApplication.Version;
    private string SyncResult => _scheduleApplication.Result;

    /// <summary>
    /// Label by distance from now: the same local day shows HH:mm, the same year shows month, day
    /// and time, and anything else includes the year.
    /// </summary>
    private string BlockLabel(DateTimeOffset at, DateTimeOffset now)
    {
        var localAt = TimeZoneInfo.ConvertTime(at, _clock.LocalTimeZone).DateTime;
        var localNow = TimeZoneInfo.ConvertTime(now, _clock.LocalTimeZone).Date;
        return localAt.Year == localNow.Year
            ? localAt.ToString(localAt.Date == localNow ? "HH:mm" : "M월 d일 HH:mm")
            : localAt.ToString("yyyy년 M월 d일 HH:mm");
    }

    /// <summary>
    /// Replaces state, message and deadline with a hold. A past deadline is clamped to now, so
    /// remaining seconds never go negative, and next-allowed fields are kept only with
    /// keepAllowance.
    /// </summary>
    private ChildTimeInfo ChildHoldingControlState(
        ChildTimeInfo info, DateTimeOffset now, string state, string message,
        DateTimeOffset? deadline = null, long? hold = null, bool keepAllowance = false)
    {
        if (deadline is not null && deadline.Value < now) deadline = now;
        return info with
        {
            State = state,
            Message = message,
            ControlState = state,
            ControlMessage = message,
            HoldRemainingSeconds = hold,
            NextBlockedAtUtc = deadline,
            NextBlockedLabel = deadline is { } d ? BlockLabel(d, now) : null,
            RemainingContinuousSeconds = deadline is { } remainingAt
                ? Math.Max(0, (long)Math.Ceiling((remainingAt - now).TotalSeconds)) : null,
            NextAllowedAtUtc = keepAllowance ? info.NextAllowedAtUtc : null,
            NextAllowedLabel = keepAllowance ? info.NextAllowedLabel : null
        };
    }

    /// <summary>
    /// Recovery and a pending boot clear today's windows and the day boundary, and add delivery
    /// text when a native request exists. Returns null when neither applies.
    /// </summary>
    private ChildTimeInfo? ChildUnavailableControlState(ChildTimeInfo info, DateTimeOffset now, ShutdownDeliveryState delivery)
    {
        if (ControlRecoveryRequired)
            return ChildHoldingControlState(info, now, "control-recovery",
                delivery != ShutdownDeliveryState.None
                    ? "부팅·종료 제어 기록 확인이 필요해요. " + ShutdownDeliveryPresentation.Message(delivery)
                    : "부팅·종료 제어 기록 확인이 필요해요. 사용 가능한 시간을 확인할 수 없으니 부모님이 PC의 제어 기록을 복구해 주세요.") with
                {
                    TodayWindows = [], NextDayBoundaryAtUtc = null, NextDayBoundaryLabel = null
                };
        if (BootControlPending)
            return ChildHoldingControlState(info, now, "needs-setup",
                    "PC 제어 기록을 확인하고 있어요. 잠시 후 자동으로 다시 시도해요. 계속 기다려도 바뀌지 않으면 부모님께 저장 공간과 파일 잠금 상태를 확인해 달라고 해 주세요." +
                        (delivery == ShutdownDeliveryState.None ? "" : " " + ShutdownDeliveryPresentation.Message(delivery))) with
                {
                    TodayWindows = [], NextDayBoundaryAtUtc = null, NextDayBoundaryLabel = null
                };
        return null;
    }

    private sealed record ControlDeadlineProjection(
        NoticeSnapshot? ScheduledNotice,
        NoticeSnapshot? RemoteNotice,
        DateTimeOffset? ScheduledDeadline,
        DateTimeOffset? RemoteDeadline,
        bool RemoteCalendarWaiting,
        bool EditingGrace,
        DateTimeOffset? StartupHoldUntil,
        bool StartupDispatchUncertain,
        bool RemoteConnectionWaiting)
    {
        /// <summary>
        /// The web deadline comes first when it is present and no later than the scheduled one, so
        /// ties go to the web.
        /// </summary>
        internal bool RemoteFirst => RemoteDeadline is not null &&
            (ScheduledDeadline is null || RemoteDeadline <= ScheduledDeadline);
        internal DateTimeOffset? FirstDeadline => RemoteFirst ? RemoteDeadline : ScheduledDeadline;
    }
}
