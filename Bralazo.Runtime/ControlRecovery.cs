using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Bralazo.Runtime;

/// Storage exceptions that one owner may attest as absent after cooperative quiesce.
internal static class ControlRecoveryRead
{
    /// <summary>
    /// These exception kinds count as storage failure. Anything else propagates.
    /// </summary>
    internal static bool StorageError(Exception error) => error is IOException or UnauthorizedAccessException
        or System.Text.Json.JsonException or InvalidDataException;

    /// <summary>
    /// Maps a storage failure to the caller's fallback instead of throwing.
    /// </summary>
    internal static T Open<T>(Func<T> read, Func<T> unavailable)
    {
        try { return read(); }
        catch (Exception error) when (StorageError(error)) { return unavailable(); }
    }

    /// A LastApprovedFile journal and its approved and configured companions.
    internal static string[] ApprovedFiles(string file) => [file, file + ".approved", file + ".configured"];
}

/// <summary>
/// Durable flag for a repair in progress, with the named stores it covers.
/// </summary>
internal sealed class ControlRecoveryCoordinator
{
    private readonly string _file;
    private readonly string _instance = Guid.NewGuid().ToString("N");
    private sealed record Journal(int Version = 1, bool Pending = false, string[]? Stores = null);
    private Journal _state = new();
    private bool _unavailable;

    internal ControlRecoveryCoordinator(string root)
    {
        _file = Path.Combine(root, "control-recovery.json");
        // An unreadable journal marks the coordinator unavailable, which Pending reports as
        // pending, so callers still quiesce.
        try
        {
            _state = KidTimeGuard.Win.Storage.LastApprovedFile.Read<Journal>(_file, 4096, s => s.Version == 1
                && (s.Stores == null || s.Stores.All(KnownStore)), out _) ?? new();
        }
        catch (Exception error) when (ControlRecoveryRead.StorageError(error)) { _unavailable = true; }
    }

    /// Closed named-store registry; arbitrary journal values are never materialized as paths.
    private static bool KnownStore(string value) => value is "boot-session" or "event-outbox" or "shutdown-control"
        or "repair-transaction" or "parent-change" or "manual-update" or "runtime-state"
        or "remote-shutdown" or "emergency-pause" or "usage";

    /// A process that restarts mid-repair still quiesces because this orthogonal durable flag exists.
    internal bool Pending => _unavailable || _state.Pending;
    /// <summary>
    /// Sorted, distinct union of current faults, the journaled stores while pending, and the repair
    /// journal itself whenever anything is pending.
    /// </summary>
    internal string[] Stores(IEnumerable<string> faults) => faults.Concat(_state.Pending ? _state.Stores ?? [] : [])
        .Concat(Pending ? ["repair-transaction"] : []).Distinct().Order().ToArray();

    /// Exact bytes of every involved canonical file, so a concurrent temp artifact cannot change the id.
    internal string Id(IEnumerable<string> files, string bootId)
    {
        // The per-instance GUID scopes the id to this coordinator, so the same files give a
        // different id in another instance.
        StringBuilder builder = new StringBuilder(_instance).Append('|').Append(bootId);
        foreach (string file in files.Order(StringComparer.Ordinal))
        {
            builder.Append('|').Append(file);
            try
            {
                Galnolio.Platform.ServiceLayout.RejectReparsePoints(file);
                if (File.Exists(file))
                {
                    FileInfo info = new(file);
                    // Files up to 1 MiB are hashed by content. Larger ones contribute only their
                    // size and timestamps.
                    builder.Append(':').Append(info.Length <= 1048576L
                        ? Convert.ToHexString(SHA256.HashData(KidTimeGuard.Win.Storage.LastApprovedFile.ReadRecoveryBytes(file)))
                        : $"oversized:{info.Length}:{info.LastWriteTimeUtc.Ticks}:{info.CreationTimeUtc.Ticks}");
                }
                else
                    builder.Append(':').Append(Directory.Exists(file) ? "directory" : "missing");
            }
            catch (Exception error) when (ControlRecoveryRead.StorageError(error))
            {
                // A failed read contributes its exception type, so the id still differs from a
                // readable state.
                builder.Append(':').Append(error.GetType().Name);
            }
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }

    internal IEnumerable<string> Files => ControlRecoveryRead.ApprovedFiles(_file);

    internal void Begin(string[] stores)
    {
        // Originals are preserved before the pending flag becomes durable.
        KidTimeGuard.Win.Storage.LastApprovedFile.PreserveRecoveryOriginals(Files.ToArray());
        Journal next = new(1, true, stores);
        KidTimeGuard.Win.Storage.LastApprovedFile.Write(_file, next);
        _state = next;
        _unavailable = false;
    }

    internal void Complete()
    {
        Journal next = new();
        KidTimeGuard.Win.Storage.LastApprovedFile.Write(_file, next);
        _state = next;
        _unavailable = false;
    }
}

internal sealed class NativeDispatchDeferredException(Exception? inner = null)
    : Exception("Native dispatch deferred until the control journal is durable.", inner);

/// Retries only transient mutable-file failures; invalid content and a glimpsed quarantine repair
/// absence, so neither can spin past stop or satisfy a marker.
internal static class ControlStorageRetry
{
    internal static bool IsRetryable(Exception error, IEnumerable<string> paths)
    {
        // Only IO and access errors qualify. A directory at any path or a rejected reparse point
        // makes the error final.
        if (error is not IOException and not UnauthorizedAccessException || error is InvalidDataException) return false;
        try
        {
            foreach (string path in paths)
            {
                Galnolio.Platform.ServiceLayout.RejectReparsePoints(path);
                if (Directory.Exists(path)) return false;
            }
            return true;
        }
        catch (Exception storage) when (ControlRecoveryRead.StorageError(storage)) { return false; }
    }
}

/// Generation fence of a side journal. A parent-approved repair arms a new generation before it
/// resets the journal, so a server command issued for the earlier generation can no longer apply.
internal sealed class AncillaryReplayFence
{
    private readonly string _file;
    private sealed record Journal(int Version = 1, string? Generation = null, bool Pending = false,
        string? NativeUnknownBootId = null);
    private Journal _state = new();

    internal AncillaryReplayFence(string file)
    {
        _file = file;
        // An unreadable fence refuses every command until a save succeeds.
        try
        {
            _state = KidTimeGuard.Win.Storage.LastApprovedFile.Read<Journal>(_file, 4096, s => s.Version == 1
                && (s.Generation is null || Guid.TryParseExact(s.Generation, "D", out _))
                && s.NativeUnknownBootId is null or { Length: 64 }, out _) ?? new();
        }
        catch (Exception error) when (ControlRecoveryRead.StorageError(error)) { RecoveryRequired = true; }
    }

    internal bool RecoveryRequired { get; private set; }
    internal bool ResetPending => _state.Pending;
    internal IEnumerable<string> Files => ControlRecoveryRead.ApprovedFiles(_file);
    internal string Generation => _state.Generation!;

    /// Commands carry the generation the server last saw; none before the first repair.
    internal bool Accepts(string? generation) => !RecoveryRequired && !_state.Pending && generation == _state.Generation;

    /// A reset during this boot leaves whether a native request was issued earlier in it unknown.
    internal bool UnknownNativeForBoot(string? bootId) => bootId is not null && _state.NativeUnknownBootId == bootId;

    /// <summary>
    /// Each arm issues a fresh generation and sets Pending, so Accepts fails until CompleteReset.
    /// </summary>
    internal void Arm(string? bootId = null) => Save(new(1, Guid.NewGuid().ToString("D"), true, bootId));

    internal void CompleteReset() => Save(_state with { Pending = false });

    private void Save(Journal next)
    {
        KidTimeGuard.Win.Storage.LastApprovedFile.Write(_file, next);
        _state = next;
        // A completed write clears an earlier read failure.
        RecoveryRequired = false;
    }
}
