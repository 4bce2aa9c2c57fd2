/*
 * Copies draft and preference files and recent logs from an older runtime-data folder into the new
 * storage root, at most once. A marker file or an existing auth.json skips it, existing
 * destination files are never overwritten, and it returns a user message on import or null
 * otherwise.
 */
namespace Galnolio.Shared;

public static class LegacyImport
{
    public static string? TryImport(KidTimeGuard.Win.Storage.PathProvider destination, string executableDirectory)
    {
        string marker = Path.Combine(destination.Root, "import-v06.complete");
        if (File.Exists(marker) || File.Exists(Path.Combine(destination.Root, "auth.json")))
            return null;

        string parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(Path.GetFullPath(executableDirectory)))!.FullName;
        // Checked in order: this executable's own folder first, then sibling version folders from
        // newest to oldest.
        string[] candidates =
        [
            Path.Combine(executableDirectory, "runtime-data"),
            Path.Combine(parent, "app-v0.5", "runtime-data"),
            Path.Combine(parent, "app-v0.4", "runtime-data"),
            Path.Combine(parent, "app-v0.3", "runtime-data")
        ];
        // A candidate resolving to the destination root is skipped, so data is never imported onto
        // itself.
        string? source = candidates.FirstOrDefault(path =>
            !Path.GetFullPath(path).Equals(destination.Root, StringComparison.OrdinalIgnoreCase)
            && (File.Exists(Path.Combine(path, "ui-draft.json")) || File.Exists(Path.Combine(path, "ui-preferences.json"))));
        if (source is null)
            return null;

        foreach (string fileName in new[] { "ui-draft.json", "ui-preferences.json" })
        {
            string from = Path.Combine(source, fileName);
            string to = Path.Combine(destination.Root, fileName);
            if (File.Exists(from) && !File.Exists(to))
                File.Copy(from, to, overwrite: false);
        }

        string logs = Path.Combine(source, "logs");
        if (Directory.Exists(logs))
        {
            // Only the 30 logs whose names sort last are copied.
            foreach (string log in Directory.EnumerateFiles(logs, "*.jsonl").OrderByDescending(file => Path.GetFileName(file)).Take(30))
            {
                string target = Path.Combine(destination.Logs, Path.GetFileName(log));
                if (!File.Exists(target))
                    File.Copy(log, target, overwrite: false);
            }
        }

        // Written only after all copies finish, so an exception while copying leaves no marker and
        // the next call tries again.
        File.WriteAllText(marker, "Imported previous preview data. Original files retained.");
        return "이전 버전의 초안과 화면 설정을 새 저장 위치로 가져왔습니다.";
    }
}
