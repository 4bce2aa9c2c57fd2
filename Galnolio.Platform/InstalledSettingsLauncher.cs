/*
 * Checks that the installed runtime's file version matches the version this executable carries,
 * and builds the start info for the installed settings console. Prepare finds the package folder
 * from the service's command line. It then checks that both executables exist and are not reparse
 * points, that their versions match, and that they pass file protection. It passes the runtime
 * version to RequiresUpdate, so an older or unreadable version stops the launch and a newer one
 * throws inside RequiresUpdate.
 */
using System.Diagnostics;

namespace Galnolio.Platform;

public static class InstalledSettingsLauncher
{
    public static bool RequiresUpdate(string installedVersion)
    {
        var current = new Version("1.11.1.0");
        // An unparsable or null version counts as needing an update, so null or "" returns true.
        if (!Version.TryParse(installedVersion, out var installed))
        {
            return true;
        }

        if (installed > current)
        {
            throw new IOException("설치된 Galnolio이 이 실행 파일보다 새 버전입니다. 시작 메뉴의 Windows Galnolio 또는 최신 다운로드 파일을 사용해 주세요. 이전 버전으로 교체하지 않았습니다.");
        }

        return installed != current;
    }

    public static ProcessStartInfo Prepare(ServiceSnapshot service)
    {
        if (!service.Installed)
        {
            throw new IOException("설치된 서비스가 없습니다. 먼저 서비스를 설치해 주세요.");
        }

        var runtime = ServiceLayout.RuntimeFromCommand(service.BinaryPath);
        var package = Path.GetDirectoryName(runtime)!;
        var consoleExecutable = Path.Combine(package, "Galnolio.Console.exe");
        ServiceLayout.RejectReparsePoints(runtime);
        ServiceLayout.RejectReparsePoints(consoleExecutable);
        if (!File.Exists(runtime) || !File.Exists(consoleExecutable))
        {
            throw new IOException("설정 실행 파일을 찾지 못했습니다. 설치·업데이트·복구를 먼저 진행해 주세요.");
        }
        var runtimeVersion = FileVersionInfo.GetVersionInfo(runtime).FileVersion;
        if (RequiresUpdate(runtimeVersion))
        {
            throw new IOException("설치된 서비스의 업데이트가 필요합니다. 설치·업데이트·복구를 완료한 뒤 설정을 열어 주세요.");
        }
        // The console executable must carry exactly the runtime's file version string, compared
        // ordinally.
        if (string.IsNullOrEmpty(runtimeVersion) ||
            FileVersionInfo.GetVersionInfo(consoleExecutable).FileVersion != runtimeVersion)
        {
            throw new IOException("설치된 설정 앱과 서비스의 버전이 다릅니다. 업데이트·복구를 먼저 진행해 주세요.");
        }
        FileProtection.Validate(package, true, true);
        FileProtection.Validate(consoleExecutable, true, false);
        return new ProcessStartInfo(consoleExecutable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = package,
            ArgumentList = { "--parent-settings" }
        };
    }
}
