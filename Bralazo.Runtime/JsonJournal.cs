/*
 * Reads and writes JSON journal files with size limits and staged writes, and builds
 * RecoverableControlJournal on top of them. Read loads the whole file into memory and returns the
 * caller's fallback for a missing file or directory. Write serializes into a unique temporary file
 * and hands it to AtomicJournalFile.Replace.
 */
using System.Text.Json;
using Galnolio.Platform;
using KidTimeGuard.Win.Storage;

namespace Bralazo.Runtime;

internal static class JsonJournal {
    /// <summary>
    /// Only a missing file or folder yields fallback; oversize, growing or null content throws, so
    /// callers can tell absent from damaged.
    /// </summary>
    internal static T? Read<T>(string file, T? fallback = default, long maximumBytes = 2000000) {
        ServiceLayout.RejectReparsePoints(file);
        try {
            using var input = new FileStream(
                file, FileMode.Open, FileAccess.Read, FileShare.Read);
            var length = input.Length;
            if (length > maximumBytes || length > int.MaxValue)
                throw new InvalidDataException("Journal exceeds its size limit.");
            var bytes = new byte[(int)length];
            input.ReadExactly(bytes);
            // A further byte after the measured length means the file grew during the read, so the
            // bytes are not parsed.
            if (input.ReadByte() != -1)
                throw new IOException("Journal changed while it was being read.");
            // A JSON null deserializes to null and is reported as damage rather than returned.
            return JsonSerializer.Deserialize<T>(bytes) ??
                throw new InvalidDataException("Journal is empty.");
        } catch (FileNotFoundException) {
            return fallback;
        } catch (DirectoryNotFoundException) {
            return fallback;
        }
    }

    internal static void Write<T>(string file, T value) {
        ServiceLayout.RejectReparsePoints(file);
        var staged = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var output = new FileStream(staged, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                JsonSerializer.Serialize(output, value);
                output.Flush(true);
            }
            // The staged file is complete and flushed before Replace sees it; the finally block
            // deletes it only if it still exists afterwards.
            AtomicJournalFile.Replace(staged, file);
        } finally {
            if (File.Exists(staged)) File.Delete(staged);
        }
    }
}

/// A control journal with a `.lastgood` copy written beside it and a `.configured` marker, so a
/// damaged or missing journal recovers its last good state and is never mistaken for a fresh one.
internal static class RecoverableControlJournal {
    /// <summary>
    /// 64 KiB, that is 65536 bytes, tighter than JsonJournal's 2,000,000-byte default.
    /// </summary>
    private const long MaximumBytes = 64 * 1024;

    /// <summary>
    /// Tries the journal, then, with lastGood, the .lastgood copy, setting recovered. Only after
    /// both fail is fallback considered. With lastGood, an existing .configured marker turns that
    /// case into an exception instead of defaults.
    /// </summary>
    internal static T Read<T>(string file, Func<T> fallback, Action<T> validate, out bool recovered,
        bool lastGood = false) where T : class {
        recovered = false;
        if (Valid(file, validate) is { } primary) return primary;
        if (lastGood && Valid(file + ".lastgood", validate) is { } copy) {
            recovered = true;
            return copy;
        }
        ServiceLayout.RejectReparsePoints(file + ".configured");
        if (lastGood && File.Exists(file + ".configured"))
            throw new InvalidDataException("Control journal and its last good copy are unavailable.");
        return fallback();
    }

    /// <summary>
    /// The marker is created first and .lastgood is updated before the journal, so if the final
    /// write fails the copy already holds the new value.
    /// </summary>
    internal static void Write<T>(string file, T value, bool writeLastGood = false) {
        if (writeLastGood) {
            ServiceLayout.RejectReparsePoints(file + ".configured");
            if (!File.Exists(file + ".configured")) JsonJournal.Write(file + ".configured", 1);
            JsonJournal.Write(file + ".lastgood", value);
        }
        JsonJournal.Write(file, value);
    }

    /// <summary>
    /// validate rejects a value by throwing JsonException or InvalidDataException, which become
    /// null like oversized or null content; other exceptions, such as IO errors, propagate.
    /// </summary>
    private static T? Valid<T>(string file, Action<T> validate) where T : class {
        try {
            var value = JsonJournal.Read<T>(file, null, MaximumBytes);
            if (value is not null) validate(value);
            return value;
        } catch (Exception error) when (error is JsonException or InvalidDataException) {
            return null;
        }
    }
}
