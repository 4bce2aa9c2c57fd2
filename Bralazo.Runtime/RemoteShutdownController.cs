/*
 * Keeps one remote shutdown request in a journal file and moves it through its states. Receive
 * checks a shutdown or cancel command and records a receipt such as waiting, countdown, wrong-boot
 * or auth-required. Tick, run through RunAutomatic, turns waiting into countdown and, at the
 * deadline, calls Dispatch, which saves a "requesting" intent before the native request and then
 * records requested, uncertain or failed. Each state change goes through Save, which stamps the
 * clock capture, time warning and new-boot flag onto the journal. During automatic runs, a
 * retryable write failure parks the journal until TryResumeStorage succeeds. A non-retryable one
 * sets RecoveryRequired, and the state-changing entry points then return early until
 * RepairForRecovery resets the journal.
 */
using Galnolio.Platform;
using Galnolio.Shared;
using KidTimeGuard.Win.Storage;

namespace Bralazo.Runtime;

public sealed partial class RemoteShutdownController
{
    /// <summary>
    /// _file is the journal path, and each sibling file is derived from it by adding a suffix.
    /// </summary>
    private readonly string _file; private readonly TimeProvider _clock;
    private readonly AncillaryReplayFence _fence;
    /// <summary>
    /// _time is replaced in Load, in TryResumeStorage and when SyncTrustedTime fails, so code must
    /// not keep an older instance.
    /// </summary>
    private TimeIntegrityClock _time; private readonly Func<DateTimeOffset>? _trustedNow;
    /// <summary>
    /// Consulted with (boot id, receipt id) only when _emergencyDeadline is null; true means the
    /// deadline moves by the fixed emergency hold.
    /// </summary>
    private readonly Func<string, string, bool>? _emergencyDefers;
    private readonly Func<string, string, DateTimeOffset, DateTimeOffset?>? _emergencyDeadline;
    /// <summary>
    /// Tolerance for deadline checks: a deadline of 20:00:00 counts as missed only once now passes
    /// 20:00:02.
    /// </summary>
    public const int DeadlineJitterSeconds = 2;
    /// <summary>
    /// Set by ObserveBoot when the boot id differs from the boot of the trusted-clock anchor,
    /// cleared by a confirmed SyncTrustedTime, and written into the journal by Save.
    /// </summary>
    private bool _newBootNeedsTime;
    /// <summary>
    /// Set when InvalidateAuthorization changed _state in memory; it stays set until a Save
    /// succeeds, so RetryAuthorizationCancellation keeps trying.
    /// </summary>
    private bool _authorizationCancellationPending;
    /// <summary>
    /// While true, Save turns storage failures into a deferral or recovery instead of letting the
    /// exception escape.
    /// </summary>
    private bool _automaticWrite;
    /// <summary>
    /// Set once the native request has returned, so a deferred Save still updates _state in memory
    /// and the outcome is not lost or the request repeated.
    /// </summary>
    private bool _nativeOutcomeKnown;
    /// <summary>
    /// The journal as it was before the "requesting" intent; if writing the intent fails, this is
    /// what is queued, because the native call never ran.
    /// </summary>
    private RemoteShutdownJournal? _beforeNativeWrite;
    /// <summary>
    /// Journal, clock copy and new-boot flag from a deferred automatic write, replayed together by
    /// TryResumeStorage.
    /// </summary>
    private RemoteShutdownJournal? _pendingAutomaticState;
    private TimeIntegrityClock? _pendingAutomaticClock;
    private bool _pendingAutomaticNewBoot;
    internal bool RecoveryRequired { get; private set; }
    /// <summary>
    /// Every file this controller owns, including the fence files; used to preserve originals and
    /// to decide whether a storage error is retryable.
    /// </summary>
    internal IEnumerable<string> RecoveryFiles
        => new[] { _file, _file + ".lastgood", _file + ".configured", _file + ".schedule" }.Concat(_fence.Files);
    internal string RecoveryGeneration => _fence.Generation;
    internal bool NativeHistoryUncertainForBoot(string bootId)
        => _fence.UnknownNativeForBoot(bootId);
    private static bool DeadlineMissed(DateTimeOffset now, DateTimeOffset deadline)
        => now > deadline.AddSeconds(DeadlineJitterSeconds);
    internal bool StoragePending => _pendingAutomaticState is not null;
    /// <summary>
    /// Empty format-1 journal with no receipt and zero attempts.
    /// </summary>
    private RemoteShutdownJournal _state = new(1, null, null, null, null, null, null, false, 0);
    public RemoteShutdownReceipt? Receipt => _state.Receipt;
    public bool Pending => RemoteShutdownStates.IsPending(Receipt?.State);
    /// <summary>
    /// A receipt that reached "requested" still has work until Attempts hits 3, so setting Attempts
    /// to 3 is how the code stops native retries.
    /// </summary>
    public bool HasWork => Pending || (Receipt?.State == "requested" && _state.Attempts < 3);
    /// <summary>
    /// Requires a 64-character credential and an exact match of both the connection and the
    /// credential stored with the request.
    /// </summary>
    internal bool AuthorizationMatches(string connection, string credential)
        => !RecoveryRequired && credential?.Length == 64
           && connection == _state.Connection && credential == _state.CredentialId;
    /// <summary>
    /// "*" is stored for scheduled commands, which may run on any boot.
    /// </summary>
    public bool IsForBoot(string bootId) => bootId == _state.BootId || _state.BootId == "*";
    public bool NativeRequestIssuedForBoot(string bootId)
        => ControlForBoot(bootId).NativeRequestIssued;
    /// <summary>
    /// An accepted native result seen in this process counts even during recovery; otherwise the
    /// journal's confirmed boot, or an issued boot still in "requested", decides.
    /// </summary>
    internal bool NativeDeliveryConfirmedForBoot(string bootId)
    {
        if (bootId is null) return false;
        if (_observedNativeBootId == bootId && _observedNativeResult?.Accepted == true)
            return true;
        if (RecoveryRequired)
            return false;
        return _state.ConfirmedNativeBootId == bootId
            || (_state.NativeIssuedBootId == bootId && Receipt?.State == "requested");
    }
    /// <summary>
    /// Uses the same mapping as Dispatch: accepted gives requested, error 258 gives uncertain and
    /// anything else gives failed. Without a fresh observation it falls back to the journal, but
    /// only outside recovery.
    /// </summary>
    internal string? NativeDeliveryOutcomeForBoot(string bootId)
    {
        if (bootId is not null
            && _observedNativeBootId == bootId
            && _observedNativeResult is { } observed)
            return observed.Accepted
                ? "requested"
                : observed.ErrorCode == 258
                    ? "uncertain"
                    : "failed";
        if (RecoveryRequired || !NativeRequestIssuedForBoot(bootId))
            return null;
        return Receipt?.State;
    }
    /// <summary>
    /// Applies only to pending scheduled requests; for example, if the clock was anchored on boot A
    /// and the machine now runs boot B, the deadline is held until trusted time is confirmed.
    /// </summary>
    public bool CalendarVerificationRequiredForBoot(string bootId)
        => Pending && _state.BootId == "*" && bootId is not null
           && (_newBootNeedsTime || (_state.TrustedClock?.BootId is { } clockBootId && clockBootId != bootId));
    /// <summary>
    /// The native-issued flag comes from a result seen in this process, or from the journal when it
    /// records a native outcome for this boot.
    /// </summary>
    public RemoteShutdownControlSnapshot ControlForBoot(string bootId)
    {
        var forBoot = bootId is not null && IsForBoot(bootId);
        var nativeIssued = bootId is not null
            && ((_observedNativeBootId == bootId && _observedNativeResult is not null)
                || (!RecoveryRequired && _state.NativeIssuedBootId == bootId
                    && RemoteShutdownStates.IsNativeOutcome(Receipt?.State)));
        return new(
            Pending && forBoot || nativeIssued,
            nativeIssued,
            CalendarVerificationRequiredForBoot(bootId),
            Pending && forBoot);
    }
    /// <summary>
    /// Observe runs first, so the warning reflects the clock at the moment of reading.
    /// </summary>
    public bool TimeIntegrityWarning { get { _time.Observe(); return _time.Warning; } }
    public bool JournalRecovered { get; private set; }
    public int RetryAttempts => _state.Attempts;
    /// <summary>
    /// The public constructors pass isolate false, so storage errors during loading reach the
    /// caller.
    /// </summary>
    public RemoteShutdownController(string root, TimeProvider clock, Func<DateTimeOffset>? trustedNow = null)
        : this(root, clock, trustedNow, null)
    {
    }
    public RemoteShutdownController(string root, TimeProvider clock, Func<DateTimeOffset>? trustedNow,
        Func<string, string, bool>? emergencyDefers)
        : this(root, clock, trustedNow, emergencyDefers, null)
    {
    }
    public RemoteShutdownController(string root, TimeProvider clock, Func<DateTimeOffset>? trustedNow,
        Func<string, string, bool>? emergencyDefers,
        Func<string, string, DateTimeOffset, DateTimeOffset?>? emergencyDeadline)
        : this(root, clock, trustedNow, emergencyDefers, emergencyDeadline, false) { }
    /// <summary>
    /// Runtime instances pass isolate true, so a storage failure during loading puts the controller
    /// into recovery instead of throwing.
    /// </summary>
    internal static RemoteShutdownController OpenForRuntime(string root, TimeProvider clock,
        Func<DateTimeOffset>? trustedNow, Func<string, string, bool>? emergencyDefers,
        Func<string, string, DateTimeOffset, DateTimeOffset?>? emergencyDeadline)
        => new(root, clock, trustedNow, emergencyDefers, emergencyDeadline, true);
    /// <summary>
    /// isolate is kept in _automaticWrite for the duration of Load, so saves made while loading use
    /// the deferral path; the finally clause turns that back off.
    /// </summary>
    private RemoteShutdownController(string root, TimeProvider clock, Func<DateTimeOffset>? trustedNow,
        Func<string, string, bool>? emergencyDefers,
        Func<string, string, DateTimeOffset, DateTimeOffset?>? emergencyDeadline, bool isolate)
    {
        _file = Path.Combine(root, "remote-shutdown.json"); _clock = clock; _trustedNow = trustedNow;
        _emergencyDefers = emergencyDefers;
        _emergencyDeadline = emergencyDeadline;
        _fence = new AncillaryReplayFence(_file + ".recovery-fence");
        _time = new TimeIntegrityClock(clock);
        _automaticWrite = isolate;
        // A deferred save keeps the loaded state in memory and leaves the write queued for
        // TryResumeStorage.
        try { Load(); }
        catch (AutomaticStorageDeferredException) { }
        catch (Exception ex) when (isolate && ControlRecoveryRead.StorageError(ex))
        {
            RecoveryRequired = true;
            // Recovery starts from an empty journal, so nothing from the unreadable files is acted
            // on.
            _state = new RemoteShutdownJournal(1, null, null, null, null, null, null, false, 0);
        }
        finally { _automaticWrite = false; }
    }
    private sealed class AutomaticStorageDeferredException : Exception { }
    private void Load()
    {
        // Loading is refused while the recovery fence needs recovery or has a reset pending.
        if (_fence.RecoveryRequired || _fence.ResetPending)
            throw new InvalidDataException("Remote shutdown recovery fence is unavailable or pending.");
        _state = RecoverableControlJournal.Read(_file,
            () => new RemoteShutdownJournal(1, null, null, null, null, null, null, false, 0), Validate,
            out var recovered, true);
        JournalRecovered = recovered;
        // Journals without an issued boot get one back from their native state: the trusted
        // clock's boot for scheduled requests, otherwise the command's boot.
        if (_state.NativeIssuedBootId is null
            && Receipt?.State is "requesting" or "requested"
                or "uncertain" or "failed")
            _state = _state with
            {
                NativeIssuedBootId = _state.BootId == "*" ? _state.TrustedClock?.BootId : _state.BootId
            };
        _newBootNeedsTime = _state.NewBootNeedsTime;
        // Prefers the stored anchor; otherwise it pairs one trusted reading with the current
        // monotonic timestamp, its frequency and the local zone. Without either source the anchor
        // is null.
        var anchor = _state.TrustedClock
            ?? (_trustedNow is null ? null : new TrustedClockAnchor(_trustedNow(), _clock.GetTimestamp(),
                _clock.TimestampFrequency, _clock.LocalTimeZone.ToSerializedString()));
        _time = new TimeIntegrityClock(_clock, anchor, _state.TimeWarning);
        // A native-stage state with zero attempts means one attempt was made, so Attempts becomes
        // 1 and the attempt time becomes the last observed time.
        if (Receipt is not null && _state.Attempts == 0
            && Receipt.State is "requested" or "requesting"
                or "uncertain" or "failed")
            _state = _state with { Attempts = 1, LastAttemptUtc = _state.LastObservedUtc };
        // "requesting" on load means the process stopped between the intent write and the outcome,
        // so the result is recorded as uncertain.
        if (Receipt?.State == "requesting")
            Finish("uncertain");
        // When Read reports recovered, the normalized state is written back.
        if (recovered) Save(_state);
    }
    /// <summary>
    /// Order matters: originals are preserved before being overwritten, and the fence is armed
    /// before the empty journal is saved and reset only after that save. Attempts 3 ensures nothing
    /// is retried.
    /// </summary>
    internal void RepairForRecovery(DateTimeOffset now, bool calendarReady, string? bootId)
    {
        if (!RecoveryRequired) return;
        LastApprovedFile.PreserveRecoveryOriginals(RecoveryFiles.ToArray());
        _fence.Arm(bootId);
        Save(new RemoteShutdownJournal(1, null, null, null, null, null, null, false, 3));
        _fence.CompleteReset();
        RecoveryRequired = false;
        _pendingAutomaticState = null;
        _pendingAutomaticClock = null;
    }
    /// <summary>
    /// With nothing queued, it reports success unless recovery is required. Otherwise it installs
    /// the queued clock and new-boot flag so Save stamps the values from the failed write, and it
    /// restores the live ones if the write fails again.
    /// </summary>
    internal bool TryResumeStorage()
    {
        if (_pendingAutomaticState is not { } pending) return !RecoveryRequired;
        var previousTime = _time; var previousNewBoot = _newBootNeedsTime;
        _time = _pendingAutomaticClock!.Clone();
        _newBootNeedsTime = _pendingAutomaticNewBoot;
        try
        {
            Save(pending); _pendingAutomaticState = null; _pendingAutomaticClock = null;
            return true;
        }
        catch (Exception ex) when (ControlStorageRetry.IsRetryable(ex, RecoveryFiles))
        {
            _time = previousTime; _newBootNeedsTime = previousNewBoot;
            return false;
        }
        catch (Exception ex) when (ControlRecoveryRead.StorageError(ex))
        {
            _time = previousTime; _newBootNeedsTime = previousNewBoot;
            _pendingAutomaticState = null; _pendingAutomaticClock = null;
            RecoveryRequired = true;
            return false;
        }
    }
    /// <summary>
    /// Returns false without acting while a write is queued or recovery is required. The finally
    /// clause clears the per-run native flags whatever the outcome.
    /// </summary>
    private bool RunAutomatic(Action action)
    {
        if (StoragePending || RecoveryRequired) return false;
        _automaticWrite = true;
        try { action(); return true; }
        catch (AutomaticStorageDeferredException) { return false; }
        finally { _automaticWrite = false; _nativeOutcomeKnown = false; _beforeNativeWrite = null; }
    }
    private void RequireStableStorage()
    {
        if (StoragePending) throw new IOException("Remote control storage is awaiting an automatic retry.");
    }
    /// <summary>
    /// Only scheduled requests get a reservation deadline, and an emergency can extend it by at
    /// most 122 seconds. For a 20:00:00 deadline, an emergency time of 20:01:00 gives 20:01:00,
    /// 20:05:00 is capped to 20:02:02, and 19:59:00 leaves 20:00:00.
    /// </summary>
    private DateTimeOffset? ReservationDeadline(DateTimeOffset now, string? bootId)
    {
        if (_state.ScheduledAt is null || Receipt?.DeadlineUtc is not { } scheduled)
            return null;
        var emergency = _emergencyDeadline is null
        ? _emergencyDefers?.Invoke(bootId, Receipt.Id) == true
            ? scheduled.AddSeconds(EmergencyPauseController.HoldSeconds) : null
        : _emergencyDeadline(bootId, Receipt.Id, now);
        return emergency is { } emergencyNotBefore && emergencyNotBefore > scheduled
            ? emergencyNotBefore > scheduled.AddSeconds(122)
                ? scheduled.AddSeconds(122) : emergencyNotBefore
            : scheduled;
    }
    /// <summary>
    /// Returns true only when it actually finished the request as expired.
    /// </summary>
    private bool ExpireMissedReservation(DateTimeOffset now, string? bootId)
    {
        if (!Pending || ReservationDeadline(now, bootId) is not { } deadline
            || !DeadlineMissed(now, deadline)) return false;
        Finish("expired");
        return true;
    }
    /// <summary>
    /// Accepts only the hyphenated GUID form and rejects the all-zero GUID.
    /// </summary>
    private static bool ValidId(string value)
        => Guid.TryParseExact(value, "D", out var id) && id != Guid.Empty;
    public void Receive(RemoteShutdownCommand command, string connection, string? bootId,
        string? credential, int graceSeconds, bool service)
    {
        RequireStableStorage();
        if (RecoveryRequired) return;
        // The revision range stops at 2^53 − 1. An immediate command may be valid for at most two
        // minutes. A scheduled command must expire exactly at its scheduled time, within 30 days
        // of issue.
        if (command.Revision is < 1 or > 9_007_199_254_740_991 || !ValidId(command.Id)
            || command.Action is not ("shutdown" or "cancel") || command.BootId?.Length != 64
            || command.ParentCredentialId?.Length != 64 || connection.Length != 64
            || command.ExpiresAt <= command.IssuedAt
            || (command.ScheduledAt is { } earliest
                ? earliest <= command.IssuedAt || earliest > command.IssuedAt.AddDays(30)
                    || command.ExpiresAt != earliest
                : command.ExpiresAt - command.IssuedAt > TimeSpan.FromMinutes(2))
            || graceSeconds is not (15 or 30 or 60 or 300))
            throw new InvalidDataException("Invalid remote shutdown command.");
        // Only cancellations bypass the recovery-generation check; other commands from an older
        // generation are dropped silently.
        if (command.Action != "cancel"
            && !_fence.Accepts(command.RecoveryGeneration)) return;
        var sameConnection = _state.Connection == connection;
        // Stale or repeated revisions are ignored only on the same connection; a new connection
        // restarts ordering.
        if (sameConnection && command.Revision <= (Receipt?.Revision ?? 0)) return;
        if (command.Action == "cancel")
        {
            if (credential != command.ParentCredentialId) return;
            if (sameConnection && Pending && Receipt?.Id != command.Id)
                throw new InvalidDataException("Cancellation targets a different request.");
            // A request that already reached the native stage cannot be undone, so only the
            // revision is bumped and Attempts 3 stops further native retries.
            if (sameConnection && Receipt?.Id == command.Id
                && Receipt.State is "requested" or "requesting"
                    or "uncertain" or "failed")
            {
                Save(_state with
                {
                    Receipt = Receipt with { Revision = command.Revision },
                    Attempts = 3
                });
                return;
            }
            // In every other case the journal is replaced by a cancelled receipt for this
            // connection, with no deadline.
            Save(new(1, connection, command.BootId, command.ParentCredentialId, new(
                command.Revision, command.Id, "cancelled", null), _time.Now,
                null, false, 0, null, null));
            return;
        }
        // The same id on the same connection is ignored even when it arrives with a higher
        // revision.
        if (sameConnection && Receipt?.Id == command.Id) return;
        ObserveBoot(bootId); _time.Observe();
        var now = _time.Now;
        // Checks run in order. If service is false the result is unavailable. An immediate command
        // for another boot is wrong-boot. A local clock more than 30 seconds before the issue time
        // is clock-paused; for example, issued at 10:00:00 and now 09:59:20.
        var state = service
            ? bootId is null || (command.ScheduledAt is null && bootId != command.BootId) ? "wrong-boot"
            : credential != command.ParentCredentialId ? "auth-required"
            : now < command.IssuedAt.AddSeconds(-30) ? "clock-paused"
            : now >= command.ExpiresAt ? "expired"
            : command.ScheduledAt > now ? "waiting"
            : "countdown"
            : "unavailable";
        var hasDeadline = state is "waiting" or "countdown";
        // Scheduled commands are stored with boot "*". The deadline is the scheduled time, or now,
        // plus grace; for example, an immediate command at 10:00:05 with 60 seconds of grace gives
        // 10:01:05.
        Save(new(1, connection,
            command.ScheduledAt is null ? command.BootId : "*",
            command.ParentCredentialId,
            new(command.Revision, command.Id, state, hasDeadline
                ? (command.ScheduledAt ?? now).AddSeconds(graceSeconds) : null),
            now, null, false, 0, null, command.ScheduledAt));
        // A waiting request also writes a separate marker with its id and scheduled time.
        if (state == "waiting")
            JsonJournal.Write(_file + ".schedule",
                new ScheduledMarker(command.Id, command.ScheduledAt!.Value));
    }
    /// <summary>
    /// A pending request finishes with the given state; a requested one only has its retries
    /// stopped.
    /// </summary>
    public void Cancel(string state = "cancelled")
    {
        RequireStableStorage();
        if (RecoveryRequired) return;
        if (Pending) Finish(state);
        else if (HasWork) Save(_state with { Attempts = 3 });
    }
    public void ReconcileAuthorization(string? credential)
    {
        if (RecoveryRequired || StoragePending) return;
        // A credential that no longer matches invalidates the request; otherwise any unsaved
        // invalidation is retried.
        if (HasWork && credential != _state.CredentialId) InvalidateAuthorization();
        else RetryAuthorizationCancellation();
    }
    public void InvalidateAuthorization()
    {
        if (RecoveryRequired || StoragePending) return;
        // The change is made in memory first, so it takes effect even if the save below fails.
        if (Pending)
            _state = _state with
            {
                Receipt = Receipt! with { State = "auth-required", ErrorCode = null },
                LastObservedUtc = _time.Now
            };
        else if (HasWork)
            _state = _state with { Attempts = 3 };
        else
        {
            RetryAuthorizationCancellation();
            return;
        }
        _authorizationCancellationPending = true;
        RetryAuthorizationCancellation();
    }
    public void RetryAuthorizationCancellation()
    {
        if (RecoveryRequired || StoragePending || !_authorizationCancellationPending) return;
        // IO and access errors are swallowed; the pending flag stays set, so a later call saves
        // again.
        try { Save(_state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Returns the receipt id when the scheduled deadline falls within the next remainingSeconds
    /// and is not already missed. At 20:00:00 with 120 seconds left, a 20:01:30 deadline returns
    /// the id and a 20:03:00 deadline returns null.
    /// </summary>
    internal string? ReservationCoveredByEmergency(string? bootId, int remainingSeconds)
    {
        if (RecoveryRequired) return null;
        if (remainingSeconds <= 0 || bootId is null || _state.BootId != "*" || !Pending
            || CalendarVerificationRequiredForBoot(bootId)
            || Receipt?.DeadlineUtc is not { } scheduled) return null;
        var now = _time.Now;
        return DeadlineMissed(now, scheduled) || scheduled > now.AddSeconds(remainingSeconds)
            ? null : Receipt.Id;
    }
    public void Tick(string connection, string? bootId, string? credential,
        Func<ShutdownResult> request)
        => Tick(connection, bootId, credential, request, true);
    public void Tick(string connection, string? bootId, string? credential,
        Func<ShutdownResult> request, bool dispatch)
        => RunAutomatic(() => TickCore(connection, bootId, credential, request, dispatch));
    /// Waiting turns into a countdown at the scheduled time; at the deadline the native request is made,
    /// its intent saved first, and an accepted request is retried while this boot keeps running.
    private void TickCore(string? connection, string? bootId, string? credential,
        Func<ShutdownResult>? request, bool dispatch)
    {
        // Order: expire or reject, then promote waiting to countdown, then dispatch once the
        // deadline has passed.
        if (RecoveryRequired || !HasWork || bootId is null) return;
        ObserveBoot(bootId); _time.Observe();
        var now = _time.Now;
        if (!Pending)
        {
            // A requested shutdown whose boot has changed is finished by setting Attempts to 3; on
            // the same boot it is re-sent at most once every 30 seconds.
            if (_state.NativeIssuedBootId != bootId) Save(_state with { Attempts = 3 });
            else if (dispatch && request is not null
                && !(_state.LastAttemptUtc is { } last && now < last.AddSeconds(30)))
                Dispatch(bootId, request, now);
            return;
        }
        // Only immediate requests can land here, because "*" matches every boot.
        if (!IsForBoot(bootId)) { Finish("wrong-boot"); return; }
        if (CalendarVerificationRequiredForBoot(bootId) || ExpireMissedReservation(now, bootId)
            || !AuthorizationMatches(connection!, credential!)) return;
        if (Receipt!.State == "waiting")
        {
            if (now < _state.ScheduledAt) return;
            Save(_state with { Receipt = Receipt with { State = "countdown" }, LastObservedUtc = now });
        }
        // Scheduled requests use the emergency-adjusted reservation deadline, and immediate ones
        // use the receipt deadline.
        if (!dispatch || (ReservationDeadline(now, bootId) ?? Receipt!.DeadlineUtc) is not { } deadline
            || now < deadline) return;
        if (request is null) Finish("unavailable");
        else Dispatch(bootId, request, now);
    }
    /// <summary>
    /// The "requesting" intent is saved before the native call, so a crash in between is read back
    /// as uncertain by Load. Attempts is capped at 3.
    /// </summary>
    private void Dispatch(string bootId, Func<ShutdownResult> request, DateTimeOffset now)
    {
        var before = _state;
        _beforeNativeWrite = before;
        Save(_state with
        {
            Receipt = Receipt! with { State = "requesting", ErrorCode = null }, LastObservedUtc = now,
            Attempts = Math.Min(3, _state.Attempts + 1), LastAttemptUtc = now, NativeIssuedBootId = bootId
        });
        _beforeNativeWrite = null;
        ShutdownResult result;
        try { result = request(); }
        catch (NativeDispatchDeferredException) { Save(before); return; }
        // Set before Finish, so a deferred save still keeps the outcome in _state.
        _nativeOutcomeKnown = true;
        ObserveNativeResult(bootId, result);
        Finish(result.Accepted ? "requested" : result.ErrorCode == 258 ? "uncertain" : "failed", result.ErrorCode);
    }
    private string? _observedNativeBootId;
    private ShutdownResult? _observedNativeResult;
    /// <summary>
    /// An accepted result for a boot is kept; a later failure on that same boot does not replace
    /// it, but a result for another boot does.
    /// </summary>
    private void ObserveNativeResult(string bootId, ShutdownResult result)
    {
        if (_observedNativeBootId != bootId || _observedNativeResult?.Accepted != true)
        {
            _observedNativeBootId = bootId;
            _observedNativeResult = result;
        }
    }
    public NoticeSnapshot? Notice
    {
        get
        {
            // There is no notice unless the receipt's state maps to a notice phase.
            if (Receipt is not { } receipt || RemoteShutdownStates.NoticePhase(receipt.State) is not { } phase) return null;
            return new("remote:" + receipt.Id, phase,
                receipt.DeadlineUtc is { } deadline ? _time.Display(deadline) : null,
                false, true, true, false);
        }
    }
    /// <summary>
    /// Hides the notice when the native outcome belongs to a different boot.
    /// </summary>
    public NoticeSnapshot? NoticeForBoot(string bootId)
        => bootId is not null && IsForBoot(bootId)
            && !(RemoteShutdownStates.IsNativeOutcome(Receipt?.State)
                && _state.NativeIssuedBootId != bootId) ? Notice : null;
    private void ObserveBoot(string? bootId)
    {
        if (bootId is not null && _state.TrustedClock?.BootId is { } currentBoot
            && currentBoot != bootId) _newBootNeedsTime = true;
        _time.NewBoot(bootId);
    }
    /// <summary>
    /// Skips when no confirmation is needed, no new boot is pending and the trusted time is within
    /// 5 seconds of local time. The clock and flag are captured first so a failure can roll them
    /// back.
    /// </summary>
    public void SyncTrustedTime(string? bootId = null)
    {
        RequireStableStorage();
        if (RecoveryRequired) return;
        if (_trustedNow is null) return;
        ObserveBoot(bootId);
        var localBefore = _time.Now;
        var remote = _trustedNow();
        if (!_time.NeedsConfirmation && !_newBootNeedsTime
            && Math.Abs((remote - localBefore).TotalSeconds) <= 5) return;
        var originalTime = _time.Capture(); var originalWarning = _time.Warning; var originalNewBootNeedsTime = _newBootNeedsTime;
        try
        {
            _time.ConfirmServerTime(remote, approvedAnchor: true);
            _newBootNeedsTime = false;
            var confirmedReceipt = Receipt;
            // After a new boot, scheduled deadlines stay absolute; a request already in
            // "requested" has its retries stopped.
            if (originalNewBootNeedsTime && _state.ScheduledAt is not null)
            {
                Save(_state with
                {
                    Receipt = confirmedReceipt,
                    Attempts = confirmedReceipt?.State == "requested"
                        ? 3 : _state.Attempts
                });
                ExpireMissedReservation(remote, bootId);
                return;
            }
            // Otherwise deadlines are shifted by the correction: with local 10:00:00, a deadline
            // of 10:01:00 and trusted 10:00:20, the deadline becomes 10:01:20. LastAttemptUtc is
            // shifted the same way.
            if (confirmedReceipt?.State is "countdown" or "requested"
                && confirmedReceipt.DeadlineUtc is { } deadline)
                confirmedReceipt = confirmedReceipt with { DeadlineUtc = remote.Add(deadline - localBefore) };
            Save(_state with
            {
                Receipt = confirmedReceipt,
                LastAttemptUtc = _state.LastAttemptUtc is { } lastAttempt ? remote.Add(lastAttempt - localBefore) : null
            });
            ExpireMissedReservation(remote, bootId);
        }
        catch
        {
            // Restores the clock and new-boot flag before rethrowing, so a failed sync leaves time
            // as it was.
            _time = new TimeIntegrityClock(_clock, originalTime, originalWarning);
            _newBootNeedsTime = originalNewBootNeedsTime;
            throw;
        }
    }
    internal bool TrySyncTrustedTimeAutomatically(string? bootId = null)
        => RunAutomatic(() => SyncTrustedTime(bootId));
    private void Finish(string state, int? error = null) =>
        Save(_state with { Receipt = Receipt! with { State = state, ErrorCode = error }, LastObservedUtc = _time.Now });
    /// <summary>
    /// Once a boot is confirmed as native-accepted, it is carried into every later save, except
    /// during recovery.
    /// </summary>
    private void Save(RemoteShutdownJournal value)
    {
        var preservedNativeBootId = RecoveryRequired
            ? null
            : (value.Receipt?.State == "requested" ? value.NativeIssuedBootId : null)
                ?? value.ConfirmedNativeBootId
                ?? _state.ConfirmedNativeBootId
                ?? (_state.Receipt?.State == "requested"
                    ? _state.NativeIssuedBootId : null);
        value = value with
        {
            TrustedClock = _time.Capture(), TimeWarning = _time.Warning,
            NewBootNeedsTime = _newBootNeedsTime,
            ConfirmedNativeBootId = preservedNativeBootId
        };
        try { RecoverableControlJournal.Write(_file, value, writeLastGood: true);
            // _state changes only after a successful write, so memory never runs ahead of disk on
            // this path.
            _state = value; _authorizationCancellationPending = false; }
        catch (Exception ex) when (_automaticWrite && ControlRecoveryRead.StorageError(ex))
        {
            if (ControlStorageRetry.IsRetryable(ex, RecoveryFiles))
            {
                // Queues the journal from before the intent if the intent write failed, so a
                // request that was never sent is not recorded.
                _pendingAutomaticState = _beforeNativeWrite ?? value;
                _pendingAutomaticClock = _time.Clone();
                _pendingAutomaticNewBoot = _newBootNeedsTime;
                // Memory takes the new value only when the native outcome is known.
                if (_nativeOutcomeKnown) _state = value;
            }
            else RecoveryRequired = true;
            throw new AutomaticStorageDeferredException();
        }
    }
    private static void Validate(RemoteShutdownJournal state)
    {
        // Attempts must stay within 0 to 3, stored boot ids must be 64 characters, and a waiting
        // or countdown receipt must have a deadline.
        if (state.Format != 1
            || state.Attempts is < 0 or > 3
            || state.NativeIssuedBootId is not null and not { Length: 64 }
            || state.ConfirmedNativeBootId is not null and not { Length: 64 }
            || state.Receipt is { } receipt
               && (!ValidId(receipt.Id) || receipt.Revision is < 1 or > 9_007_199_254_740_991
                   || !RemoteShutdownStates.IsKnown(receipt.State)
                   || state.Connection?.Length != 64
                   || state.BootId?.Length != 64 && state.BootId != "*"
                   || state.CredentialId?.Length != 64
                   || receipt.State is "waiting" or "countdown"
                       && receipt.DeadlineUtc is null))
            throw new InvalidDataException("Remote shutdown journal invalid.");
        if (state.TrustedClock is { } stableAnchor)
            TimeIntegrityClock.Validate(stableAnchor);
    }
    /// <summary>
    /// Content of the ".schedule" marker written for waiting requests.
    /// </summary>
    private sealed record ScheduledMarker(string Id, DateTimeOffset At);
}
