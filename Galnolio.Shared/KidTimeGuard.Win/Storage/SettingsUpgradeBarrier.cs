using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace KidTimeGuard.Win.Storage;

/// <summary>Raised while a settings upgrade save must wait for an installation or update to finish.</summary>
public sealed class SettingsUpgradePendingException(Exception? inner = null)
    : IOException("설치·업데이트가 완료되면 새 사용 시간 설정을 저장할 수 있습니다. 잠시 후 다시 시도해 주세요. 계속 대기하면 설치·업데이트·복구에서 상태를 확인해 주세요.", inner);

/// <summary>
/// Acquires the shared auto-update lock before the service store saves an upgraded schema.
/// </summary>
public static partial class SettingsUpgradeBarrier
{
    /// <summary>
    /// Returns null when no upgrade happens, meaning the candidate is below 2 or not newer. Format
    /// 2 takes the lock as schema 4 to 5.
    /// </summary>
    public static IDisposable? AcquireUsageUpgrade(string root,
        int previousFormat,
        int candidateFormat)
    {
        if (candidateFormat < 2 || previousFormat >= candidateFormat) return null;
        if (candidateFormat != 2)
            // The callers already validate this range; retain an independent guard for callers.
            throw new InvalidDataException("지원하지 않는 사용량 기록 형식입니다.");
        return Acquire(root, 4, 5);
    }

    /// <summary>
    /// Only the service root takes the lock; any other root gets null. The comparison ignores case
    /// and trailing separators.
    /// </summary>
    public static IDisposable? Acquire(string root, int previousSchema, int candidateSchema)
    {
        var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galnolio");
        var serviceRoot = Path.Combine(common, "Service");
        // Applications and the service have different ACL-protected roots. Until
        // both share one safe upgrade control root, preserve their accepted
        // per-root paths and never use the writer lock to block another root.
        var isServiceRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))
            .Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(serviceRoot)), StringComparison.OrdinalIgnoreCase);
        return isServiceRoot ? AcquireForStore(root,
            Path.Combine(common, "auto-update.lock"),
            previousSchema,
            candidateSchema) : null;
    }

    private static IDisposable AcquireForStore(string root, string lockPath, int previousSchema, int candidateSchema)
    {
        RejectLinks(root);
        RejectLinks(lockPath);
        // FileShare.None makes the open itself the lock, held until the caller disposes the
        // stream. A sharing failure becomes a pending exception. Missing-path errors propagate
        // unchanged.
        try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error) when (error is not FileNotFoundException and not DirectoryNotFoundException)
        {
            throw new SettingsUpgradePendingException(error);
        }
    }

    /// <summary>
    /// True only for a non-blank string property, which is then left in value.
    /// </summary>
    private static bool TryText(JsonElement root, string name, out string? value)
    {
        value = null;
        return root.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value = item.GetString());
    }

    /// <summary>
    /// Same walk as LastApprovedFile.RejectLinks, but it throws a plain IOException.
    /// </summary>
    private static void RejectLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("설정 업그레이드 경로의 링크는 사용할 수 없습니다.");
        }
    }
}
