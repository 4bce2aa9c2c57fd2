using System.Text.RegularExpressions;

namespace Galnolio.Platform;

/// <summary>Where the protected service keeps its data and packages, and the one command line it runs with.</summary>
public static class ServiceLayout
{
    public static readonly string DataParent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Galnolio");
    public static readonly string DataRoot = Path.Combine(DataParent, "Service");
    public static readonly string InstallRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Galnolio");
    public static readonly string PackagesRoot = Path.Combine(InstallRoot, "packages");
    /// <summary>The product's own files; their .exe/.dll carry the package version.</summary>
    public static readonly string[] CorePackageFiles =
    [
        "Bralazo.Runtime.exe", "Bralazo.Runtime.dll", "Bralazo.Runtime.runtimeconfig.json", "Bralazo.Runtime.deps.json",
        "Galnolio.Console.exe", "Galnolio.Console.dll", "Galnolio.Console.runtimeconfig.json", "Galnolio.Console.deps.json",
        "Bralazo.Notice.exe", "Bralazo.Notice.dll", "Bralazo.Notice.runtimeconfig.json", "Bralazo.Notice.deps.json",
        "Galnolio.Shared.dll", "Galnolio.Platform.dll"
    ];
    /// <summary>Every file of a package: the product's files, the service host's libraries (as Bralazo.Runtime.deps.json
    /// resolves them on Windows) and the bundled .NET.</summary>
    public static readonly string[] PackageFiles =
    [
        .. CorePackageFiles, "System.ServiceProcess.ServiceController.dll", "runtimes/win/lib/net10.0/System.ServiceProcess.ServiceController.dll",
        "runtimes/win/lib/net10.0/System.Diagnostics.EventLog.dll", "runtimes/win/lib/net10.0/System.Diagnostics.EventLog.Messages.dll",
        .. RuntimePayload.BundledFiles.Keys
    ];
    /// <summary>Files older packages carried (the packed .NET runtime) that cleanup still owns.</summary>
    public static readonly string[] LegacyPackageFiles = ["runtime-index.json", "runtime.pack"];
    /// <summary>Files an older flat installation put directly in the install root.</summary>
    public static readonly string[] PayloadFiles = [.. CorePackageFiles, .. LegacyPackageFiles, "package-manifest.json"];
    /// <summary>
    /// Restart delays in order: 1 s, 5 s, 30 s.
    /// </summary>
    public static readonly uint[] RecoveryDelaysMs = [1_000, 5_000, 30_000];
    public static string CommandLine => CommandFor(Path.Combine(InstallRoot, "Bralazo.Runtime.exe"));

    /// <summary>
    /// Example: "&lt;ProgramFiles&gt;\Galnolio\Bralazo.Runtime.exe" --service. The path is quoted
    /// and made absolute, and untrusted paths throw instead.
    /// </summary>
    public static string CommandFor(string runtime) => IsTrustedRuntimePath(runtime)
        ? "\"" + Path.GetFullPath(runtime) + "\" --service"
        : throw new IOException("서비스 실행 파일이 Galnolio 설치 경로 밖에 있습니다. 변경하지 않았습니다.");

    /// <summary>The runtime a service command starts; a command this product did not write is refused.</summary>
    public static string RuntimeFromCommand(string? command)
    {
        // Exactly one quoted path followed by " --service", with nothing before or after. A null
        // command becomes empty and fails.
        var match = Regex.Match(command ?? "", "^\"([^\"]+)\" --service$");
        // Rebuilding the command and comparing it rejects paths that only normalize into the
        // layout, such as ones with ".." segments. The comparison ignores case.
        if (!match.Success || !IsTrustedRuntimePath(match.Groups[1].Value)
            || !CommandFor(match.Groups[1].Value).Equals(command, StringComparison.OrdinalIgnoreCase))
            throw new IOException("등록된 서비스의 실행 경로가 Galnolio 설치 경로와 다릅니다. 변경하지 않았습니다.");
        return Path.GetFullPath(match.Groups[1].Value);
    }

    /// <summary>Bralazo.Runtime.exe in an owned versioned package, or in the install root of an older flat installation.</summary>
    public static bool IsTrustedRuntimePath(string? path)
    {
        // Relative paths are refused first, so the current directory can never influence the
        // result.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;
        var full = Path.GetFullPath(path);
        if (!Path.GetFileName(full).Equals("Bralazo.Runtime.exe", StringComparison.OrdinalIgnoreCase)) return false;
        var package = Path.GetDirectoryName(full)!;
        // && binds tighter than ||. The runtime must sit directly in InstallRoot or in
        // packages\<x.y.z>-<16 uppercase hex>, e.g. 1.4.2-0123456789ABCDEF.
        return Same(package, InstallRoot) || Same(Path.GetDirectoryName(package), PackagesRoot)
            && Regex.IsMatch(Path.GetFileName(package), @"^\d+\.\d+\.\d+-[A-F0-9]{16}$");
    }

    /// <summary>Refuses a path when it or any existing parent is a link, junction or other reparse point.</summary>
    public static void RejectReparsePoints(string path)
    {
        // Walks from the path up to its root. Parts that do not exist yet are skipped rather than
        // refused.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("링크·연결 지점이 포함된 경로는 사용할 수 없습니다: " + current);
        }
    }

    /// <summary>
    /// Null never matches. Trailing separators and letter case are ignored.
    /// </summary>
    private static bool Same(string? left, string right) => left is not null &&
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase);
}
