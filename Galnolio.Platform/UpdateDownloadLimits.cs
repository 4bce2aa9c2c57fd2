/*
 * Holds two download time limits as an immutable, value-compared record.
 */
namespace Galnolio.Platform;
public sealed record UpdateDownloadLimits(TimeSpan Total, TimeSpan NoProgress)
{
    /// <summary>
    /// Ten minutes overall, thirty seconds without progress.
    /// </summary>
    public static UpdateDownloadLimits Default { get; } = new(TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(30));
}
