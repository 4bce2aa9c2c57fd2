/*
 * Writes structured log records as JSON lines into per-day files, deletes old files, and reads
 * recent event names back. LogManager turns each record into one JSON line and appends it under a
 * lock to a file named by UTC date and by whether the instance is runtime or console. The first
 * append of each UTC day also runs Prune. RuntimeFailureDetail reduces an exception to a stage, an
 * index into a fixed type list and an HResult, so failure records hold no exception message.
 * ReadRecent scans the newest files and returns up to 200 events from the last 30 days.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using KidTimeGuard.Win.Models;
using KidTimeGuard.Win.Storage;

namespace KidTimeGuard.Win.Services;

public sealed class RuntimeFailureDetail
{
    /// <summary>
    /// AllowedTypes and AllowedKinds are parallel arrays: entry i of one names entry i of the
    /// other, so any edit must keep both in the same order.
    /// </summary>
    private static readonly Type[] AllowedTypes =
    [
        typeof(IOException), typeof(UnauthorizedAccessException), typeof(InvalidDataException),
        typeof(JsonException), typeof(InvalidOperationException), typeof(ArgumentException),
        typeof(ArgumentOutOfRangeException), typeof(FormatException), typeof(OverflowException),
        typeof(NullReferenceException), typeof(ObjectDisposedException), typeof(FileNotFoundException),
        typeof(DirectoryNotFoundException), typeof(System.Security.SecurityException),
        typeof(System.ComponentModel.Win32Exception), typeof(TimeoutException),
        typeof(NotSupportedException), typeof(System.Security.Cryptography.CryptographicException), typeof(Exception)
    ];
    private static readonly string[] AllowedKinds =
    [
        "IOException", "UnauthorizedAccessException", "InvalidDataException", "JsonException",
        "InvalidOperationException", "ArgumentException", "ArgumentOutOfRangeException",
        "FormatException", "OverflowException", "NullReferenceException", "ObjectDisposedException",
        "FileNotFoundException", "DirectoryNotFoundException", "SecurityException", "Win32Exception",
        "TimeoutException", "NotSupportedException", "CryptographicException", "Exception"
    ];
    private readonly int _kind;
    public RuntimeFailureStage Stage { get; }
    public int HResult { get; }
    private RuntimeFailureDetail(RuntimeFailureStage stage, int kind, int hResult) { Stage = stage; _kind = kind; HResult = hResult; }
    /// <summary>
    /// Array.IndexOf compares exact runtime types, so a derived exception not listed gets -1 rather
    /// than its base's index. Plain Exception matches only when the thrown object is exactly that
    /// type.
    /// </summary>
    public static RuntimeFailureDetail Capture(RuntimeFailureStage stage, Exception error) => new(stage, Array.IndexOf(AllowedTypes, error.GetType()), error.HResult);
    /// <summary>
    /// An index of -1 from Capture maps to "unknown".
    /// </summary>
    public string ExceptionKind => _kind < 0 ? "unknown" : AllowedKinds[_kind];
    /// <summary>
    /// Any stage value without its own arm falls through to "runtime.initialize".
    /// </summary>
    public string FailureStage => Stage switch { RuntimeFailureStage.PipeRun => "pipe.run", RuntimeFailureStage.ClockTimezoneRefresh => "clock.timezone-refresh", RuntimeFailureStage.ClockTick => "clock.tick", RuntimeFailureStage.ClockWait => "clock.wait", RuntimeFailureStage.RuntimeReady => "runtime.ready", RuntimeFailureStage.RuntimeUpdaterCreate => "runtime.updater-create", RuntimeFailureStage.SyncBegin => "sync.begin", RuntimeFailureStage.SyncWait => "sync.wait", RuntimeFailureStage.SyncLoop => "sync.loop", RuntimeFailureStage.RuntimeLoopJoin => "runtime.loop-join", RuntimeFailureStage.RuntimeUpdaterFinish => "runtime.updater-finish", RuntimeFailureStage.RuntimeCleanExit => "runtime.clean-exit", RuntimeFailureStage.PipeAccept => "pipe.accept", RuntimeFailureStage.PipeRequest => "pipe.request", RuntimeFailureStage.PipeDrain => "pipe.drain", RuntimeFailureStage.PipeDisconnect => "pipe.disconnect", _ => "runtime.initialize" };
}
public sealed class LogManager
{
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    private PathProvider _paths;
    private bool _runtime;
    private readonly object _sync;
    /// <summary>
    /// Holds the UTC day on which Append last ran Prune. It starts as null, so the first write of
    /// an instance always prunes.
    /// </summary>
    private DateOnly? _prunedOn;

    public LogManager(PathProvider paths, bool runtime = false) { _paths = paths; _runtime = runtime; _sync = new(); }

    public int Prune(DateTimeOffset now)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_paths.Logs));
        // Throws if the log folder itself is a reparse point, so deletion never runs through a
        // linked folder. Append swallows this IOException.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("연결된 로그 폴더는 정리하지 않습니다.");
        // Cutoff is today minus 29 days. Files dated on or after it are kept, which is 30 days
        // counting today, and earlier ones are deleted.
        var cutoff = DateOnly.FromDateTime(now.UtcDateTime).AddDays(-29);
        var deleted = 0;
        // Take(4096) caps the work done per call. Files past that point in enumeration order wait
        // for a later call.
        foreach (var logFile in Directory.EnumerateFiles(root, "*.jsonl", SearchOption.TopDirectoryOnly).Take(4096))
        {
            var fullPath = Path.GetFullPath(logFile);
            var name = Path.GetFileName(logFile);
            // A file is skipped if any of these holds: its resolved path leaves the root, its name
            // is not a date with an optional -runtime or -console suffix, its first ten characters
            // are rejected by DateException.TryDate, its date is not older than the cutoff, or it
            // is a reparse point.
            if (!string.Equals(Path.GetDirectoryName(fullPath), root, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(name, @"^\d{4}-\d{2}-\d{2}(-runtime|-console)?\.jsonl$") || !DateException.TryDate(name[..10], out var day) || day >= cutoff || (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0) continue;
            File.Delete(fullPath);
            deleted++;
        }
        return deleted;
    }
    public void Info(string category, string eventName, string message) => Write("info", category, eventName, message);
    /// <summary>
    /// Only IO and access errors are swallowed; serialization or other failures still reach the
    /// caller.
    /// </summary>
    public void TryError(string category, string eventName, string message) { try { Write("error", category, eventName, message); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// Swallows every exception, so reporting a failure can never throw a second one.
    /// </summary>
    public void TryRuntimeFailure(RuntimeFailureDetail detail)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            var line = JsonSerializer.Serialize(new
            {
                event_id = Guid.NewGuid(), occurred_at_utc = now, level = "error", category = "system",
                event_name = "runtime.failed", message = "Runtime failed: " + detail.ExceptionKind,
                process_id = Environment.ProcessId, failure_stage = detail.FailureStage,
                exception_kind = detail.ExceptionKind, hresult = detail.HResult
            });
            Append(now, line);
        }
        catch (Exception) { }
    }
    public List<ActivityEvent> ReadRecent()
    {
        var result = new List<ActivityEvent>();
        // Names start with yyyy-MM-dd, so descending name order puts the newest days first. Ninety
        // files cover about 45 days when both runtime and console files exist. Only the last 200
        // lines of each file are kept.
        foreach (var file in Directory.EnumerateFiles(_paths.Logs, "*.jsonl").OrderByDescending(Path.GetFileName).Take(90))
            foreach (var line in File.ReadLines(file).TakeLast(200))
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    // A line is kept only if it falls within 30 days of now and has an event_name
                    // string of at most 80 characters. GetString on a non-string value throws
                    // InvalidOperationException, which is caught below.
                    if (root.TryGetProperty("occurred_at_utc", out var time) && time.TryGetDateTimeOffset(out var occurred) && occurred >= DateTimeOffset.UtcNow.AddDays(-30) && root.TryGetProperty("event_name", out var name) && name.GetString() is { Length: <= 80 } safeName) result.Add(new(occurred, safeName));
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { }
            }
        // Entries from all files are merged, and only the 200 newest overall are returned.
        return [.. result.OrderByDescending(item => item.OccurredAt).Take(200)];
    }
    private void Write(string level, string category, string eventName, string message)
    {
        var now = DateTimeOffset.UtcNow;
        var line = JsonSerializer.Serialize(new { event_id = Guid.NewGuid(), occurred_at_utc = now, level, category, event_name = eventName, message, process_id = Environment.ProcessId });
        Append(now, line);
    }
    private void Append(DateTimeOffset now, string line)
    {
        var dir = _paths.Logs;
        // now is UTC, so the file name changes at the UTC day boundary, not the local one.
        var file = Path.Combine(dir, $"{now:yyyy-MM-dd}-{(_runtime ? "runtime" : "console")}.jsonl");
        lock (_sync)
        {
            var day = DateOnly.FromDateTime(now.UtcDateTime);
            // _prunedOn is set before Prune runs, so a failed prune is not retried until the next
            // UTC day.
            if (_prunedOn != day) { _prunedOn = day; try { Prune(now); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
            // Appending inside the lock keeps writes from this instance in whole lines.
            File.AppendAllText(file, line + Environment.NewLine, Utf8NoBom);
        }
    }
}
