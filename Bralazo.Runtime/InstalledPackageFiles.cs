/*
 * Writes a new package folder and later removes one, using package-manifest.json, a map from
 * relative file name to SHA-256, as the record of which files the package owns. Write needs an
 * existing, empty folder under an owned parent. It commits the manifest first, then creates each
 * payload file, reporting progress through the optional checkpoint callback. Remove reads the
 * manifest back and checks its shape. It hands removeFile only files whose name, size limit and
 * hash match, and passes directories it can't delete now to scheduleDirectory. Anything it can't
 * account for stays in place and sets the second result flag.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Galnolio.Platform;

namespace Bralazo.Runtime;

public static class InstalledPackageFiles {
    /// <summary>
    /// protect is called on each file only after it is fully written and flushed, and checkpoint
    /// after each step. Cancellation is checked before the manifest and before each file, never in
    /// the middle of one.
    /// </summary>
    public static void Write(
        string package,
        IReadOnlyDictionary<string, byte[]> payload,
        Action<string>? protect = null,
        Action<string>? checkpoint = null,
        CancellationToken cancellation = default
    ) {
        package = Path.GetFullPath(package);
        // Ownership is judged against the package's own parent folder.
        var owned = PackageRetention.IsOwnedPackage(
            Path.GetDirectoryName(package),
            package);
        // Equal counts plus every listed name being a key means the payload holds exactly the
        // expected files, none missing and none extra.
        if (!owned || payload.Count != ServiceLayout.PackageFiles.Length ||
            !ServiceLayout.PackageFiles.All(payload.ContainsKey)) {
            throw new InvalidDataException("새 설치 파일의 소유 목록이 올바르지 않습니다.");
        }
        ServiceLayout.RejectReparsePoints(package);
        // Staging adds no marker. Any existing entry, including an older
        // package with an unfamiliar name, makes replacement unverifiable.
        if (!Directory.Exists(package) ||
            Directory.EnumerateFileSystemEntries(package).Any()) {
            throw new IOException("새 설치 폴더가 비어 있지 않습니다. 기존 파일은 변경하지 않았습니다.");
        }
        cancellation.ThrowIfCancellationRequested();

        // The manifest names every owned file before its bytes arrive. If the
        // helper misses a checkpoint, uninstall can still remove only verified
        // owned files from a known-empty package folder.
        var manifest = Path.Combine(package, "package-manifest.json");
        // The manifest is written under a unique temporary name and moved into place only once
        // flushed. With overwrite false, the move fails if a manifest already appeared.
        var manifestStaged = manifest + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var output = new FileStream(manifestStaged, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                // Each entry maps a relative file name to the uppercase hex SHA-256 of its bytes,
                // 64 characters, which is the form Remove checks with its regular expression.
                JsonSerializer.Serialize(output, payload.ToDictionary(
                    x => x.Key, x => Convert.ToHexString(SHA256.HashData(x.Value))));
                output.Flush(true);
            }
            protect?.Invoke(manifestStaged);
            File.Move(manifestStaged, manifest, overwrite: false);
            protect?.Invoke(manifest);
        } finally {
            // Removes the temporary manifest after any failure before or during the move; after a
            // successful move that name no longer exists.
            if (File.Exists(manifestStaged)) File.Delete(manifestStaged);
        }
        // Reported once the manifest is committed and before any payload file exists.
        checkpoint?.Invoke("inventory");

        foreach (var (name, bytes) in payload) {
            cancellation.ThrowIfCancellationRequested();
            var target = Path.Combine(package, name);
            ServiceLayout.RejectReparsePoints(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Checked again after CreateDirectory, which may have created intermediate folders on
            // the target's path.
            ServiceLayout.RejectReparsePoints(target);
            // CreateNew makes an already present file an error instead of overwriting it.
            using (var output = new FileStream(target, FileMode.CreateNew,
                FileAccess.Write, FileShare.None)) {
                output.Write(bytes);
                output.Flush(true);
            }
            protect?.Invoke(target);
            checkpoint?.Invoke(name);
        }
    }

    /// <summary>
    /// Returns (false, false) when the folder is already gone. Otherwise the first flag is set once
    /// anything was handed to removeFile or scheduleDirectory, and the second when entries were
    /// left behind.
    /// </summary>
    public static InstalledPackageRemoval Remove(
        string root,
        string package,
        Func<string, bool> removeFile,
        Action<string> scheduleDirectory) {
        root = Path.GetFullPath(root);
        package = Path.GetFullPath(package);
        if (!PackageRetention.IsOwnedPackage(root, package))
            throw new IOException("제거할 설치 폴더의 소유 경로가 올바르지 않습니다.");
        ServiceLayout.RejectReparsePoints(root);
        ServiceLayout.RejectReparsePoints(package);
        if (!Directory.Exists(package))
            return new InstalledPackageRemoval(false, false);

        var runtimePlan = RuntimePayload.CleanupPlan(package);
        var manifest = Path.Combine(package, "package-manifest.json");
        // Without a manifest, inventory stays null and files in the cleanup plan and legacy list
        // go to removeFile with no hash check; the manifest read is capped at 1 MiB.
        var inventory = File.Exists(manifest)
            ? JsonJournal.Read<Dictionary<string, string>>(manifest, null, 1048576) : null;
        // A manifest with more than 4096 entries, an unsafe name, a value that is not 64 hex
        // digits, or two names differing only in case stops removal before anything is deleted.
        if (inventory != null &&
            (inventory.Count > 4096 ||
             inventory.Any(x => !RuntimePayload.IsSafeRelativeName(x.Key) ||
                 x.Value is null || !System.Text.RegularExpressions.Regex.IsMatch(
                     x.Value, "^[a-fA-F0-9]{64}$")) ||
             inventory.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                 inventory.Count)) {
            throw new IOException("설치 파일 소유 기록이 올바르지 않습니다. 남은 파일은 보존했습니다.");
        }

        // Missing versioned runtime folders are normal for older installs. A
        // non-empty unowned folder is retained and only its parent may close.
        var scheduled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pendingRestart = false;
        // A file reaches removeFile only when it exists and, with a manifest, its relative name is
        // listed, its size is within RuntimePayload.MaximumSize and its hash matches. A file
        // edited after install hashes differently and is kept.
        bool ScheduleFile(string file) {
            ServiceLayout.RejectReparsePoints(file);
            if (!File.Exists(file)) return false;
            if (inventory is not null) {
                // Normalized to forward slashes before lookup, so sub\a.dll is looked up as
                // sub/a.dll.
                var key = Path.GetRelativePath(package, file)
                    .Replace('\\', '/');
                if (!inventory.TryGetValue(key, out var recorded) ||
                    new FileInfo(file).Length > RuntimePayload.MaximumSize(key)) return false;
                using var input = File.OpenRead(file);
                var actual = Convert.ToHexString(SHA256.HashData(input));
                if (!actual.Equals(recorded, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return removeFile(file);
        }
        foreach (var file in runtimePlan.Files) if (ScheduleFile(file)) {
            scheduled.Add(file);
            pendingRestart = true;
        }
        foreach (var directory in runtimePlan.Directories) {
            ServiceLayout.RejectReparsePoints(directory);
            if (!Directory.Exists(directory)) continue;
            // An empty directory is deleted at once and is not added to scheduled.
            if (!Directory.EnumerateFileSystemEntries(directory).Any()) {
                Directory.Delete(directory);
                continue;
            }
            // Scheduled only when every entry has already been handed off. Directories are checked
            // in plan order, so a parent counts a child directory as handled only if the child
            // came earlier in the plan.
            if (!Directory.EnumerateFileSystemEntries(directory).All(scheduled.Contains)) continue;
            scheduleDirectory(directory);
            scheduled.Add(directory);
            pendingRestart = true;
        }

        foreach (var legacy in ServiceLayout.LegacyPackageFiles) {
            var file = Path.Combine(package, legacy);
            ServiceLayout.RejectReparsePoints(file);
            if (!ScheduleFile(file)) continue;
            scheduled.Add(file);
            pendingRestart = true;
        }

        // The manifest goes last, and only when every other remaining entry was handed off, so an
        // earlier holdout keeps the ownership record for a later attempt.
        var manifestOnly = Directory.EnumerateFileSystemEntries(package)
            .All(path => path.Equals(manifest, StringComparison.OrdinalIgnoreCase) ||
                         scheduled.Contains(path));
        if (manifestOnly && removeFile(manifest)) {
            scheduled.Add(manifest);
            pendingRestart = true;
        }
        // Three outcomes: an empty folder is deleted now; a folder of only handed-off entries is
        // scheduled and reported pending; anything else is left with the second flag set.
        if (!Directory.EnumerateFileSystemEntries(package).Any()) {
            Directory.Delete(package);
            return new InstalledPackageRemoval(pendingRestart, false);
        }
        if (Directory.EnumerateFileSystemEntries(package).All(scheduled.Contains)) {
            scheduleDirectory(package);
            return new InstalledPackageRemoval(true, false);
        }
        return new InstalledPackageRemoval(pendingRestart, true);
    }
}
