/*
 * Decides whether an already staged package directory can be reused for a manifest, returning its
 * path or null. The job must be staged and match the envelope, version, runtime, connection and
 * package root. The files are then checked against the manifest, and the package-manifest.json
 * ledger must record every manifest file with its hash in upper case. Finally the directory tree
 * must hold exactly the manifest files plus the ledger.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Galnolio.Platform;

namespace Bralazo.Runtime;

public static class UpdateStaging
{
    public static string? TryReuse(
        UpdateJob? job,
        string? envelope,
        string previousRuntime,
        string connection,
        PcUpdateManifest manifest,
        string packagesRoot)
    {
        if (job is null
            || job.Phase != "staged"
            || job.Envelope != envelope
            || job.TargetVersion != manifest.Version
            || !job.PreviousRuntime.Equals(previousRuntime, StringComparison.OrdinalIgnoreCase)
            || job.Connection != connection
            || !PackageRetention.IsOwnedPackage(packagesRoot, job.Package))
            return null;

        try
        {
            ServiceLayout.RejectReparsePoints(packagesRoot);
            ServiceLayout.RejectReparsePoints(job.Package);
            PcUpdatePackage.ValidateFiles(job.Package, manifest);
            var ledger = Path.Combine(job.Package, "package-manifest.json");
            ServiceLayout.RejectReparsePoints(ledger);
            // The ledger is capped at 1 MiB before it is read into memory.
            if (!File.Exists(ledger) || new FileInfo(ledger).Length > 1L * 1024 * 1024) return null;
            var entries = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ledger));
            // Equal counts plus every manifest name being present mean the ledger keys match the
            // manifest names with no extras.
            if (entries is null
                || entries.Count != manifest.Files.Length
                || manifest.Files.Any(file => !entries.TryGetValue(file.Name, out var recorded)
                                              || recorded != file.Sha256.ToUpperInvariant()))
                return null;

            // Paths are compared as full paths, ignoring case, against entries found during the
            // walk.
            var managed = manifest.Files
                .Select(file => Path.GetFullPath(Path.Combine(job.Package, file.Name)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            managed.Add(ledger);
            var managedFiles = 0;
            var entriesSeen = 0;
            var pending = new Stack<string>();
            pending.Push(job.Package);
            // The walk uses an explicit stack rather than recursion. Every entry is checked for
            // reparse points before it is followed.
            while (pending.TryPop(out var directory))
            {
                ServiceLayout.RejectReparsePoints(directory);
                foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    // The cap of 10,000 counts all entries across all directories, so a huge tree
                    // fails fast.
                    if (++entriesSeen > 10_000) return null;
                    ServiceLayout.RejectReparsePoints(entry);
                    // Subdirectories are walked as well, and any file not in the managed set
                    // rejects reuse.
                    if (Directory.Exists(entry)) pending.Push(entry);
                    else if (!managed.Contains(entry)) return null;
                    else managedFiles++;
                }
            }
            // Every counted file is a distinct managed path, so an equal count proves none is
            // missing. For example, three manifest files plus the ledger must count 4.
            return managedFiles == managed.Count ? job.Package : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                          or CryptographicException or JsonException)
        {
            return null;
        }
    }
}
