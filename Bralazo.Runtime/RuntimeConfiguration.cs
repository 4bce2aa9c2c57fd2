using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Galnolio.Shared;
using KidTimeGuard.Win.Core.Scheduling;

namespace Bralazo.Runtime;
/// <summary>
/// Persisted runtime journal. CleanExit records whether the last session ended through
/// MarkCleanExit, DemoDeadline holds a running demo countdown, and LastNotice with PlanKey keeps
/// the last notice computed by Update.
/// </summary>
public sealed record RuntimeJournal(int Version = 1, bool CleanExit = true, DateTimeOffset? DemoDeadline = null,
    NoticeSnapshot? LastNotice = null, string? PlanKey = null);
/// <summary>
/// Keeps the runtime journal in runtime-state.json under the given root. Every change is written
/// through Save before the in-memory copy is replaced. While RecoveryRequired is set, every
/// mutating method does nothing until RepairForRecovery runs.
/// </summary>
public sealed class SimulationState
{
    private readonly string _file;
    public SimulationState(string root) : this(root, isolate: false) { }
    /// <summary>
    /// Only this path sets isolate. Storage errors that ControlRecoveryRead.StorageError accepts
    /// then set RecoveryRequired instead of escaping the constructor. The public constructor lets
    /// them propagate.
    /// </summary>
    internal static SimulationState OpenForRuntime(string root) => new(root, isolate: true);
    internal bool RecoveryRequired { get; private set; }
    /// <summary>
    /// Yields only the journal path. RepairForRecovery passes this list to
    /// LastApprovedFile.PreserveRecoveryOriginals before overwriting it.
    /// </summary>
    internal IEnumerable<string> RecoveryFiles
    {
        get
        {
            yield return _file;
        }
    }

    public NoticeSnapshot Notice => _state.LastNotice ?? new("idle", "idle", null, false, false, false, false);
    private RuntimeJournal _state = new();
    public bool RecoveredFromUncleanExit { get; }

    private SimulationState(string root, bool isolate)
    {
        _file = Path.Combine(root, "runtime-state.json");
        try
        {
            _state = JsonJournal.Read(_file, new RuntimeJournal(), 16384L);
            // A journal with another version is rejected. So is a notice whose phase is not idle,
            // warning or blocked, or whose Id is null or longer than 256 characters.
            if (_state.Version != 1 || (_state.LastNotice is { } notice &&
                (notice.Phase is not ("idle" or "warning" or "blocked") ||
                  notice.Id is null || notice.Id.Length > 256)))
                throw new InvalidDataException("Runtime state invalid.");
            // The previous session's flag is read before being overwritten. The journal is then
            // saved with CleanExit false, so a crash before MarkCleanExit is detected on the next
            // open.
            RecoveredFromUncleanExit = !_state.CleanExit;
            Save(_state with { CleanExit = false });
        }
        catch (Exception exception) when (isolate && ControlRecoveryRead.StorageError(exception))
        {
            RecoveryRequired = true;
            _state = new();
        }
    }
    /// <summary>
    /// The deadline is ten seconds ahead. Update shows a warning until the deadline and blocked for
    /// ten seconds after it, then drops the demo.
    /// </summary>
    public void StartDemo(DateTimeOffset now)
    { if (!RecoveryRequired) Save(_state with { DemoDeadline = now.AddSeconds(10) }); }
    public void CancelDemo()
    { if (!RecoveryRequired) Save(_state with { DemoDeadline = null }); }
    public void MarkCleanExit()
    { if (!RecoveryRequired) Save(_state with { CleanExit = true }); }
    /// <summary>
    /// Copies the original files aside first, then writes a fresh journal that keeps CleanExit
    /// false and clears the recovery flag. It returns early when no recovery is pending.
    /// </summary>
    internal void RepairForRecovery(DateTimeOffset now, bool calendarReady, string bootId)
    {
        if (!RecoveryRequired)
            return;
        KidTimeGuard.Win.Storage.LastApprovedFile.PreserveRecoveryOriginals([.. RecoveryFiles]);
        Save(new(CleanExit: false));
        RecoveryRequired = false;
    }
    public bool Update(ScheduleEvaluation evaluation, DateTimeOffset now, string planKey, TimeZoneInfo zone)
    {
        if (RecoveryRequired)
            return false;
        // The demo takes precedence over the schedule. Example: StartDemo at 12:00:00 gives a
        // deadline of 12:00:10. At 12:00:05 the phase is warning, and at 12:00:15 it is blocked.
        // At 12:00:20 the phase falls through to the schedule, because 12:00:20 is not before
        // 12:00:20.
        var notice = _state.DemoDeadline is { } deadline && now < deadline.AddSeconds(10)
            ? new NoticeSnapshot("demo:" + deadline.ToString("O"), now < deadline ? "warning" : "blocked", deadline, true, false, false, false)
            :
            evaluation.State == ScheduleState.Blocked
            ? new NoticeSnapshot(planKey + ":blocked:" + evaluation.NextChange?.ToString("O"), "blocked", null, false, false, false, false)
            : evaluation.InWarningWindow && evaluation.NextChange is { } warning
            ? new NoticeSnapshot(planKey + ":warning:" + warning.ToString("O"), "warning", ToUtc(warning, zone), false, false, false, false)
            : new NoticeSnapshot("idle", "idle", null, false, false, false, false);
        // The demo deadline is kept only while the same ten-second grace applies. Otherwise it is
        // cleared, so an expired demo is removed from the journal on the next Update.
        var value = _state with
        {
            LastNotice = notice,
            PlanKey = planKey,
            DemoDeadline = _state.DemoDeadline is { } active && now < active.AddSeconds(10) ? active :
            null
        };
        // Record equality means an unchanged journal causes no write. The return value reports
        // only a notice change, even when PlanKey or the demo deadline alone were saved.
        if (value == _state) return false;
        var changed = notice != _state.LastNotice;
        Save(value);
        return changed;
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, cut to the first 24 characters, which is 96 bits of
    /// the hash.
    /// </summary>
    public static string Key(string configuration) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(configuration)))[..24];
    /// <summary>
    /// A local time inside a skipped (spring-forward) gap is moved one hour later, so 02:30 in such
    /// a gap becomes 03:30. The offset is then taken for that adjusted time.
    /// </summary>
    private static DateTimeOffset ToUtc(DateTime local, TimeZoneInfo zone)
    {
        if (zone.IsInvalidTime(local)) local = local.AddHours(1);
        return new DateTimeOffset(local, zone.GetUtcOffset(local)).ToUniversalTime();
    }
    /// <summary>
    /// The file is written before _state is replaced, so a failing write leaves the in-memory
    /// journal as it was.
    /// </summary>
    private void Save(RuntimeJournal value) { JsonJournal.Write(_file, value); _state = value; }
}
/// <summary>
/// Serialized form of TimeIntegrityClock produced by Capture and checked by Validate. Utc is paired
/// with the monotonic Timestamp taken at capture, and Frequency is that counter's tick rate.
/// </summary>
public sealed record TrustedClockAnchor(
    DateTimeOffset Utc,
    long Timestamp,
    long Frequency,
    string Zone,
    string? BootId = null,
    bool NeedsConfirmation = false,
    DateTimeOffset? LastVerifiedUtc = null,
    bool ProvisionalBootCalendar = false,
    int VerificationFormat = 0,
    bool LegacyVerificationPending = false,
    bool LegacyMigrationKnown = false);
/// <summary>
/// Produces a time value as an anchored UTC instant plus monotonic elapsed time since the anchor's
/// timestamp. Observe, NewBoot and ConfirmServerTime compare it with the wall clock and a server
/// time. Warning and NeedsConfirmation report disagreement, and Capture persists the state so the
/// next instance can resume from it.
/// </summary>
internal sealed class TimeIntegrityClock
{
    private readonly TimeProvider _clock;
    /// <summary>
    /// _anchorUtc and _anchorTimestamp always change together; Now is computed from the pair.
    /// </summary>
    private DateTimeOffset _anchorUtc;
    private long _anchorTimestamp;
    private string? _bootId;
    private DateTimeOffset _persistedUtc;
    /// <summary>
    /// Anchor time as loaded at construction; NewBoot uses it as the basis while the boot has not
    /// been verified.
    /// </summary>
    private readonly DateTimeOffset _restartUtc;
    private DateTimeOffset _lastVerifiedUtc;
    private bool _awaitingBootVerification;
    private bool _persistedNeedsConfirmation;
    private bool _provisionalBootCalendar;
    private bool _legacyVerificationPending;
    /// <summary>
    /// Warning as persisted. NewBoot keeps the warning set when the previous session ended with
    /// one.
    /// </summary>
    private bool _savedWarning;
    private bool _zoneLoaded;
    public bool Warning { get; private set; }
    public bool NeedsConfirmation { get; private set; }
    public bool CalendarProvisional => _provisionalBootCalendar;
    public bool LegacyVerificationPending => _legacyVerificationPending;
    public TimeZoneInfo Zone { get; private set; }
    public TimeIntegrityClock(TimeProvider clock) : this(clock, null, false) { }
    /// Resumes from a persisted anchor: within the same boot its monotonic timestamp still runs, after a
    /// restart the anchored time waits for the boot to be verified (NewBoot) before it moves forward again.
    public TimeIntegrityClock(TimeProvider clock, TrustedClockAnchor? anchor, bool warning)
    {
        _clock = clock;
        Zone = clock.LocalTimeZone;
        Warning = _savedWarning = warning;
        if (anchor is null)
        {
            // With no anchor, the current wall clock and zone are trusted as they stand.
            _anchorUtc = _persistedUtc = _restartUtc = _lastVerifiedUtc = clock.GetUtcNow();
            _anchorTimestamp = clock.GetTimestamp();
            return;
        }
        Validate(anchor);
        try { Zone = TimeZoneInfo.FromSerializedString(anchor.Zone); }
        catch (Exception exception) when (exception is ArgumentException or System.Runtime.Serialization.SerializationException)
        {
            throw new InvalidDataException("Trusted clock zone is invalid.", exception);
        }
        _zoneLoaded = true;
        _bootId = anchor.BootId;
        _anchorUtc = _persistedUtc = _restartUtc = anchor.Utc;
        _lastVerifiedUtc = anchor.LastVerifiedUtc ?? anchor.Utc;
        NeedsConfirmation = _persistedNeedsConfirmation = anchor.NeedsConfirmation;
        _provisionalBootCalendar = anchor.ProvisionalBootCalendar;
        // An anchor in format 0 with no migration marker counts as legacy. Capture always writes
        // format 1 with LegacyMigrationKnown set.
        _legacyVerificationPending = anchor.LegacyVerificationPending || anchor.VerificationFormat == 0 && !anchor.LegacyMigrationKnown;
        var current = clock.GetTimestamp();
        // A different tick rate, or a counter below the saved one, means the counter restarted.
        // Time then counts from the saved UTC starting at the current tick.
        _awaitingBootVerification = anchor.Frequency != clock.TimestampFrequency || current < anchor.Timestamp;
        _anchorTimestamp = _awaitingBootVerification ? current : anchor.Timestamp;
    }
    /// <summary>
    /// Rejects a non-positive frequency, a negative timestamp, and a zone string outside 1 to 12000
    /// characters. It also rejects a boot id other than 64 characters, and a format outside 0 to 2.
    /// Times must stay 14 days inside the DateTimeOffset range, and LastVerifiedUtc may lie at most
    /// five seconds after Utc.
    /// </summary>
    public static void Validate(TrustedClockAnchor anchor)
    {
        var value = anchor.Utc.UtcTicks;
        if (anchor.Frequency <= 0 || anchor.Timestamp < 0 || anchor.Zone is not { Length: >=1 and <=12000 } ||
            value < DateTimeOffset.MinValue.UtcTicks + 14 * TimeSpan.TicksPerDay ||
            value > DateTimeOffset.MaxValue.UtcTicks - 14 * TimeSpan.TicksPerDay ||
            anchor.BootId is not null && anchor.BootId.Length != 64 ||
            anchor.LastVerifiedUtc is { } verified && (verified.UtcTicks <
            DateTimeOffset.MinValue.UtcTicks + 14 * TimeSpan.TicksPerDay ||
            verified.UtcTicks > DateTimeOffset.MaxValue.UtcTicks - 14 * TimeSpan.TicksPerDay ||
            verified.UtcTicks - value > 5 * TimeSpan.TicksPerSecond) ||
            anchor.VerificationFormat is < 0 or > 2)
            throw new InvalidDataException("Trusted clock anchor is invalid.");
    }

    public DateTimeOffset Now
    {
        get
        {
            var current = _clock.GetTimestamp();
            // A counter behind the anchor sets Warning and freezes the time at the anchor rather
            // than going backwards.
            if (current < _anchorTimestamp)
            {
                Warning = true;
                return _anchorUtc;
            }
            try { return _anchorUtc + _clock.GetElapsedTime(_anchorTimestamp, current); }
            catch (Exception exception) when (exception is ArgumentOutOfRangeException or OverflowException)
            {
                throw new InvalidDataException("Trusted clock elapsed time is invalid.", exception);
            }
        }
    }
    /// <summary>
    /// Only ever sets Warning: more than five seconds between wall clock and Now, or a changed
    /// local zone. Clearing is left to Acknowledge and ConfirmServerTime.
    /// </summary>
    public void Observe()
    {
        if (Math.Abs((_clock.GetUtcNow() - Now).TotalSeconds) > 5.0 ||
            _clock.LocalTimeZone.ToSerializedString() != Zone.ToSerializedString())
            Warning = true;
    }

    public void NewBoot(string? bootId)
    {
        if (bootId is null) return;
        // Same boot: the running anchor stays valid.
        if (bootId == _bootId)
        {
            _awaitingBootVerification = false;
            return;
        }
        // First boot id seen: it is bound without verification, but the calendar is marked
        // provisional.
        if (_bootId is null)
        {
            _bootId = bootId;
            _awaitingBootVerification = false;
            _provisionalBootCalendar = true;
            _persistedUtc = Now;
            Observe();
            return;
        }
        var basis = _awaitingBootVerification ? _restartUtc : _persistedUtc;
        var current = _clock.GetUtcNow();
        // Example: basis 10:00, wall clock 11:00, last verified two days earlier, same zone, no
        // pending confirmation. The boot is verified and the anchor moves to 11:00. With a wall
        // clock of 09:00 it fails, so the anchor stays 10:00 and NeedsConfirmation and Warning are
        // set.
        var verified = !_persistedNeedsConfirmation && _zoneLoaded &&
            current >= basis.AddSeconds(-5) && current - _lastVerifiedUtc >= TimeSpan.FromSeconds(-5) &&
            current - _lastVerifiedUtc <= TimeSpan.FromDays(30) &&
            _clock.LocalTimeZone.ToSerializedString() == Zone.ToSerializedString();
        // When verified, the anchor is the later of the wall clock and the basis, so a wall clock
        // up to five seconds behind never moves time backwards.
        var anchor = verified ? current > basis ? current : basis : basis;
        _anchorUtc = anchor;
        _anchorTimestamp = _clock.GetTimestamp();
        _bootId = bootId;
        _persistedUtc = _anchorUtc;
        _awaitingBootVerification = false;
        NeedsConfirmation = !verified;
        _provisionalBootCalendar = verified;
        Warning = !verified || _savedWarning;
        Observe();
        _persistedNeedsConfirmation = NeedsConfirmation;
    }
    /// <summary>
    /// Accepts the current wall clock and local zone as trusted and clears every warning and
    /// pending flag.
    /// </summary>
    public void Acknowledge()
    {
        _anchorUtc = _persistedUtc = _clock.GetUtcNow();
        _anchorTimestamp = _clock.GetTimestamp();
        _lastVerifiedUtc = _anchorUtc;
        Zone = _clock.LocalTimeZone;
        _zoneLoaded = true;
        Warning = NeedsConfirmation = _persistedNeedsConfirmation =
            _awaitingBootVerification = _provisionalBootCalendar = _legacyVerificationPending = false;
    }
    /// <summary>
    /// Binds the boot the same way the first-boot branch of NewBoot does, without checking the
    /// current boot id.
    /// </summary>
    internal void BindRecoveryBoot(string bootId)
    {
        _bootId = bootId; _awaitingBootVerification = false; _provisionalBootCalendar = true;
        _persistedUtc = Now; Observe();
    }
    /// <summary>
    /// Shallow copy; the copy shares the TimeProvider but its fields change independently.
    /// </summary>
    internal TimeIntegrityClock Clone() => (TimeIntegrityClock)MemberwiseClone();
    public ServerTimeConfirmation ConfirmServerTime(DateTimeOffset utc, bool approvedAnchor = false)
    {
        // When a confirmation is pending, the anchor is approved, or the calendar is provisional,
        // the server time replaces the anchor outright.
        if (NeedsConfirmation || approvedAnchor || _provisionalBootCalendar)
        {
            _anchorUtc = _persistedUtc = utc; _anchorTimestamp = _clock.GetTimestamp();
            _lastVerifiedUtc = utc; NeedsConfirmation = _persistedNeedsConfirmation = false;
            _awaitingBootVerification = _provisionalBootCalendar = _legacyVerificationPending = false;
            Warning = false; Observe(); return ServerTimeConfirmation.CalendarRebased;
        }
        // Otherwise the server time only renews verification if within five seconds. Example: with
        // Now at 12:00:00, 12:00:03 is accepted and stores 12:00:00 as last verified, while
        // 12:00:07 sets Warning. Observe runs afterwards and may set Warning again.
        var current = Now; var difference = utc - current;
        var accepted = Math.Abs(difference.TotalSeconds) <= 5.0;
        if (!accepted) Warning = true;
        if (accepted) { _lastVerifiedUtc = utc > current ? current : utc; Warning = false; }
        Observe();
        return accepted ? ServerTimeConfirmation.VerificationRenewed : ServerTimeConfirmation.Rejected;
    }

    /// <summary>
    /// Also updates the persisted basis and saved warning, so a later NewBoot in this instance
    /// compares against this capture.
    /// </summary>
    public TrustedClockAnchor Capture()
    {
        _persistedUtc = Now; _persistedNeedsConfirmation = NeedsConfirmation;
        _savedWarning = Warning;
        return new(_persistedUtc, _clock.GetTimestamp(), _clock.TimestampFrequency,
            Zone.ToSerializedString(), _bootId, NeedsConfirmation, _lastVerifiedUtc,
            _provisionalBootCalendar, 1, _legacyVerificationPending, true);
    }
    /// <summary>
    /// Translates a deadline in anchored time to wall-clock time using the time remaining. Example:
    /// Now 12:00, deadline 12:10, wall clock 12:03 gives 12:13.
    /// </summary>
    public DateTimeOffset Display(DateTimeOffset effectiveDeadline) =>
        _clock.GetUtcNow() + (effectiveDeadline - Now);
}
