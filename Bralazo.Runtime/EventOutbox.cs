/*
 * Keeps a persisted queue of PcEvent records in event-outbox.json, capped at 5000 entries and 30
 * days, which callers drain in batches of 50 and acknowledge by id. Each change writes the whole
 * list through JsonJournal before replacing the in-memory list. When opened for the runtime, a
 * storage error on load puts the outbox into recovery, where every operation does nothing until
 * RepairForRecovery empties the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Galnolio.Shared;
using KidTimeGuard.Win.Storage;

namespace Bralazo.Runtime;

public sealed class EventOutbox {
    readonly string _file;
    readonly TimeProvider _clock;
    internal bool RecoveryRequired { get; private set; }
    internal IEnumerable<string> RecoveryFiles
        => new[] { _file };
    public int Count
        => _items.Count;

    public EventOutbox(string root, TimeProvider clock)
        : this(root, clock, false) { }

    internal static EventOutbox OpenForRuntime(string root, TimeProvider clock)
        => new(root, clock, true);

    List<PcEvent> _items = [];

    /// <summary>
    /// The public constructor passes isolate as false, so load errors propagate to the caller.
    /// </summary>
    private EventOutbox(string root, TimeProvider clock, bool isolate) {
        _file = Path.Combine(root, "event-outbox.json");
        _clock = clock;
        try { Load(); }
        catch (Exception error) when (isolate && ControlRecoveryRead.StorageError(error)) {
            // Held or fail-closed ownership must not create an authenticated
            // process path.  The request snapshot independently enters
            // recovery if this root still exists.
            RecoveryRequired = true;
            _items = [];
        }
    }

    void Load() {
        _items = JsonJournal.Read(_file, new List<PcEvent>(), 2_000_000L);
        // One bad entry, or more than 5000 entries, rejects the whole file.
        if (_items.Count > 5000 || (_items.Any(e => e == null ||
            !Guid.TryParseExact(e.Id, "D", out _) ||
            e.Name == null || e.Name.Length > 80 ||
            e.Category == null || e.Category.Length > 24))) {
            throw new InvalidDataException("Invalid event outbox.");
        }
        Prune();
    }

    public void Add(string category, string name, string level = "info") {
        if (RecoveryRequired) return;
        // Keeps at most 4999 recent events, so adding one gives at most 5000, the limit that Load
        // accepts.
        var next = _items.Where(e => e.At >= _clock.GetUtcNow().AddDays(-30))
            .TakeLast(4999).ToList();
        next.Add(new PcEvent(Guid.NewGuid().ToString("D"), _clock.GetUtcNow(), category, name, level));
        Save(next);
    }

    public PcEvent[] Batch() {
        if (RecoveryRequired) return [];
        Prune();
        return _items.Take(50).ToArray();
    }

    public void Acknowledge(IEnumerable<string> ids, PcEvent[] sent) {
        if (RecoveryRequired) return;
        // Only ids that were both acknowledged and present in the sent batch are removed, compared
        // ordinally.
        var accepted = ids.Intersect(sent.Select(e => e.Id)).ToHashSet(StringComparer.Ordinal);
        if (accepted.Count == 0) return;
        Save(_items.Where(e => !accepted.Contains(e.Id)).ToList());
    }

    public void Clear() {
        if (!RecoveryRequired) Save([]);
    }

    internal void RepairForRecovery(DateTimeOffset now, bool calendarReady, string? bootId) {
        if (!RecoveryRequired) return;
        LastApprovedFile.PreserveRecoveryOriginals(RecoveryFiles.ToArray());
        // Recovery represents the current condition. After its one-time
        // service diagnostic is accepted, a later storage error must not
        // resend history from the prior generation.
        Save([]);
        RecoveryRequired = false;
    }

    void Prune() {
        var next = _items.Where(e => e.At >= _clock.GetUtcNow().AddDays(-30)).ToList();
        // The file is rewritten only when some events were older than 30 days.
        if (next.Count != _items.Count) Save(next);
    }

    void Save(List<PcEvent> next) {
        // If the write throws, the in-memory list keeps its previous contents.
        JsonJournal.Write(_file, next);
        _items = next;
    }
}
