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
        // The runtime sits in a version-named folder under PackagesRoot, and the round trip must
        // give back exactly the same full path.
        var runtime = Path.GetFullPath(Path.Combine(ServiceLayout.PackagesRoot, "1.11.1-0123456789ABCDEF", "Bralazo.Runtime.exe"));
        Assert.Equal(runtime, ServiceLayout.RuntimeFromCommand(ServiceLayout.CommandFor(runtime)));
        // A runtime with the same file name outside PackagesRoot is refused, even though the
        // arguments match.
        Assert.Throws<IOException>(() => ServiceLayout.RuntimeFromCommand("\"" + Path.GetFullPath("Other/Bralazo.Runtime.exe") + "\" --service"));
        // A command with arguments beyond --service is refused, so only the exact command
        // CommandFor writes is accepted.
        Assert.Throws<IOException>(() => ServiceLayout.RuntimeFromCommand("\"" + runtime + "\" --service --data-dir x"));
    }

    [Fact]
    public void PackageHoldsEveryAssemblyTheServiceHostLoadsOnWindows()
    {
        // The installer copies the package from the console's build folder (ServiceInstaller.ReadPackage).
        var test = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // Five Parent steps from bin/<configuration>/<framework> of the test project reach the
        // folder holding Galnolio.Console, and test.Parent.Name reuses the same build
        // configuration.
        var console = Path.Combine(test.Parent!.Parent!.Parent!.Parent!.Parent!.FullName, "Galnolio.Console", "bin", test.Parent.Name, "net10.0-windows");
        using var deps = JsonDocument.Parse(File.ReadAllText(Path.Combine(console, "Bralazo.Runtime.deps.json")));
        // Single() requires the deps file to hold exactly one target and throws if there are more.
        foreach (var library in deps.RootElement.GetProperty("targets").EnumerateObject().Single().Value.EnumerateObject())
        {
            // Windows-specific runtimeTargets replace the generic runtime list when present. They
            // are kept as relative paths, while generic assets are cut to bare file names, so
            // PackageFiles must list each kind in that form.
            var windows = library.Value.TryGetProperty("runtimeTargets", out var targets)
                ? targets.EnumerateObject().Where(asset => asset.Value.GetProperty("rid").GetString() == "win").Select(asset => asset.Name).ToArray() : [];
            var loaded = windows.Length > 0 ? windows : library.Value.TryGetProperty("runtime", out var runtime)
                ? runtime.EnumerateObject().Select(asset => Path.GetFileName(asset.Name)).ToArray() : [];
            foreach (var file in loaded)
            {
                // Each loaded file must be both named in the package list and present in the
                // console build output.
                Assert.Contains(file, ServiceLayout.PackageFiles);
                Assert.True(File.Exists(Path.Combine(console, file)), file);
            }
        }
    }

    [Fact]
    public void UninstallRemovesAWrittenPackageWholeAndReportsAForeignFile()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var package = Path.Combine(root, "1.11.1-0123456789ABCDEF");
        var foreignFile = Path.Combine(package, "runtimes", "win", "lib", "net10.0", "foreign.dll");
        // Installs every listed file as an empty file and optionally adds one unlisted file. The
        // last callback throws, so any call to it fails the test.
        Bralazo.Runtime.InstalledPackageRemoval Install(bool foreign)
        {
            Directory.CreateDirectory(package);
            Bralazo.Runtime.InstalledPackageFiles.Write(package, ServiceLayout.PackageFiles.ToDictionary(name => name, name => Array.Empty<byte>()));
            if (foreign) File.WriteAllText(foreignFile, "x");
            return Bralazo.Runtime.InstalledPackageFiles.Remove(root, package, file => { File.Delete(file); return false; }, _ => throw new IOException());
        }

        Assert.False(Install(false).RetainedUnknownFiles);
        // Without a foreign file, nothing of the package folder remains.
        Assert.False(Directory.Exists(package));
        // Install(true) recreates the folder the first removal deleted.
        Assert.True(Install(true).RetainedUnknownFiles);
        // The unlisted file is kept and reported, while the listed files around it are still
        // deleted.
        Assert.True(File.Exists(foreignFile));
        Assert.False(File.Exists(Path.Combine(package, "Bralazo.Runtime.exe")));
        Directory.Delete(root, true);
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
        // A manifest that expired one minute ago is refused by Verify itself.
        Assert.Throws<InvalidDataException>(() => PcUpdatePackage.Verify(Envelope(Manifest(now.AddMinutes(-1), hash)), now, "1.11.1", true));
        // A wrong file hash still passes Verify. Only ValidateFiles, comparing against the files
        // on disk, catches it.
        var altered = PcUpdatePackage.Verify(Envelope(Manifest(now.AddDays(1), new string('B', 64))), now, "1.11.1", true);
        Assert.Throws<IOException>(() => PcUpdatePackage.ValidateFiles(package, altered));
        Directory.Delete(package, true);
    }
}
