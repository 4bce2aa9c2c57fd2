using System.Security.Cryptography;
using System.Text.Json;
using Galnolio.Platform;
using Xunit;

namespace Galnolio.Tests;

public class PlatformTests
{
    [Fact]
    public void ServiceCommandOnlyNamesAnOwnedPackageRuntime()
    {
        var runtime = Path.GetFullPath(Path.Combine(ServiceLayout.PackagesRoot, "1.11.1-0123456789ABCDEF", "Bralazo.Runtime.exe"));
        Assert.Equal(runtime, ServiceLayout.RuntimeFromCommand(ServiceLayout.CommandFor(runtime)));
        Assert.Throws<IOException>(() => ServiceLayout.RuntimeFromCommand("\"" + Path.GetFullPath("Other/Bralazo.Runtime.exe") + "\" --service"));
        Assert.Throws<IOException>(() => ServiceLayout.RuntimeFromCommand("\"" + runtime + "\" --service --data-dir x"));
    }

    [Fact]
    public void UpdateManifestIsRefusedWhenExpiredOrItsFilesDiffer()
    {
        var package = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(package, "Bralazo.Runtime.dll"), "runtime");
        var now = DateTimeOffset.UtcNow;
        var hash = Convert.ToHexString(SHA256.HashData("runtime"u8));
        PcUpdateManifest Manifest(DateTimeOffset expires, string fileHash) => new(PcUpdatePackage.Product, PcUpdatePackage.Format, "1.12.0", "1.11.0",
            now.AddHours(-1), expires, "updates/galnolio-1.12.0.zip", 1024, new string('A', 64), [new("Bralazo.Runtime.dll", 7, fileHash)]);
        string Envelope(PcUpdateManifest manifest) => JsonSerializer.Serialize(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));

        var verified = PcUpdatePackage.Verify(Envelope(Manifest(now.AddDays(1), hash)), now, "1.11.1", true);
        PcUpdatePackage.ValidateFiles(package, verified);
        Assert.Throws<InvalidDataException>(() => PcUpdatePackage.Verify(Envelope(Manifest(now.AddMinutes(-1), hash)), now, "1.11.1", true));
        var altered = PcUpdatePackage.Verify(Envelope(Manifest(now.AddDays(1), new string('B', 64))), now, "1.11.1", true);
        Assert.Throws<IOException>(() => PcUpdatePackage.ValidateFiles(package, altered));
        Directory.Delete(package, true);
    }
}
