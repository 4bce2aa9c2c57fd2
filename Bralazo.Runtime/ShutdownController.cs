/*
 * Keeps a shutdown-control journal and a mirrored consent record on disk, and uses them to drive a
 * scheduled shutdown. Update checks the weekly plan against a trusted clock and publishes Snapshot
 * and Notification. Once the activation deadline has passed, it calls RequestForRemote, which
 * journals the intent before invoking the shutdown action. Journal changes are persisted through
 * Save, which stamps the trusted clock and native-delivery evidence and writes both files before
 * replacing _state. Callers that run under RunAutomaticControl make Save turn storage failures
 * into a deferred write or a recovery state, which TryResumeStorage or RepairForCurrentBoot later
 * clears. Attempts, grace periods and calendar corrections are bound to 64-character boot ids.
 */
using Galnolio.Platform;
using Galnolio.Shared;
using KidTimeGuard.Win.Core.Scheduling;
using KidTimeGuard.Win.Storage;
using System.Text.Json;

namespace Bralazo.Runtime;

public sealed partial class ShutdownController
{
    /// <summary>
    /// Path of the journal itself; the last-good copy and the three consent files are derived from
    /// it by suffix.
    /// </summary>
    private readonly string _file;
    private readonly IShutdownAction _action;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Last committed journal. Save replaces it only after both files are written; RequestForRemote
    /// is the one place that assigns it before saving.
    /// </summary>
    private ShutdownJournal _state;
    /// <summary>
    /// Trusted clock. Failed saves and failed clock operations put back a clone taken beforehand,
    /// so it never runs ahead of the journal.
    /// </summary>
    private TimeIntegrityClock _time;
    /// <summary>
    /// Trusted time of the last persisted observation; Update writes LastObservedUtc again once 30
    /// seconds have passed since it.
    /// </summary>
    private DateTimeOffset _lastCheckpoint;
    /// <summary>
    /// Set when opening hit a retryable storage error; TryResumeStorage then rebuilds the whole
    /// state from disk.
    /// </summary>
    private bool _reloadPending;
    /// <summary>
    /// Nesting counter for automatic callers. While it is above zero, Save turns storage failures
    /// into deferral exceptions instead of rethrowing them.
    /// </summary>
    private int _automaticWrites;
    /// <summary>
    /// Journal and clock of a deferred automatic write. The ??= in DeferAutomaticWrite keeps the
    /// first one until a save succeeds.
    /// </summary>
    private ShutdownJournal? _pendingAutomaticState;
    private TimeIntegrityClock? _pendingAutomaticClock;
    /// <summary>
    /// Boot on which a native request had been recorded when storage recovery began, so intent for
    /// that boot is still reported after RecoveryRequired hides the journal evidence.
    /// </summary>
    private string? _uncertainLiveNativeBoot;
    public const int MaximumAttempts = 3, RetrySeconds = 30;
    internal bool AuthorityReadPending => _reloadPending;
    internal bool StoragePending { get; private set; }
    /// <summary>
    /// Every file the controller reads or writes; retry classification checks errors against this
    /// set.
    /// </summary>
    private string[] StoragePaths => [
        _file,
        _file + ".lastgood",
        _file + ".consent",
        _file + ".consent.approved",
        _file + ".consent.configured"];
    /// <summary>
    /// Recovery constructor that does not rely on the consent record. It scans the last-good copy
    /// first, then the primary journal, and adopts the first valid journal that records a native
    /// request or attempt. Otherwise it keeps a disabled default.
    /// </summary>
    private ShutdownController(string root, TimeProvider clock, IShutdownAction action, bool recovery)
    {
        _clock = clock;
        _action = action;
        _file = Path.Combine(root, "shutdown-control.json");
        RecoveryRequired = recovery;
        // A disabled version-1 journal with outcome "none", zero attempts and no boot binding.
        _state = new(1, false, null, false, "none", null, false, null, null, null, null, false, 0, null, false, null, false, null, null, null, false, null, false);
        foreach (var file in new[] { _file + ".lastgood", _file })
        {
            try
            {
                ServiceLayout.RejectReparsePoints(file);
                // Files larger than 32768 bytes are skipped without being read.
                if (!File.Exists(file) || new FileInfo(file).Length > 32768) continue;
                var loaded = JsonSerializer.Deserialize<ShutdownJournal>(File.ReadAllBytes(file));
                if (loaded is null) continue;
                Validate(loaded);
                if (loaded.NativeRequestIssued || loaded.Attempted)
                {
                    // The adopted journal is disabled and its attempts are set to the maximum, so
                    // the evidence of a request is kept but nothing is dispatched again from it.
                    _state = loaded with { Enabled = false, Attempts = MaximumAttempts };
                    break;
                }
            }
            catch (Exception error) when (ControlRecoveryRead.StorageError(error)) { }
        }
        // No trusted clock record is carried over, so the clock starts without history or warning.
        _time = new(clock, null, false);
        _lastCheckpoint = _time.Now;
        Snapshot = new(false, "control-recovery", null, null);
    }
    /// Loads the journal; a missing or damaged journal restores the parent's consent record instead.
    public ShutdownController(string root, TimeProvider clock, IShutdownAction action)
    {
        _clock = clock;
        _action = action;
        _file = Path.Combine(root, "shutdown-control.json");
        // RestoreConsent is the fallback when the journal cannot be used. The recovered flag is
        // OR-ed in because RestoreConsent may already have set JournalRecovered.
        _state = RecoverableControlJournal.Read(_file, RestoreConsent, Validate, out var recovered, true);
        JournalRecovered |= recovered;
        // Seeds the trusted clock from the clock record and warning saved in the journal.
        _time = new(clock, _state.TrustedClock, _state.TimeWarning);
        _lastCheckpoint = _time.Now;
        Snapshot = new(false, Available ? "off" : "unavailable", null, null);
    }
    /// <summary>
    /// Reads the consent file first as a probe. A retryable error yields a controller with its
    /// reload and storage pending but not in recovery. Any other storage error yields the recovery
    /// constructor with RecoveryRequired set.
    /// </summary>
    internal static ShutdownController OpenForRuntime(string root, TimeProvider clock, IShutdownAction action)
    {
        try
        {
            LastApprovedFile.Read<ShutdownConsent>(Path.Combine(root, "shutdown-control.json.consent"), 32 * 1024, ValidConsent, out _);
            return new(root, clock, action);
        }
        catch (Exception error) when (ControlStorageRetry.IsRetryable(error,
            new[] { "shutdown-control.json", "shutdown-control.json.lastgood", "shutdown-control.json.consent",
                "shutdown-control.json.consent.approved", "shutdown-control.json.consent.configured" }.Select(name => Path.Combine(root, name))))
        { return new(root, clock, action, false) { _reloadPending = true, StoragePending = true }; }
        catch (Exception error) when (ControlRecoveryRead.StorageError(error))
        { return new(root, clock, action, true); }
    }
    /// <summary>
    /// Order matters. The deferred automatic write is replayed first, then a pending reload, then
    /// an optional save of the current state. A retryable error leaves everything pending and
    /// returns false. Any other storage error switches to recovery and returns false.
    /// </summary>
    internal bool TryResumeStorage(out bool restoredAuthority, bool observeBoot = true)
    {
        restoredAuthority = false;
        if (!StoragePending) return true;
        try
        {
            if (_pendingAutomaticState is not null)
            {
                var committedClock = _time;
                try
                {
                    // Save stamps _time into the journal, so the clock captured with the deferred
                    // write is swapped in for the save and put back if the save fails.
                    _time = _pendingAutomaticClock?.Clone() ?? _time;
                    Save(_pendingAutomaticState);
                }
                catch { _time = committedClock; throw; }
                _lastCheckpoint = _time.Now;
            }
            if (_reloadPending)
            {
                var directory = Path.GetDirectoryName(_file)!;
                // Probing consent here makes a still-unavailable consent file fail as a retryable
                // error, before the full constructor can fall back.
                LastApprovedFile.Read<ShutdownConsent>(_file + ".consent", 32 * 1024, ValidConsent, out _);
                // Builds a fresh instance from disk and copies its committed state, clock and
                // published snapshot into this one.
                var reloaded = new ShutdownController(directory, _clock, _action);
                _state = reloaded._state;
                _time = reloaded._time;
                _lastCheckpoint = reloaded._lastCheckpoint;
                Snapshot = reloaded.Snapshot;
                Notification = reloaded.Notification;
                JournalRecovered = reloaded.JournalRecovered;
                restoredAuthority = true;
                _reloadPending = false;
                // The fresh instance never sets StoragePending, so this clears it.
                StoragePending = reloaded.StoragePending;
            }
            // When observeBoot is false, the current state is saved now. Otherwise NewBoot flushes
            // it, because it saves when storage is pending and the boot is unchanged.
            if (StoragePending && !observeBoot) Save(_state);
            return true;
        }
        catch (Exception error) when (ControlStorageRetry.IsRetryable(error, StoragePaths))
        {
            return false;
        }
        catch (Exception error) when (ControlRecoveryRead.StorageError(error))
        {
            EnterStorageRecovery();
            Snapshot = new(false, "control-recovery", null, null);
            Notification = null;
            return false;
        }
    }
    public ShutdownSnapshot Snapshot { get; private set; } = new(false, "off", null, null);
    public bool Available => _action is not null;
    internal bool RecoveryRequired { get; private set; }
    public bool Enabled => _state.Enabled;
    public bool AwaitingFirstPolicy => _state.AwaitingFirstPolicy;
    internal DateTimeOffset? ActivationDeadlineUtc => _state.ActivationDeadline;
    public NoticeSnapshot? Notification { get; private set; }
    public DateTimeOffset TrustedNowUtc => _time.Now;
    public TimeZoneInfo TrustedTimeZone => _time.Zone;
    /// <summary>
    /// Reading this property calls Observe on the clock first.
    /// </summary>
    public bool TimeIntegrityWarning { get { _time.Observe(); return _time.Warning; } }
    /// <summary>
    /// Pending storage or recovery always requires confirmation, whatever the clock says.
    /// </summary>
    public bool ClockNeedsConfirmation => RecoveryRequired || StoragePending || _time.NeedsConfirmation;
    public bool CalendarProvisional => RecoveryRequired || StoragePending || _time.CalendarProvisional;
    public bool LegacyVerificationPending => _time.LegacyVerificationPending;
    /// <summary>
    /// Non-zero only while legacy verification is pending and the recorded grace belongs to the
    /// current boot, clamped to 0–10 seconds. A deadline 4.2 s ahead gives 4.2 s; a past deadline
    /// gives zero.
    /// </summary>
    public TimeSpan LegacyVerificationGraceRemaining => _time.LegacyVerificationPending && _state.LegacyVerificationGraceBootId == _state.BootId && _state.LegacyVerificationGraceUntilUtc is { } deadline
        ? TimeSpan.FromSeconds(Math.Clamp((deadline - _time.Now).TotalSeconds, 0, 10)) : TimeSpan.Zero;
    public CalendarCorrection? PendingCalendarCorrection => _state.PendingCalendarCorrection;
    /// <summary>
    /// True only when the journal and its clock record are both bound to this boot and there is no
    /// recovery, pending storage, unconfirmed clock, provisional calendar, legacy verification or
    /// calendar correction.
    /// </summary>
    internal bool CalendarApprovedForBoot(string bootId) => bootId is not null && !RecoveryRequired && !StoragePending && _state.BootId == bootId &&
        _state.TrustedClock?.BootId == bootId && !_time.NeedsConfirmation && !_time.CalendarProvisional && !_time.LegacyVerificationPending &&
        _state.PendingCalendarCorrection is null;
    public bool JournalRecovered { get; private set; }
    public int RetryAttempts => _state.Attempts;
    public bool NativeRequestAlreadyIssued => _state.NativeRequestIssued || _state.Attempted;
    internal bool NativeRequestRecordedForBoot(string bootId) => bootId is not null && _state.BootId == bootId &&
        NativeRequestAlreadyIssued;
    internal bool ControlBoundToBoot(string bootId) => !StoragePending && _state.BootId == bootId;
    /// <summary>
    /// Simulates a new boot on a clone without touching _time. Returns null if the simulated clock
    /// would need confirmation or if state is pending a reload or in recovery.
    /// </summary>
    internal (Func<DateTimeOffset> Clock, TimeZoneInfo Zone)? PendingUsageClock(string bootId)
    {
        if (_reloadPending || RecoveryRequired || bootId is null) return null;
        var candidate = _time.Clone();
        candidate.NewBoot(bootId);
        return candidate.NeedsConfirmation ? null : (() => candidate.Now, candidate.Zone);
    }
    /// <summary>
    /// Once evidence is bound, only NativeDeliveryBootId counts; unbound journals fall back to
    /// BootId. For example, an unbound journal with BootId X and a recorded request yields true for
    /// X.
    /// </summary>
    private bool DeliveryEvidenceForBoot(string? bootId) => !RecoveryRequired && bootId is not null &&
        (_state.NativeDeliveryEvidenceBound ? _state.NativeDeliveryBootId : _state.NativeDeliveryBootId ?? _state.BootId) == bootId && NativeRequestAlreadyIssued;
    /// <summary>
    /// Also true for the boot remembered when storage recovery began.
    /// </summary>
    internal bool NativeDeliveryIntentForBoot(string bootId) => DeliveryEvidenceForBoot(bootId) || bootId is not null && _uncertainLiveNativeBoot == bootId;
    /// <summary>
    /// Confirmed when the journal says so, when the outcome is "accepted", or when a deferred write
    /// for the same boot carries an accepted and confirmed outcome.
    /// </summary>
    internal bool NativeDeliveryConfirmedForBoot(string bootId) => DeliveryEvidenceForBoot(bootId) &&
        (_state.NativeDeliveryConfirmed || _state.Outcome == "accepted" ||
         _pendingAutomaticState is { Outcome: "accepted", NativeDeliveryConfirmed: true } pending && pending.BootId == bootId);
    /// <summary>
    /// A deferred write for the same boot is newer than the committed journal, so its outcome takes
    /// precedence.
    /// </summary>
    internal string? NativeDeliveryOutcomeForBoot(string bootId)
    {
        if (!DeliveryEvidenceForBoot(bootId)) return null;
        var pending = _pendingAutomaticState;
        return pending is not null && pending.BootId == bootId ? pending.Outcome : _state.Outcome;
    }
    /// <summary>
    /// Applies only to actions that support the setting; the choice is not journaled.
    /// </summary>
    public void ConfigureForce(bool force) { if (_action is IConfigurableShutdownAction action) action.SetForceShutdown(force); }
    /// <summary>
    /// Starts a one-time 10-second grace for the current boot. It does nothing once a grace is
    /// recorded or a native request has been issued.
    /// </summary>
    internal void BeginLegacyVerificationGrace(string bootId)
    {
        if (!Available || !_time.LegacyVerificationPending || bootId is null || _state.BootId != bootId ||
            _state.LegacyVerificationGraceUntilUtc is not null || NativeRequestAlreadyIssued) return;
        Save(_state with { LegacyVerificationGraceUntilUtc = _time.Now.AddSeconds(10),
            LegacyVerificationGraceBootId = bootId });
    }
    /// <summary>
    /// Writes a fresh disabled journal bound to bootId and then clears recovery and pending flags;
    /// if Save throws, the flags stay set. If a request was already issued on this boot, attempts
    /// stay at the maximum and the issued flag is kept.
    /// </summary>
    internal void RepairForCurrentBoot(string bootId)
    {
        var issuedThisBoot = _state.BootId == bootId && NativeRequestAlreadyIssued;
        // Recovery or a changed boot needs the clock rebound to the boot before its record is
        // captured.
        if (RecoveryRequired || _state.BootId != bootId) _time.BindRecoveryBoot(bootId);
        Save(new(1, false, null, false, "none", null, false, _time.Now,
            SimulationState.Key(_time.Zone.ToSerializedString()), bootId, null, false, issuedThisBoot ? MaximumAttempts : 0, null,
            false, bootId, issuedThisBoot, RecoveryRequired ? null : _state.PendingCalendarCorrection,
            null, null, false, null, false));
        RecoveryRequired = false;
        StoragePending = false;
        _reloadPending = false;
        _pendingAutomaticState = null;
        _pendingAutomaticClock = null;
        Snapshot = new(false, Available ? "off" : "unavailable", null, null);
        Notification = null;
    }
    /// <summary>
    /// Grace must be 15, 30, 60 or 300 seconds. Outcome and attempts are reset, while
    /// issued-request evidence, startup grace, calendar correction and legacy grace are kept. The
    /// snapshot is left for the next Update.
    /// </summary>
    public void Enable(int graceSeconds)
    {
        if (!Available) throw new InvalidOperationException("Normal shutdown requires a service action.");
        if (graceSeconds is not (15 or 30 or 60 or 300)) throw new ArgumentOutOfRangeException(nameof(graceSeconds));
        _lastCheckpoint = _time.Now;
        Save(new(1, true, _time.Now.AddSeconds(graceSeconds), false, "none", null, false, _time.Now,
            SimulationState.Key(_time.Zone.ToSerializedString()), _state.BootId, null, false, 0, null,
            false, _state.StartupGraceBootId, _state.NativeRequestIssued || _state.Attempted, _state.PendingCalendarCorrection,
            _state.LegacyVerificationGraceUntilUtc, _state.LegacyVerificationGraceBootId, false, null, false));
    }
    internal void InitializeAwaitingFirstPolicy(int graceSeconds)
    {
        if (!Available) throw new InvalidOperationException("First installation requires a service control journal.");
        if (graceSeconds is not (15 or 30 or 60 or 300)) throw new ArgumentOutOfRangeException(nameof(graceSeconds));
        // Same shape as Enable but with AwaitingFirstPolicy set and no startup grace boot or
        // issued flag. Update then reports awaiting-first-policy and never dispatches.
        Save(new(1, true, _time.Now.AddSeconds(graceSeconds), false, "none", null, false, _time.Now,
            SimulationState.Key(_time.Zone.ToSerializedString()), _state.BootId, null, false, 0, null,
            true, null, false, _state.PendingCalendarCorrection, _state.LegacyVerificationGraceUntilUtc,
            _state.LegacyVerificationGraceBootId, false, null, false));
        Snapshot = new(true, "awaiting-first-policy", null, null);
        Notification = null;
    }
    /// <summary>
    /// Works only from the awaiting state. Enable writes AwaitingFirstPolicy as false and restarts
    /// the deadline from now.
    /// </summary>
    internal bool ActivateFirstPolicy(int graceSeconds)
    {
        if (!_state.Enabled || !_state.AwaitingFirstPolicy) return false;
        Enable(graceSeconds);
        return true;
    }
    public void Disable()
    {
        // The save is skipped when already disabled, but the snapshot is reset either way.
        if (_state.Enabled) Save(_state with { Enabled = false, AwaitingFirstPolicy = false });
        Snapshot = new(false, Available ? "off" : "unavailable", null, null);
        Notification = null;
    }
    public void NewBoot(DateTimeOffset graceUntil, string? bootId = null) => NewBoot(graceUntil, bootId, null);
    /// <summary>
    /// Ignored in recovery, without an action or without a boot id. If any save throws, the boot
    /// change applied to the clock and the checkpoint are rolled back.
    /// </summary>
    public void NewBoot(DateTimeOffset graceUntil, string? bootId, TimeSpan? startupGraceRemaining)
    {
        if (RecoveryRequired) return;
        if (!Available) return;
        if (bootId is null) return;
        var committedClock = _time.Clone();
        var committedCheckpoint = _lastCheckpoint;
        try
        {
            _time.NewBoot(bootId);
            var bootIdentityChanged = _state.BootId != bootId;
            // previousCompatibleBoot means the stored boot id has the 64-character form.
            // startupReference means the caller supplied startup grace that has not yet been
            // applied to this boot.
            bool previousCompatibleBoot = _state.BootId is { Length: 64 }, startupReference = bootId is not null && startupGraceRemaining.HasValue && _state.StartupGraceBootId != bootId;
            // Same boot and no new startup grace: only flush a pending write.
            if (!bootIdentityChanged && !startupReference)
            {
                if (StoragePending) Save(_state);
                return;
            }
            _lastCheckpoint = _time.Now;
            if (!_state.Enabled)
            {
                var disabled = _state with { BootId = bootId ?? _state.BootId, StartupGraceBootId = startupReference ? bootId : _state.StartupGraceBootId };
                // A real change from a known boot clears the attempt history, so a disabled
                // journal starts the new boot clean.
                if (bootIdentityChanged && previousCompatibleBoot)
                {
                    disabled = disabled with { Attempted = false, Outcome = "none", ErrorCode = null, Attempts = 0, LastAttemptUtc = null, NativeRequestIssued = false, NativeDeliveryConfirmed = false };
                }
                Save(disabled);
                return;
            }
            // Uses the exact startup grace if given, otherwise graceUntil minus the raw clock,
            // clamped to 0–300 seconds. For example, graceUntil 90 s ahead of raw now gives a
            // trusted deadline of now+90 s.
            var remainingSeconds = Math.Clamp(startupGraceRemaining is { } exact
                ? exact.TotalSeconds : (graceUntil - _clock.GetUtcNow()).TotalSeconds, 0, 300);
            var deadline = _time.Now.AddSeconds(remainingSeconds);
            // Same boot, or an incompatible old boot id with a request already issued: attempts
            // are kept, and the later of the existing and new deadlines wins. An existing deadline
            // at now+200 s beats a new one at now+90 s.
            if (!bootIdentityChanged || previousCompatibleBoot is false && NativeRequestAlreadyIssued)
            {
                Save(_state with { ActivationDeadline = _state.ActivationDeadline is { } existing && existing > deadline ? _state.ActivationDeadline : deadline,
                    BootId = bootId ?? _state.BootId, StartupGraceBootId = bootId, LastObservedUtc = _time.Now });
                return;
            }
            // Otherwise a fresh enabled journal for the new boot with attempts reset, keeping
            // AwaitingFirstPolicy.
            Save(new(1, true, _time.Now.AddSeconds(remainingSeconds), false, "none", null, false, _time.Now,
                SimulationState.Key(_time.Zone.ToSerializedString()), bootId ?? _state.BootId,
                null, false, 0, null, _state.AwaitingFirstPolicy,
                startupReference || _state.StartupGraceBootId == bootId ? bootId : null, false,
                _state.PendingCalendarCorrection, _state.LegacyVerificationGraceUntilUtc,
                _state.LegacyVerificationGraceBootId, false, null, false));
        }
        catch
        {
            _time = committedClock;
            _lastCheckpoint = committedCheckpoint;
            throw;
        }
    }
    /// <summary>
    /// Refused while a calendar correction is pending. The deadline and last attempt are shifted by
    /// the jump in displayed time, so intervals are kept: displayed 10:00 with deadline 10:02,
    /// acknowledged to 10:30, gives 10:32. A usage checkpoint adds a correction with a new GUID,
    /// both times and the boot id.
    /// </summary>
    public void AcknowledgeClock(UsageJournal? usageCheckpoint = null)
    {
        if (PendingCalendarCorrection is not null)
            throw new InvalidOperationException("Complete the pending calendar correction first.");
        var committedClock = _time.Capture();
        var committedWarning = _time.Warning;
        var displayNow = _time.Now;
        _time.Acknowledge();
        try
        {
            Save(_state with
            {
                ActivationDeadline = _state.ActivationDeadline is { } deadline ? _time.Now.Add(deadline - displayNow) : null,
                LastAttemptUtc = _state.LastAttemptUtc is { } attempt ? _time.Now.Add(attempt - displayNow) : null,
                TimeWarning = false, ClockPaused = false,
                LastObservedUtc = _time.Now,
                ZoneKey = SimulationState.Key(_time.Zone.ToSerializedString()),
                PendingCalendarCorrection = usageCheckpoint is null ? null : new(
                    Guid.NewGuid().ToString("D"), displayNow, _time.Now, usageCheckpoint,
                    _state.BootId)
            });
        }
        catch
        {
            // Rebuilds the clock from the captured record and warning that were in force before
            // Acknowledge.
            _time = new(_clock, committedClock, committedWarning);
            throw;
        }
        _lastCheckpoint = _time.Now;
    }
    /// <summary>
    /// Rejected returns false without saving. VerificationRenewed saves the unchanged journal,
    /// which refreshes the clock record, and returns false. Any other outcome shifts deadlines as
    /// AcknowledgeClock does and returns true.
    /// </summary>
    public bool ConfirmServerTime(DateTimeOffset utc, UsageJournal? usageCheckpoint = null)
    {
        if (PendingCalendarCorrection is not null)
            throw new InvalidOperationException("Complete the pending calendar correction first.");
        var committedClock = _time.Clone();
        var displayNow = _time.Now;
        var outcome = _time.ConfirmServerTime(utc, false);
        if (outcome == ServerTimeConfirmation.Rejected) return false;
        if (outcome == ServerTimeConfirmation.VerificationRenewed)
        {
            try { Save(_state); }
            catch { _time = committedClock; throw; }
            _lastCheckpoint = _time.Now;
            return false;
        }
        try
        {
            Save(_state with
            {
                ActivationDeadline = _state.ActivationDeadline is { } deadline ? _time.Now.Add(deadline - displayNow) : null,
                LastAttemptUtc = _state.LastAttemptUtc is { } attempt ? _time.Now.Add(attempt - displayNow) : null,
                LastObservedUtc = _time.Now,
                ZoneKey = SimulationState.Key(_time.Zone.ToSerializedString()),
                PendingCalendarCorrection = usageCheckpoint is null ? null : new(
                    Guid.NewGuid().ToString("D"), displayNow, _time.Now, usageCheckpoint,
                    _state.BootId)
            });
        }
        catch
        {
            _time = committedClock;
            throw;
        }
        _lastCheckpoint = _time.Now;
        return true;
    }
    /// <summary>
    /// Does not raise _automaticWrites, so Save rethrows and the error is classified here. A
    /// retryable error defers the committed journal with the clock as ConfirmServerTime left it
    /// after rolling back.
    /// </summary>
    internal bool TryConfirmServerTimeAutomatically(DateTimeOffset utc, UsageJournal? usageCheckpoint, out bool changed)
    {
        changed = false;
        if (StoragePending || RecoveryRequired) return false;
        try
        {
            changed = ConfirmServerTime(utc, usageCheckpoint);
            return true;
        }
        catch (Exception error) when (ControlStorageRetry.IsRetryable(error, StoragePaths))
        {
            DeferAutomaticWrite(_state, _time.Clone());
            return false;
        }
        catch (Exception error) when (ControlRecoveryRead.StorageError(error))
        {
            EnterStorageRecovery();
            return false;
        }
    }
    /// <summary>
    /// Returns true only if the action finished without leaving storage pending. Deferral
    /// exceptions are swallowed and others propagate; the finally block keeps the counter balanced
    /// when calls nest.
    /// </summary>
    internal bool RunAutomaticControl(Action action)
    {
        if (StoragePending || RecoveryRequired) return false;
        _automaticWrites++;
        try
        {
            action();
            return !StoragePending;
        }
        catch (AutomaticStorageDeferred) { return false; }
        catch (NativeDispatchDeferredException) { return false; }
        finally { _automaticWrites--; }
    }
    internal ShutdownResult RequestForRemoteAutomatically()
    {
        // Throws instead of returning, so a caller cannot mistake a skipped dispatch for a result
        // from the action.
        if (StoragePending || RecoveryRequired) throw new NativeDispatchDeferredException(null);
        _automaticWrites++;
        try { return RequestForRemote(); }
        finally { _automaticWrites--; }
    }
    public void CompleteCalendarCorrection(string id)
    { if (PendingCalendarCorrection?.Id == id) Save(_state with { PendingCalendarCorrection = null }); }
    public void Update(WeeklySchedulePlan plan, int warningSeconds, bool dispatch)
        => Update(plan, warningSeconds, dispatch, null);
    /// <summary>
    /// Checks run in order: recovery, unavailable or disabled, awaiting first policy. Then journal
    /// upkeep, then the schedule state at trusted now. Only the Blocked path past the activation
    /// deadline can dispatch, and only when dispatch is true.
    /// </summary>
    public void Update(WeeklySchedulePlan plan, int warningSeconds, bool dispatch,
        Func<DateTimeOffset, bool>? blockedAtInstant)
    {
        if (RecoveryRequired) { Snapshot = new(false, "control-recovery", null, null); Notification = null; return; }
        _time.Observe();
        var now = _time.Now;
        if (!Available || !_state.Enabled) { Snapshot = new(false, Available ? "off" : "unavailable", null, null); Notification = null; return; }
        if (_state.AwaitingFirstPolicy) { Snapshot = new(true, "awaiting-first-policy", null, null); Notification = null; return; }
        // Persists when the stored warning differs from the clock's or the clock is paused; Save
        // records the current warning.
        if (_state.TimeWarning != _time.Warning || _state.ClockPaused)
            Save(_state with { ClockPaused = false });
        // Writes LastObservedUtc at most once per 30 seconds of trusted time.
        if (now - _lastCheckpoint >= TimeSpan.FromSeconds(30))
        {
            Save(_state with { LastObservedUtc = now });
            _lastCheckpoint = now;
        }
        var state = plan.StateAt(now, _time.Zone);
        // Any state other than Active or Blocked is shown as needs-schedule.
        if (state is not (ScheduleState.Active or ScheduleState.Blocked))
        {
            Snapshot = new(true, "needs-schedule", null, null);
            Notification = null;
            return;
        }
        if (state == ScheduleState.Active)
        {
            // Back in an active period, the previous attempt is cleared so the next blocked period
            // can dispatch again; NativeRequestIssued is left as it is.
            if (_state.Attempted) Save(_state with { Attempted = false, Outcome = "none", ErrorCode = null,
                LastObservedUtc = now, Attempts = 0, LastAttemptUtc = null });
            var cutoff = UpcomingCutoff(plan, now, _time.Zone, warningSeconds, blockedAtInstant);
            // The warning never shows a cutoff earlier than the activation deadline. A cutoff at
            // 10:00:20 with grace ending at 10:00:45 is shown as 10:00:45.
            if (cutoff is { } requestedCutoff && _state.ActivationDeadline is { } graceEnd && requestedCutoff < graceEnd)
                cutoff = graceEnd;
            Snapshot = new(true, cutoff is null ? "watching" : "warning", cutoff, null);
            // The notification id embeds the round-trip cutoff time, so an unchanged cutoff keeps
            // the same id.
            Notification = cutoff is { } visible ? new(FormattableString.Invariant($"real:{visible:O}"),
                "warning", _time.Display(visible), false, true, false, false) : null;
            return;
        }
        // With no ActivationDeadline this comparison is false, and the code goes on to dispatch.
        if (now < _state.ActivationDeadline)
        {
            Snapshot = new(true, "grace", _state.ActivationDeadline, null);
            Notification = new(FormattableString.Invariant($"real:activation:{_state.ActivationDeadline:O}"),
                "warning", _time.Display(_state.ActivationDeadline.Value), false, true, false, false);
            return;
        }
        // Only an accepted outcome is retried: fewer than 3 attempts and 30 seconds since the last
        // one. Accepted at 10:00:00 with one attempt retries at or after 10:00:30. Failed or
        // requesting outcomes are not retried here.
        var retry = _state.Outcome == "accepted" && _state.Attempts < MaximumAttempts &&
            _state.LastAttemptUtc is { } last && now >= last.AddSeconds(RetrySeconds);
        if ((!_state.Attempted || retry) && dispatch) RequestForRemote();
        // A requesting outcome left over from an earlier attempt is shown as uncertain.
        var displayed = _state.Outcome switch { "accepted" => "requested", "failed" => "failed", "requesting" => "uncertain", _ => "due" };
        Snapshot = new(true, displayed, null, _state.ErrorCode);
        Notification = new(FormattableString.Invariant($"real:result:{_state.ActivationDeadline:O}"),
            displayed, null, false, true, false, false);
    }
    /// <summary>
    /// _state is set to the intent before saving. If the save fails, memory already records the
    /// attempt, and in automatic mode that intent is what gets deferred.
    /// </summary>
    public ShutdownResult RequestForRemote()
    {
        if (_action is null) throw new InvalidOperationException("Shutdown action unavailable.");
        _state = _state with { Attempted = true, Outcome = "requesting", NativeRequestIssued = true, ErrorCode = null,
            LastObservedUtc = _time.Now, Attempts = Math.Min(MaximumAttempts, _state.Attempts + 1), LastAttemptUtc = _time.Now,
            NativeDeliveryBootId = _state.BootId, NativeDeliveryEvidenceBound = true,
            NativeDeliveryConfirmed = NativeDeliveryConfirmedForBoot(_state.BootId) };
        // This intent must survive a crash between the request and
        // a local reboot.
        Save(_state, true);
        // Reached only after the intent save returns; a deferred intent throws first, so the
        // action is not invoked.
        var result = _action.Request();
        try
        {
            // Error code 258 keeps the outcome as requesting, shown as uncertain; other failures
            // become failed. A deferred write of this result is swallowed, so the result still
            // returns and TryResumeStorage persists it later.
            Save(_state with { Outcome = result.Accepted ? "accepted" : result.ErrorCode == 258 ? "requesting" : "failed", ErrorCode = result.ErrorCode,
                LastObservedUtc = _time.Now });
        }
        catch (AutomaticStorageDeferred) { }
        return result;
    }
    public static DateTimeOffset? UpcomingCutoff(WeeklySchedulePlan plan, DateTimeOffset now, TimeZoneInfo zone, int warningSeconds)
        => UpcomingCutoff(plan, now, zone, warningSeconds, null);
    /// <summary>
    /// Truncates now to the whole second and checks each following second up to warningSeconds
    /// ahead, returning the first blocked one. With now 10:00:00.4 and 3 s, it checks :01, :02 and
    /// :03. A zero or negative warning gives null.
    /// </summary>
    internal static DateTimeOffset? UpcomingCutoff(WeeklySchedulePlan plan, DateTimeOffset now, TimeZoneInfo zone,
        int warningSeconds, Func<DateTimeOffset, bool>? blockedAtInstant)
    {
        var firstSecond = new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
        for (var seconds = 1; seconds <= warningSeconds; seconds++)
        {
            var candidate = firstSecond.AddSeconds(seconds);
            if (candidate > now.AddSeconds(warningSeconds)) break;
            if (blockedAtInstant is not null ? blockedAtInstant(candidate)
                : plan.StateAt(candidate, zone) == ScheduleState.Blocked) return candidate;
        }
        return null;
    }
    /// <summary>
    /// The first deferred write is kept until a successful save clears it; later calls only set
    /// StoragePending.
    /// </summary>
    private void DeferAutomaticWrite(ShutdownJournal state, TimeIntegrityClock clock)
    {
        _pendingAutomaticState ??= state;
        _pendingAutomaticClock ??= clock;
        StoragePending = true;
    }
    private void EnterStorageRecovery()
    {
        // Must run before RecoveryRequired is set, because DeliveryEvidenceForBoot reports nothing
        // once recovery is on.
        if (DeliveryEvidenceForBoot(_state.BootId)) _uncertainLiveNativeBoot = _state.BootId;
        RecoveryRequired = true;
        StoragePending = false;
        _reloadPending = false;
        _pendingAutomaticState = null;
        _pendingAutomaticClock = null;
        Snapshot = new(false, "control-recovery", null, null);
        Notification = null;
    }
    /// <summary>
    /// Derives native-delivery evidence, stamps the clock, writes the journal and then the consent
    /// mirror, and only then commits in memory. On failure the clock is restored. In automatic mode
    /// a retryable error defers and any other storage error enters recovery, each throwing a
    /// deferral exception; otherwise the error is rethrown.
    /// </summary>
    private void Save(ShutdownJournal state, bool nativeIntent = false)
    {
        var committedClock = _time.Clone();
        TimeIntegrityClock? committedDeferredClock = null;
        try
        {
            // In recovery there is no delivery boot; bound evidence keeps its own. Otherwise an
            // explicit id is used, or, when the request is on the committed boot, the committed
            // evidence is inherited, falling back to state.BootId.
            var nativeBoot = RecoveryRequired ? null : state.NativeDeliveryEvidenceBound ? state.NativeDeliveryBootId
                : state.NativeDeliveryBootId ?? (state.BootId == _state.BootId && (state.NativeRequestIssued || state.Attempted)
                    ? _state.NativeDeliveryEvidenceBound ? _state.NativeDeliveryBootId : _state.NativeDeliveryBootId ?? state.BootId : null);
            // Confirmation needs a 64-character delivery boot and an issued request. It stays set
            // once confirmed or accepted on the same boot.
            var nativeDeliveryConfirmed = !RecoveryRequired && nativeBoot?.Length == 64 && (state.NativeRequestIssued || state.Attempted) &&
                (state.NativeDeliveryConfirmed || state.Outcome == "accepted" ||
                 state.BootId == _state.BootId && NativeDeliveryConfirmedForBoot(state.BootId));
            state = state with { TrustedClock = _time.Capture(), TimeWarning = _time.Warning, ClockPaused = false, NativeDeliveryConfirmed = nativeDeliveryConfirmed,
                NativeDeliveryBootId = nativeBoot, NativeDeliveryEvidenceBound = true };
            // Clone taken after the capture, so a deferred write carries the clock that matches
            // its stamped record.
            committedDeferredClock = _time.Clone();
            RecoverableControlJournal.Write(_file, state);
            LastApprovedFile.Write(_file + ".consent", new ShutdownConsent(1, state.Enabled, state));
            _state = state;
            StoragePending = false;
            _pendingAutomaticState = null;
            _pendingAutomaticClock = null;
        }
        catch (Exception error)
        {
            _time = committedClock;
            if (_automaticWrites > 0 && ControlStorageRetry.IsRetryable(error, StoragePaths))
            {
                // A native intent defers the committed _state, already holding the intent, with
                // the clock from before the save.
                DeferAutomaticWrite(nativeIntent ? _state : state,
                    nativeIntent ? committedClock : committedDeferredClock ?? committedClock);
                if (nativeIntent) throw new NativeDispatchDeferredException(error);
                throw new AutomaticStorageDeferred(error);
            }
            if (_automaticWrites > 0 && ControlRecoveryRead.StorageError(error))
            {
                EnterStorageRecovery();
                if (nativeIntent) throw new NativeDispatchDeferredException(error);
                throw new AutomaticStorageDeferred(error);
            }
            throw;
        }
    }
    private sealed class AutomaticStorageDeferred(Exception error)
        : Exception("Automatic control storage is temporarily unavailable.", error);
    private ShutdownJournal RestoreConsent()
    {
        // With no consent file of any kind, the disabled default is used; if consent exists but
        // cannot be read, an exception is thrown.
        if (!HasConsent()) return new(1, false, null, false, "none", null, false, null, null, null, null, false, 0, null, false, null, false, null, null, null, false, null, false);
        var consent = ReadConsent() ?? throw new InvalidDataException("Shutdown consent is empty.");
        JournalRecovered = true;
        var now = _clock.GetUtcNow();
        // An embedded journal is returned as stored. Consent without one gives an enabled journal
        // with a 60-second grace, using the raw clock and the local zone.
        if (consent.State is { } consentedState) return consentedState;
        return new(1, consent.Enabled, consent.Enabled ? now.AddSeconds(60) : null,
            false, "none", null, false, now, SimulationState.Key(_clock.LocalTimeZone.ToSerializedString()),
            null, null, false, 0, null, false, null, false, null, null, null, false, null, false);
    }
    private bool HasConsent() => File.Exists(_file + ".consent") ||
        File.Exists(_file + ".consent.approved") || File.Exists(_file + ".consent.configured");
    private ShutdownConsent? ReadConsent() => LastApprovedFile.Read<ShutdownConsent>(_file + ".consent", 32 * 1024, ValidConsent, out _);
    private static bool ValidConsent(ShutdownConsent consent)
    {
        // Version must be 1, and an embedded journal must agree with the consent's Enabled flag
        // and pass Validate.
        if (consent.Version != 1 || consent.State is { } consentedState && consentedState.Enabled != consent.Enabled) return false;
        if (consent.State is not null) try { Validate(consent.State); } catch (InvalidDataException) { return false; }
        return true;
    }
    private sealed record ShutdownConsent(int Version, bool Enabled, ShutdownJournal State = null);
    private static void Validate(ShutdownJournal state)
    {
        // Invariants: a known outcome; Attempted exactly when the outcome is not "none"; a
        // non-negative error code; 0–3 attempts; awaiting only when enabled and unattempted; every
        // boot id 64 characters; confirmed delivery only with an evidence boot and an issued
        // request; legacy grace fields set together; and an enabled journal needing a deadline, an
        // observation and a 24-character zone key.
        if (state.Version != 1 || state.Outcome is not ("none" or "requesting" or "accepted" or "failed") ||
            state.Attempted != (state.Outcome != "none") || state.ErrorCode < 0 is true ||
            state.Attempts is < 0 or > MaximumAttempts || state.AwaitingFirstPolicy && (!state.Enabled || state.Attempted) ||
            state.StartupGraceBootId is { Length: not 64 } || state.BootId is { Length: not 64 } ||
            state.LegacyVerificationGraceBootId is { Length: not 64 } ||
            state.NativeDeliveryBootId is { Length: not 64 } ||
            state.NativeDeliveryConfirmed && ((state.NativeDeliveryEvidenceBound
                ? state.NativeDeliveryBootId
                : state.NativeDeliveryBootId ?? state.BootId) is not { Length: 64 } || !state.NativeRequestIssued && !state.Attempted) ||
            state.LegacyVerificationGraceUntilUtc.HasValue != (state.LegacyVerificationGraceBootId is not null) ||
            state.Enabled && (state.ActivationDeadline is null || state.LastObservedUtc is null || state.ZoneKey?.Length != 24))
            throw new InvalidDataException("Shutdown control state invalid.");
        if (state.TrustedClock is { } clock) TimeIntegrityClock.Validate(clock);
        // A calendar correction needs a non-empty "D"-format GUID, a 64-character boot id when one
        // is present, and a valid usage checkpoint.
        if (state.PendingCalendarCorrection is { } correction &&
            (!Guid.TryParseExact(correction.Id, "D", out var id) || id == Guid.Empty ||
             correction.BootId is { Length: not 64 } || correction.UsageCheckpoint is null ||
             !UsageController.ValidCheckpoint(correction.UsageCheckpoint)))
            throw new InvalidDataException("Calendar correction checkpoint is invalid.");
    }
}
