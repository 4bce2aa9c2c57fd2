/*
 * Returns a RuntimeClient that has answered a status request with the expected version. Unless
 * isolated, an installed service is used exclusively: it must pass RequireOwnService and be
 * running, and its connection failures are rewrapped into one message. With no service installed,
 * or when isolated, a runtime for the data folder is probed first. If that probe fails, the
 * runtime is started hidden with that folder and polled. A version mismatch on either path escapes
 * as RuntimeVersionMismatchException so callers can route it to maintenance.
 */
using System.IO;
using KidTimeGuard.Win.Storage;
using KidTimeGuard.Win.Core;
using Bralazo.Runtime;
using Galnolio.Platform;
using Galnolio.Shared;

namespace KidTimeGuard.Win.Services;

/// <summary>명시적 버전 실패는 자동 느린 시작 폴백으로 숨기지 않고 유지 관리로 전달한다.</summary>
internal sealed class RuntimeVersionMismatchException(RuntimeClient client, RuntimeReply status) : InvalidOperationException("서비스 버전이 현재 화면과 다릅니다.")
{
    public RuntimeClient Client { get; } = client;
    public RuntimeReply Status { get; } = status;
}

internal static class RuntimeConnection
{
    public static RuntimeClient Connect(PathProvider paths, bool isolated = false)
    {
        // When a service is installed, this method never falls back to a local runtime: it either
        // returns the service client or throws.
        if (!isolated)
        {
            var service = ServiceControl.Query();
            if (service is not null && service.Installed)
            {
                ServiceControl.RequireOwnService(service);
                if (!service.Running)
                {
                    throw new IOException("서비스가 중지되어 있습니다. 서비스 시작을 선택해 주세요.");
                }

                var serviceClient = ServicePipe.Client();
                try
                {
                    var status = serviceClient.ReadStartupStatusAsync().GetAwaiter().GetResult();
                    if (status.Version != StartupOptions.CurrentVersion)
                    {
                        // RuntimeVersionMismatchException derives from InvalidOperationException,
                        // so the catch filter below lets it pass unwrapped.
                        throw new RuntimeVersionMismatchException(serviceClient, status);
                    }
                    if (!status.Ok)
                    {
                        // This IOException is caught just below and rewrapped, so its text appears
                        // after the connection-cause label.
                        throw new IOException(status.Error ?? "서비스가 상태 요청을 처리하지 못했습니다.");
                    }
                }
                catch (Exception exception) when (exception is IOException or OperationCanceledException or UnauthorizedAccessException)
                {
                    var reason = exception is OperationCanceledException ? "응답 시간이 초과되었습니다." :
                        exception is UnauthorizedAccessException ? "통신 접근 권한이 거부되었습니다." : exception.Message;
                    // When the innermost exception is a Win32Exception, its native code is
                    // appended to the message.
                    var native = exception.GetBaseException() as System.ComponentModel.Win32Exception;
                    throw new IOException(
                        "서비스에 연결하지 못했습니다.\n" +
                        "연결 원인: " + reason +
                        (native is null ? "" : $" (Windows 오류 {native.NativeErrorCode})") + "\n" +
                        "Galnolio 유지 관리에서 서비스 상태 또는 복구를 확인해 주세요.", exception);
                }
                return serviceClient;
            }
        }

        // An already running runtime for this data folder is reused before another one is
        // launched.
        var client = new RuntimeClient(paths.Root);
        if (TryStatus(client)) return client;
        var exe = Path.Combine(AppContext.BaseDirectory, "Bralazo.Runtime.exe");
        if (!File.Exists(exe)) throw new FileNotFoundException("Bralazo.Runtime.exe가 없습니다. 배포 폴더 전체를 사용해 주세요.");
        var info = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
            ArgumentList = { "--data-dir", paths.Root }
        };
        using var process = System.Diagnostics.Process.Start(info) ?? throw new IOException("실행부를 시작하지 못했습니다.");
        // Up to eight probes follow the launch. Polling stops early on success, or once the
        // process has exited with any code other than 2, and running out of attempts throws.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            if (TryStatus(client)) return client;
            if (process.HasExited && process.ExitCode != 2) break;
        }
        throw new IOException("실행부에 연결하지 못했습니다. 저장 폴더의 권한과 로그를 확인해 주세요.");
    }

    private static bool TryStatus(RuntimeClient client)
    {
        try
        {
            // An empty request serves as the status probe, with 700 passed as its wait limit.
            var status = client.SendAsync(new RuntimeRequest(), 700).GetAwaiter().GetResult();
            if (status.Version != StartupOptions.CurrentVersion)
            {
                throw new RuntimeVersionMismatchException(client, status);
            }
            return status.Ok;
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            // Transport failures and timeouts count as not ready, while the version mismatch
            // propagates to the caller of Connect.
            return false;
        }
    }
}
