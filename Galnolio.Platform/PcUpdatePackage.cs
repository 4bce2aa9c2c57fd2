/*
 * Checks a JSON update manifest, downloads the archive it names, and checks unpacked files against
 * it. Verify parses and bounds-checks the manifest and returns it. DownloadAsync then fetches
 * manifest.Path relative to the server URI into a new file, hashing the bytes as it writes them.
 * ValidateFiles compares each listed file in a package folder with its recorded length and hash.
 * Neither of the later two calls re-checks product, version or expiry, so they rely on a manifest
 * that Verify has already returned.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Galnolio.Platform;

/// <summary>
/// One file entry, with a relative name, an exact byte length and a 64-hex-digit SHA-256, as Verify
/// requires.
/// </summary>
public sealed record PcUpdateFile(string Name, long Length, string Sha256);

/// <summary>
/// The Windows update package a management sync offers. No update-signing key ships with the product, so
/// only what the manifest itself carries is verified: product, format, versions, issue/expiry, and the
/// length and SHA-256 of the archive and of every file.
/// </summary>
public static class PcUpdatePackage
{
    public const string Product = "Galnolio.Windows";
    public const int Format = 1;
    /// <summary>
    /// Cap of 268,435,456 bytes (256 MiB) on the archive length a manifest may declare.
    /// </summary>
    private const long MaximumArchive = 268_435_456;
    /// <summary>
    /// Web defaults use camelCase, case-insensitive property names, so JSON "minimumVersion" binds
    /// to MinimumVersion.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>requireNewer: the package must replace the current version (on apply); otherwise the same version reads as up to date.</summary>
    public static PcUpdateManifest Verify(string envelope, DateTimeOffset now, string currentVersion, bool requireNewer)
    {
        // Rejects an empty envelope, or one longer than 1,048,576 characters, before parsing.
        if (string.IsNullOrEmpty(envelope) || envelope.Length > 1_048_576) throw Invalid("크기");
        PcUpdateManifest manifest;
        // A literal JSON null becomes a format error, and malformed JSON is wrapped as
        // InvalidDataException.
        try { manifest = JsonSerializer.Deserialize<PcUpdateManifest>(envelope, Json) ?? throw Invalid("형식"); }
        catch (JsonException error) { throw new InvalidDataException("업데이트 정보를 읽지 못했습니다.", error); }
        if (manifest.Product != Product || manifest.Format != Format) throw Invalid("제품·형식");
        var current = Release(currentVersion);
        var version = Release(manifest.Version);
        // The current version must meet the manifest's minimum. With current 1.2.0 and
        // requireNewer, a 1.2.0 package fails; without requireNewer it passes, but 1.1.9 fails.
        if (Release(manifest.MinimumVersion) > current || (requireNewer ? version <= current : version < current)) throw Invalid("버전");
        // The issue time may lie up to five minutes after now, and expiry must come after both now
        // and the issue time.
        if (manifest.IssuedAt > now.AddMinutes(5) || manifest.ExpiresAt <= now || manifest.ExpiresAt <= manifest.IssuedAt) throw Invalid("유효 기간");
        if (!RuntimePayload.IsSafeRelativeName(manifest.Path) || manifest.Length is <= 0 or > MaximumArchive || !IsHash(manifest.Sha256)) throw Invalid("압축 파일");
        // The list needs 1 to 4096 entries with names unique ignoring case. Each entry needs a
        // safe relative name, a length from 0 to 134,217,728 bytes and a valid hash.
        if (manifest.Files is not { Length: > 0 and <= 4096 }
            || manifest.Files.Select(file => file.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Length
            || manifest.Files.Any(file => !RuntimePayload.IsSafeRelativeName(file.Name) || file.Length is < 0 or > 134_217_728 || !IsHash(file.Sha256)))
            throw Invalid("파일 목록");
        return manifest;
    }

    /// <summary>Every file of the manifest is in the package with its length and SHA-256.</summary>
    public static void ValidateFiles(string package, PcUpdateManifest manifest)
    {
        ServiceLayout.RejectReparsePoints(package);
        foreach (var file in manifest.Files)
        {
            // Names are checked again here, so a manifest that did not pass through Verify is
            // still held to safe relative paths.
            if (!RuntimePayload.IsSafeRelativeName(file.Name)) throw new IOException("업데이트 파일 경로가 올바르지 않습니다.");
            var path = Path.Combine(package, file.Name);
            ServiceLayout.RejectReparsePoints(path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Length) throw new IOException("업데이트 파일이 없거나 크기가 다릅니다: " + file.Name);
            using var stream = File.OpenRead(path);
            // Unlike PackageIntegrity, this comparison ignores case, so lowercase hashes match.
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("업데이트 파일이 변경되었거나 손상되었습니다: " + file.Name);
        }
    }

    /// <summary>Downloads the archive into a new file within the download limits; a short, long or different archive is deleted.</summary>
    public static async Task DownloadAsync(Uri server, PcUpdateManifest manifest, string archive, CancellationToken token)
    {
        // The total source bounds the whole download, and a fresh source per read cancels if that
        // read makes no progress within limits.NoProgress.
        var limits = UpdateDownloadLimits.Default;
        using var total = CancellationTokenSource.CreateLinkedTokenSource(token);
        total.CancelAfter(limits.Total);
        ServiceLayout.RejectReparsePoints(archive);
        // The client's own timeout is switched off, so only the linked token sources bound the
        // time.
        using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // ResponseHeadersRead returns once headers arrive, so the status and announced length are
        // checked before any body is read.
        using var response = await client.GetAsync(new Uri(server, manifest.Path), HttpCompletionOption.ResponseHeadersRead, total.Token).ConfigureAwait(false);
        // A missing Content-Length is allowed; only a present one that differs from
        // manifest.Length is refused.
        if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is { } announced && announced != manifest.Length)
            throw new IOException("업데이트 파일을 받지 못했습니다. 다음 확인에서 다시 시도합니다.");
        // CreateNew throws if the path already exists, and this open sits outside the try, so that
        // failure does not delete the existing file.
        var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        try
        {
            await using (output)
            await using (var input = await response.Content.ReadAsStreamAsync(total.Token).ConfigureAwait(false))
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81_920];
                long received = 0;
                while (true)
                {
                    using var progress = CancellationTokenSource.CreateLinkedTokenSource(total.Token);
                    progress.CancelAfter(limits.NoProgress);
                    var read = await input.ReadAsync(buffer, progress.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    // Aborts as soon as the running total passes the declared length; with Length
                    // 1,000, the read that brings received to 1,001 or more throws.
                    if ((received += read) > manifest.Length) throw new IOException("업데이트 파일이 예상보다 큽니다.");
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), total.Token).ConfigureAwait(false);
                }
                // A short body ends the loop at a zero read and is caught here by the length
                // check.
                if (received != manifest.Length || !Convert.ToHexString(hash.GetHashAndReset()).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("받은 업데이트 파일이 손상되었습니다. 다음 확인에서 다시 시도합니다.");
                // Flush(true) asks the OS to write the file data to disk before the method
                // returns.
                output.Flush(true);
            }
        }
        catch
        {
            // Any failure, including cancellation, deletes the partial archive and rethrows.
            File.Delete(archive);
            throw;
        }
    }

    private static Version Release(string? value) =>
        Version.TryParse(value, out var version) && version.Build >= 0 && version.Revision == -1 ? version : throw Invalid("버전");
    /// <summary>
    /// Exactly 64 hex digits, in either case.
    /// </summary>
    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    private static InvalidDataException Invalid(string part) => new("업데이트 정보가 올바르지 않습니다(" + part + "). 설치된 버전을 유지합니다.");
}
