/*
 * Starts the notice helper executable from the application folder as a hidden child process and
 * does not wait for it; the helper is pointed either at the service or at the client's data
 * folder.
 */
using System.Diagnostics;
using System.IO;
using KidTimeGuard.Win.Models;
using Galnolio.Shared;

namespace KidTimeGuard.Win.Services;

/// <summary>같은 사용자의 기존 경고 도우미를 시작한다. 목표 확인과 실행은 도우미가 맡는다.</summary>
internal static class NoticeLauncher
{
    public static void Start(RuntimeClient client)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "Bralazo.Notice.exe");
        if (!File.Exists(exe))
            throw new IOException("Bralazo.Notice.exe가 없습니다. 빌드 폴더 전체를 사용해 주세요.");
        var info = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory
        };
        // Service clients pass only a flag, and any other client passes its root as the helper's
        // data directory.
        if (client.IsService) info.ArgumentList.Add("--service");
        else
        {
            info.ArgumentList.Add("--data-dir");
            info.ArgumentList.Add(client.Root);
        }
        using var process = Process.Start(info) ?? throw new IOException("경고 도우미를 시작하지 못했습니다.");
    }
}
