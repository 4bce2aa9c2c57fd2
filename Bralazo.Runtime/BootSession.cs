/*
 * Keeps a persisted journal of the current boot: its identifier, a grace deadline, a bypass flag,
 * and a first observation with a monotonic timestamp that counts down the startup grace.
 * OpenForRuntime builds an instance and turns storage failures into one of two states. A pending
 * state is retried by TryResumeStorage. A recovery state blocks updates until RepairForCurrentBoot
 * writes a fresh journal. Update and Observe pass boot markers to UpdateCore, which saves only
 * when the boot changes or its first observation arrives, then republishes Snapshot. Apart from
 * the empty default, _state changes only after a successful read or write.
 */
using System.Text.Json;
using Galnolio.Shared;
using Galnolio.Platform;

namespace Bralazo.Runtime;

public sealed class BootSession
{
    private readonly string _file;
    private readonly TimeProvider _clock;
    private BootJournal _state;
    /// <summary>
    /// Set when construction hit a retryable storage error, so the journal must be read again
    /// before any update is trusted.
    /// </summary>
    private bool _reloadPending;
    /// <summary>
    /// Journal that UpdateCore could not save because of a retryable error. TryResumeStorage writes
    /// it and only then publishes its Snapshot, using _pendingKind as the marker kind.
    /// </summary>
    private BootJournal? _pendingObservation;
    private string? _pendingKind;

    /// <summary>
    /// Hidden until a marker has been accepted, so a journal read from disk reports no Id before
    /// the current boot is confirmed.
    /// </summary>
    public string? Id => Snapshot.Known ? _state.Id : null;
    internal bool RecoveryRequired { get; private set; }
    internal bool StoragePending { get; private set; }
    /// <summary>
    /// Every file the journal storage may touch; retry checks match exceptions against these paths.
    /// </summary>
    private string[] StoragePaths => [_file, _file + ".approved", _file + ".configured"];
    public DateTimeOffset? StartupGraceUntilUtc => _state.StartupGraceUntilUtc;
    /// <summary>
    /// Time left in the startup grace, measured on the monotonic clock so that changing the wall
    /// clock cannot stretch it. It is null when no observation is recorded. It is zero when the
    /// grace was consumed, the timestamp is missing, the tick frequency differs from the recorded
    /// one, or the counter went backwards.
    /// </summary>
    internal TimeSpan? StartupGraceOffset
    {
        get
        {
            if (_state.PreparationConsumed)
                return TimeSpan.Zero;
            if (_state.FirstObservedUtc is not { } firstObserved || _state.StartupGraceUntilUtc is not { } deadline)
                return null;
            var current = _clock.GetTimestamp();
            if (_state.ObservedTimestamp is not { } timestampStart ||
                _state.TimestampFrequency != _clock.TimestampFrequency ||
                current < timestampStart)
                return TimeSpan.Zero;
            var monotonicElapsed = _clock.GetElapsedTime(timestampStart, current);
            // Example: first observed at 10:00:00 with a deadline of 10:01:00 and 20 s of
            // monotonic time elapsed gives 60 - 20 = 40 s. Past the deadline the value turns
            // negative.
            return deadline - firstObserved - monotonicElapsed;
        }
    }
    public TimeSpan? StartupGraceRemaining
    {
        get
        {
            if (StartupGraceOffset is not { } remaining)
                return null;
            // Clamped to 0..300 s, so a negative offset shows as zero and no value exceeds the
            // longest allowed grace.
            return TimeSpan.FromSeconds(Math.Clamp(remaining.TotalSeconds, 0, 300));
        }
    }

    public BootSession(string root) : this(root, TimeProvider.System) { }
    public BootSnapshot Snapshot { get; private set; } = new(false, false, null, null);
    public BootSession(string root, TimeProvider clock)
    {
        _clock = clock;
        _file = Path.Combine(root, "boot-session.json");
        // The empty version-1 journal stands in when Read returns null, and anything that still
        // fails Valid throws.
        _state = KidTimeGuard.Win.Storage.LastApprovedFile.Read<BootJournal>(_file, 4096, Valid, out _)
            ?? new(1, null, null, false, null, null, null, null, false);
        if (!Valid(_state)) throw new InvalidDataException("Boot session invalid.");
    }
    /// <summary>
    /// Starts from the empty journal without touching storage; only OpenForRuntime uses it, after a
    /// failed read.
    /// </summary>
    private BootSession(string root, TimeProvider clock, bool recovery)
    {
        _file = Path.Combine(root, "boot-session.json");
        _clock = clock;
        _state = new(1, null, null, false, null, null, null, null, false);
        RecoveryRequired = recovery;
    }
    /// <summary>
    /// A retryable storage error yields a pending session that rereads the journal on the next
    /// TryResumeStorage. Any other storage error yields a session that requires recovery. Every
    /// other exception propagates.
    /// </summary>
    internal static BootSession OpenForRuntime(string root, TimeProvider clock)
    {
        try
        {
            return new BootSession(root, clock);
        }
        catch (Exception e) when (ControlStorageRetry.IsRetryable(e,
            new[] { "boot-session.json", "boot-session.json.approved", "boot-session.json.configured" }
                .Select(name => Path.Combine(root, name))))
        {
            return new BootSession(root, clock, false)
            {
                StoragePending = true,
                _reloadPending = true
            };
        }
        catch (Exception e) when (ControlRecoveryRead.StorageError(e))
        {
            return new BootSession(root, clock, true);
        }
    }
    /// <summary>
    /// Returns true when nothing is pending or the pending work finished. On a retryable error it
    /// returns false and stays pending; on another storage error it switches to recovery. The
    /// reload runs before the stashed save, so the stashed journal overwrites what was read.
    /// </summary>
    internal bool TryResumeStorage()
    {
        if (!StoragePending) return true;
        try
        {
            if (_reloadPending)
            {
                _state = KidTimeGuard.Win.Storage.LastApprovedFile.Read<BootJournal>(
                    _file, 4096, Valid, out _)
                    ?? new(1, null, null, false, null, null, null, null, false);
                _reloadPending = false;
            }
            if (_pendingObservation is { } pending)
            {
                Save(pending);
                _pendingObservation = null;
                Snapshot = new(true, _state.Bypassed, _state.GraceUntilUtc, _pendingKind);
            }
            StoragePending = false;
            return true;
        }
        catch (Exception e) when (ControlStorageRetry.IsRetryable(e, StoragePaths))
        {
            return false;
        }
        catch (Exception e) when (ControlRecoveryRead.StorageError(e))
        {
            StoragePending = false;
            RecoveryRequired = true;
            return false;
        }
    }
    /// <summary>
    /// Writes a fresh journal for the marker with a 15 s startup grace from now, the shortest span
    /// Valid accepts. It then clears every pending and recovery flag; if Save throws, none of those
    /// flags change.
    /// </summary>
    internal void RepairForCurrentBoot(BootMarker marker)
    {
        if (marker.Id.Length != 64) throw new InvalidDataException("Boot marker invalid.");
        var observed = _clock.GetUtcNow();
        Save(new(1, marker.Id,
            observed.AddSeconds(15),
            false,
            observed,
            observed.AddSeconds(15),
            _clock.GetTimestamp(),
            _clock.TimestampFrequency,
            true));
        RecoveryRequired = false;
        StoragePending = false;
        _reloadPending = false;
        _pendingObservation = null;
        _pendingKind = null;
        Snapshot = new(true, false, observed, marker.Kind);
    }

    public bool Update(BootMarker marker, int graceSeconds)
        => UpdateCore(marker, graceSeconds, null, 0);

    public bool Update(BootMarker marker, int graceSeconds, DateTimeOffset observedUtc, int minimumStartupSeconds = 0)
        => UpdateCore(marker, graceSeconds, observedUtc, minimumStartupSeconds);

    internal bool Observe(BootMarker marker, int graceSeconds, DateTimeOffset observedUtc,
        int minimumStartupSeconds, long observedTimestamp)
        => UpdateCore(marker, graceSeconds, observedUtc, minimumStartupSeconds, observedTimestamp);

    /// <summary>
    /// Returns false while recovery is required, when a needed reload cannot finish, or for a null
    /// marker. It throws for an Id that is not 64 characters, a grace other than 15, 30, 60 or 300
    /// s, or a minimum startup other than 0 or 120 s. The result reports only whether the boot Id
    /// changed, so a first observation on the same boot is saved but returns false.
    /// </summary>
    private bool UpdateCore(BootMarker marker, int graceSeconds, DateTimeOffset? observedUtc,
        int minimumStartupSeconds, long? observedTimestamp = null)
    {
        if (RecoveryRequired) return false;
        if (_reloadPending && !TryResumeStorage()) return false;
        if (marker is null) return false;
        if (marker.Id.Length != 64 ||
            graceSeconds is not (15 or 30 or 60 or 300) ||
            minimumStartupSeconds is not (0 or 120))
            throw new InvalidDataException("Boot marker invalid.");
        var changed = marker.Id != _state.Id;
        // A new boot Id starts a fresh journal. The grace counts from the marker's start time, and
        // the bypass and observation fields are reset.
        var next = changed
            ? new BootJournal(1, marker.Id,
                marker.StartedAtUtc.AddSeconds(graceSeconds), false, null, null, null, null, false)
            : _state;
        // Only the first observation of a boot is recorded; later observedUtc values leave the
        // journal unchanged.
        var observationAdded = observedUtc is not null && next.FirstObservedUtc is null;
        if (observedUtc is { } observed && observationAdded)
        {
            // Example: a grace of 60 with a minimum of 120, observed at 08:00:00, gives a startup
            // grace until 08:02:00. GraceUntilUtc keeps an existing deadline only if that deadline
            // is later.
            var startupGrace = observed.AddSeconds(Math.Max(graceSeconds, minimumStartupSeconds));
            next = next with
            {
                FirstObservedUtc = observed,
                StartupGraceUntilUtc = startupGrace,
                ObservedTimestamp = observedTimestamp ?? _clock.GetTimestamp(),
                TimestampFrequency = _clock.TimestampFrequency,
                GraceUntilUtc = next.GraceUntilUtc is { } existing && existing > startupGrace
                    ? next.GraceUntilUtc
                    : startupGrace
            };
        }
        // Nothing is written when neither the boot nor its observation changed. A retryable save
        // failure stashes the journal for TryResumeStorage and leaves Snapshot and _state as they
        // were. Other failures propagate.
        if (changed || observationAdded)
            try
            {
                Save(next);
            }
            catch (Exception e) when (ControlStorageRetry.IsRetryable(e, StoragePaths))
            {
                _pendingObservation = next;
                _pendingKind = marker.Kind;
                StoragePending = true;
                return false;
            }
        // _state is now either the journal just saved or the unchanged one, so Bypassed and the
        // grace match what was stored.
        Snapshot = new(true, _state.Bypassed, _state.GraceUntilUtc, marker.Kind);
        return changed;
    }
    /// <summary>
    /// Accepts version 1 only, and an Id only when it has 64 characters and a grace deadline. If
    /// either observation time is present, it also requires an Id and both times. Their gap must be
    /// one of the spans the update paths produce: 15, 30, 60, 120 or 300 s. The grace deadline must
    /// not fall before the startup grace, and the timestamp and frequency must be both absent or
    /// both in range.
    /// </summary>
    private static bool Valid(BootJournal state)
    {
        if (state.Version != 1 ||
            state.Id is not null && (state.Id.Length != 64 || state.GraceUntilUtc is null))
            return false;
        if (state.FirstObservedUtc is null && state.StartupGraceUntilUtc is null)
            return true;
        var timestampValid = state.ObservedTimestamp is null && state.TimestampFrequency is null
            || state.ObservedTimestamp is >= 0 && state.TimestampFrequency is > 0;
        return state.Id is not null
            && state.FirstObservedUtc is { } first
            && state.StartupGraceUntilUtc is { } start
            && (start - first).TotalSeconds is 15d or 30d or 60d or 120d or 300d
            && state.GraceUntilUtc >= start
            && timestampValid;
    }

    /// <summary>
    /// Requires a confirmed boot; Snapshot changes only after the write succeeds.
    /// </summary>
    public void SetBypass(bool value)
    {
        if (!Snapshot.Known) throw new InvalidOperationException("부팅 정보를 확인할 수 없습니다.");
        Save(_state with { Bypassed = value });
        Snapshot = Snapshot with { Bypassed = value };
    }
    private void Save(BootJournal value)
    {
        var temp = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            KidTimeGuard.Win.Storage.LastApprovedFile.Write(_file, value);
            // Assigned only after the write returns, so a failed write leaves the in-memory
            // journal as it was.
            _state = value;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
