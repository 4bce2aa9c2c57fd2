/*
 * Groups one update release's metadata and file list into an immutable positional record.
 */
namespace Galnolio.Platform;
public sealed record PcUpdateManifest(string Product, int Format, string Version, string MinimumVersion, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, string Path, long Length, string Sha256, PcUpdateFile[] Files);
