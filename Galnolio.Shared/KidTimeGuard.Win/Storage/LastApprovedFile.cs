/*
 * Keeps a JSON-serialized value in three files: the primary file, an authoritative `.approved`
 * copy, and a `.configured` marker showing that the installation has been set up. Each write goes
 * to a temporary file and is then moved over the target, and every path is refused if any existing
 * component is a reparse point. `Read` trusts the approved copy and repairs the primary file from
 * it. It upgrades a primary-only layout by creating the marker and the approved copy, and throws
 * rather than returning null when the marker or approved copy is present but unusable. Other
 * helpers keep content-addressed backups of original bytes before recovery or migration.
 */
using System.ComponentModel;
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace KidTimeGuard.Win.Storage;
public static class LastApprovedFile
{
    /// <summary>
    /// 1 MiB (1,048,576 bytes).
    /// </summary>
    public const int MaximumRecoveryBytes = 1024 * 1024;
    /// <summary>
    /// Missing files pass; directories, oversized files and I/O or access errors, including link
    /// rejection (whose exception type derives from `IOException`), give false.
    /// </summary>
    public static bool CanPreserveRecoveryOriginals(IEnumerable<string> paths)
    {
        try
        {
            foreach (var path in paths)
            {
                RejectLinks(path);
                if (Directory.Exists(path) || (File.Exists(path) && new FileInfo(path).Length > MaximumRecoveryBytes)) return false;
            }
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    public static byte[] ReadRecoveryBytes(string path)
    {
        RejectLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The declared length is read exactly, then one more byte is tried: if the file grew
        // during the read, that byte exists and the read is refused.
        var declared = stream.Length;
        if (declared > MaximumRecoveryBytes)
            throw new InvalidDataException("제어 기록이 자동 보존 상한(1MiB)을 초과합니다. 원본을 보존하고 Windows 관리자에게 복구를 요청해 주세요.");
        var bytes = new byte[(int)declared];
        stream.ReadExactly(bytes);
        if (stream.ReadByte() != -1) throw new IOException("보존할 제어 기록이 바뀌었습니다. 현재 상태를 다시 확인해 주세요.");
        return bytes;
    }

    public static void PreserveRecoveryOriginals(params string[] paths)
    {
        foreach (var path in paths)
        {
            RejectLinks(path);
            if (Directory.Exists(path)) throw new IOException("복구할 저장 경로가 폴더입니다. 현재 상태를 보존하고 관리자에게 확인을 요청해 주세요.");
            if (!File.Exists(path)) continue;
            var bytes = ReadRecoveryBytes(path);
            // The name carries the lowercase SHA-256 hex of the content, so the same bytes always
            // map to the same backup, and different bytes never overwrite each other.
            var backup = path + ".recovery-" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() + ".bak";
            RejectLinks(backup);
            // An existing backup is accepted only if it is byte-identical; otherwise the method
            // throws instead of replacing it.
            if (File.Exists(backup))
            {
                if (!Matches(backup, bytes)) throw new InvalidDataException("보존할 제어 기록의 백업을 확인하지 못했습니다.");
                continue;
            }
            WriteBytes(backup, bytes, overwrite: false);
        }
    }

    /// <summary>
    /// Every path and its `.unreadable` target is link-checked before any copy, and earlier
    /// `.unreadable` copies are overwritten.
    /// </summary>
    internal static void BackupForRepair(string path)
    {
        var names = new[] { path, path + ".approved", path + ".configured" };
        foreach (var name in names) { RejectLinks(name); RejectLinks(name + ".unreadable"); }
        foreach (var name in names) if (File.Exists(name)) File.Copy(name, name + ".unreadable", overwrite: true);
    }

    public static T? Read<T>(string path,
        int maximum,
        Func<T, bool> valid,
        out bool recovered) where T : class
        => Read(path, maximum, valid, out recovered, out _);

    public static T? Read<T>(string path,
        int maximum,
        Func<T, bool> valid,
        out bool recovered,
        out byte[]? sourceBytes) where T : class
        => Read(path, maximum, valid, out recovered, out sourceBytes, null);

    public static T? Read<T>(string path,
        int maximum,
        Func<T, bool> valid,
        out bool recovered,
        out byte[]? sourceBytes,
        // Callers may require a stronger invariant from the serialized source
        // without allowing that invariant to conceal bad field values.
        Func<T, int, bool>? validRawLength) where T : class
    {
        recovered = false;
        sourceBytes = null;
        RejectLinks(path);
        RejectLinks(path + ".approved");
        RejectLinks(path + ".configured");

        // The approved copy is read first and decides the result whenever it parses and passes
        // both validators.
        var (approved, approvedBytes) = ReadCore(path + ".approved", maximum, valid, validRawLength);
        if (approved is not null)
        {
            if (!Exists(path + ".configured"))
                WriteBytes(path + ".configured", "1"u8.ToArray());
            T? primary;
            // Read errors on the primary file are tolerated, but link errors still propagate.
            try { primary = ReadCore(path, maximum, valid, validRawLength).Item1; }
            catch (Exception error) when (OptionalMirrorError(error)) { primary = null; }
            // The values are compared after re-serializing both, so different formatting in the
            // primary bytes alone does not count as a mismatch.
            recovered = primary is null || JsonSerializer.Serialize(primary) != JsonSerializer.Serialize(approved);
            if (recovered)
            {
                RejectLinks(path + ".rejected");
                // The stale primary is kept as `.rejected` and rewritten from the approved value;
                // failure here still returns the approved value.
                try { RestorePrimary(path, approved); }
                catch (Exception error) when (OptionalMirrorError(error)) { /* The verified approved copy remains authoritative. */ }
            }
            // The raw bytes of the approved file are returned, not a re-serialization.
            sourceBytes = approvedBytes;
            return approved;
        }

        // With an unusable approved copy or an existing marker, the primary file is never used in
        // place of the approved data.
        if (Exists(path + ".approved") || Exists(path + ".configured"))
        {
            throw new InvalidDataException("부모가 승인한 저장 정보를 복구할 수 없습니다. 기존 제한을 해제하지 않고 복구가 필요합니다.");
        }

        // Only a layout with just the primary file reaches this point; it is adopted as the
        // approved state.
        var (primaryFallback, primaryFallbackBytes) = ReadCore(path, maximum, valid, validRawLength);
        if (primaryFallback is not null)
        {
            RejectLinks(path + ".configured");
            // The marker is written before the approved copy. If the copy fails, a marker created
            // here is removed, leaving the files as they were.
            var needsConfigured = !File.Exists(path + ".configured");
            if (needsConfigured)
                WriteBytes(path + ".configured", "1"u8.ToArray());
            try
            {
                // No pre-existing approved record means this is a legacy configuration; continuity
                // companions must be complete before that fallback becomes authoritative.
                WriteBytes(path + ".approved", primaryFallbackBytes);
            }
            catch
            {
                if (needsConfigured) File.Delete(path + ".configured");
                throw;
            }
            sourceBytes = primaryFallbackBytes;
            return primaryFallback;
        }

        RejectLinks(path + ".configured");
        // Null, meaning a fresh installation, is returned only when none of the three paths exist;
        // a corrupt primary alone throws.
        if (Exists(path) || Exists(path + ".approved") || Exists(path + ".configured"))
            throw new InvalidDataException("부모가 승인한 저장 정보를 복구할 수 없습니다. 기존 제한을 해제하지 않고 복구가 필요합니다.");
        return null;
    }

    // Always create a NoClobber snapshot of the parseable original bytes before
    // schema-2 compatibility can save different bytes. A second unparseable
    // rewrite must never hide the original from schema repair.
    internal static void PreserveMigrationOriginal(string backup, byte[] bytes)
    {
        RejectLinks(backup);
        // A differing backup is never replaced. Instead a hash-named path is used, e.g.
        // `settings.v1.bak` becomes `settings.v1.<sha256>.bak`.
        if (File.Exists(backup) && !Matches(backup, bytes))
        {
            // Preserve forensically distinct older originals. Extension-based
            // selection would replace a schema-1 original with an already
            // migrated later result.
            backup = Path.ChangeExtension(
                backup,
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() + ".bak");
        }
        RejectLinks(backup);
        // Even the hash-named backup must match byte for byte; otherwise saving stops.
        if (File.Exists(backup))
        {
            if (!Matches(backup, bytes))
                throw new InvalidDataException(
                    "이전 설정 원본의 백업 파일을 확인할 수 없어 저장을 중단했습니다. 해당 백업 파일의 상태를 확인해 주세요.");
            return;
        }
        WriteBytes(backup, bytes, overwrite: false);
    }

    private static bool Matches(string path, byte[] bytes)
    {
        // The length check runs first, so a file of a different size is never read in full.
        return new FileInfo(path).Length == bytes.Length
            && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes);
    }

    /// <summary>
    /// Writes in the order marker, approved copy, primary file; a failed approved write removes a
    /// marker created by this call.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        RejectLinks(path);
        RejectLinks(path + ".approved");
        RejectLinks(path + ".configured");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        // Mark the installation before first approval so a crash cannot leave
        // both copies absent and masquerade as a fresh installation.
        var needsConfigured = !File.Exists(path + ".configured");
        if (needsConfigured)
            WriteBytes(path + ".configured", "1"u8.ToArray());
        try { WriteBytes(path + ".approved", bytes); }
        catch { if (needsConfigured) File.Delete(path + ".configured"); throw; }
        try { WriteBytes(path, bytes); }
        // Display-only mirror; continuity and enforceable approval are already
        // durable. Shell, roaming-profile and timestamp restrictions are the
        // realistic failures here. Do not expose that platform-specific error
        // too late after a completed service command.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Copies the current primary file to `.rejected` before overwriting it with the serialized
    /// value.
    /// </summary>
    private static void RestorePrimary<T>(string path, T value)
    {
        if (File.Exists(path))
        {
            var rejected = path + ".rejected";
            RejectLinks(rejected);
            File.Copy(path, rejected, true);
        }
        WriteBytes(path, JsonSerializer.SerializeToUtf8Bytes(value));
    }

    /// <summary>
    /// A directory counts as present, so a folder in place of a file blocks the fresh-installation
    /// result.
    /// </summary>
    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// The temporary name is random and in the same folder, and it is created with `CreateNew` and
    /// write-through. `Flush(true)` pushes the data to disk before the move, and `finally` removes
    /// the temporary file if the move did not happen.
    /// </summary>
    private static void WriteBytes(string path, byte[] bytes, bool overwrite = true)
    {
        RejectLinks(path);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            AtomicJournalFile.Replace(temp, path, overwrite);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Returns true only for sharing or lock `IOException` codes, or an access-denied
    /// `UnauthorizedAccessException`, and only when the target is not a directory and not
    /// read-only. When used as an exception filter, an exception thrown here makes the filter
    /// false, so the original error propagates.
    /// </summary>
    internal static bool RetryableReplace(Exception error, string path)
    {
        // Windows can report a destination briefly held by another process as a
        // sharing or lock violation. Anything else, including directories and
        // read-only files, must not be retried into a destructive copy fallback.
        const int ACCESS_DENIED = unchecked((int)0x80070005);
        const int SHARING_VIOLATION = unchecked((int)0x80070020);
        const int LOCK_VIOLATION = unchecked((int)0x80070021);
        var nativeRace = error is IOException && error.HResult is SHARING_VIOLATION or LOCK_VIOLATION;
        var accessDeniedRace = error is UnauthorizedAccessException && error.HResult == ACCESS_DENIED;
        if (!nativeRace && !accessDeniedRace) return false;
        RejectLinks(path);
        return !Directory.Exists(path)
            && (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReadOnly) == 0);
    }

    /// <summary>
    /// Link rejection is never treated as an optional failure.
    /// </summary>
    private static bool OptionalMirrorError(Exception error)
        => error is IOException or UnauthorizedAccessException
            && error is not StorageLinkException;

    private sealed class StorageLinkException : IOException
    {
        public StorageLinkException()
            : base("저장 경로의 링크는 허용하지 않습니다.")
        {
        }

    }

    /// <summary>
    /// Walks from the full path up to the root, checking only components that exist, so a target
    /// not yet created still passes if its parents are not links.
    /// </summary>
    internal static void RejectLinks(string path)
    {
        var full = Path.GetFullPath(path);
        for (string? current = full; current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new StorageLinkException();
        }
    }




    /// <summary>
    /// Returns (null, null) for a missing, oversized, unparseable or invalid file; other errors,
    /// such as I/O errors, propagate. The second validator receives the raw byte count.
    /// </summary>
    private static (T? Value, byte[]? Bytes) ReadCore<T>(
        string file,
        int maximum,
        Func<T, bool> valid,
        Func<T, int, bool>? validRawLength) where T : class
    {
        RejectLinks(file);
        if (!File.Exists(file)) return (null, null);
        try
        {
            if (new FileInfo(file).Length > maximum) return (null, null);
            var bytes = File.ReadAllBytes(file);
            var value = JsonSerializer.Deserialize<T>(bytes);
            return value is not null && valid(value)
                && (validRawLength?.Invoke(value, bytes.Length) ?? true)
                ? (value, bytes)
                : (null, null);
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or ArgumentException) { return (null, null); }
    }
}

/// Moves a fully written staged file over its target in one step.
public static class AtomicJournalFile
{
    /// <summary>
    /// Makes up to four attempts with 25 ms pauses between them; the error from the fourth attempt,
    /// or any non-retryable error, propagates.
    /// </summary>
    public static void Replace(string staged, string path, bool overwrite = true)
    {
        for (var attempt = 0; ; attempt++)
        {
            try { LastApprovedFile.RejectLinks(path); File.Move(staged, path, overwrite); break; }
            catch (Exception error) when (attempt < 3 && LastApprovedFile.RetryableReplace(error, path))
            {
                // Only transient sharing, lock and access-denied races may
                // retry. Directories and read-only targets fail at once.
                Thread.Sleep(25);
            }
        }
    }
}
