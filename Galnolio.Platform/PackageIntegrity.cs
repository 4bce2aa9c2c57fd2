/*
 * Checks an installed package folder against its package-manifest.json. The manifest must list
 * exactly the names in ServiceLayout.PackageFiles, and each file must exist, stay within its
 * RuntimePayload size limit and hash to the recorded SHA-256. The manifest's entries for the
 * bundled runtime files must also equal the hashes held in RuntimePayload.BundledFiles, and any
 * failure throws IOException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Galnolio.Platform;

public static class PackageIntegrity
{
    public static void Validate(string package)
    {
        var manifest = Path.Combine(package, "package-manifest.json");
        ServiceLayout.RejectReparsePoints(manifest);
        // The manifest is capped at 1,048,576 bytes before it is read into memory.
        if (!File.Exists(manifest) || new FileInfo(manifest).Length > 1_048_576)
        {
            throw new IOException("설치 파일 목록이 없거나 손상되었습니다. 설치 파일을 다시 실행해 복구해 주세요.");
        }
        var expected = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifest))
                       ?? throw new IOException("설치 파일 목록이 올바르지 않습니다.");
        // An equal count plus every expected name being present means the manifest has no extra or
        // missing entries.
        if (expected.Count != ServiceLayout.PackageFiles.Length || ServiceLayout.PackageFiles.Any(file => !expected.ContainsKey(file)))
        {
            throw new IOException("설치 파일 목록이 올바르지 않습니다.");
        }
        foreach (var file in ServiceLayout.PackageFiles)
        {
            var path = Path.Combine(package, file);
            ServiceLayout.RejectReparsePoints(path);
            if (!File.Exists(path) || new FileInfo(path).Length > RuntimePayload.MaximumSize(file))
            {
                throw new IOException("설치 파일이 없거나 너무 큽니다: " + file);
            }
            using var stream = File.OpenRead(path);
            // Convert.ToHexString yields uppercase and the comparison is ordinal, so a lowercase
            // hash in the manifest fails.
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(expected[file], StringComparison.Ordinal))
            {
                throw new IOException("설치 파일이 변경되었거나 손상되었습니다: " + file);
            }
        }
        foreach (var (name, (_, sha256)) in RuntimePayload.BundledFiles)
        {
            if (expected[name] != sha256) throw new IOException("내장 .NET 버전이 배포본과 다릅니다.");
        }
    }
}
