using System.IO;

namespace Galnolio.Shared;

/// <summary>
/// 일반 모드로 전환하기 위해 이전 미리보기 실행부를 종료합니다.
/// </summary>
public static class PreviewRuntimeHandoff
{
    /// <summary>
    /// 실행 중인 실행부가 전환 대상이 맞는지 확인합니다.
    /// </summary>
    /// <param name="client">
    /// 확인할 실행부 연결입니다.
    /// </param>
    /// <param name="running">
    /// 방금 확인한 실행부의 응답입니다.
    /// </param>
    /// <param name="desiredVersion">
    /// 같은 화면에서 일반 모드로 바꿀 앱 버전입니다.
    /// </param>
    /// <returns>
    /// 일반 모드로 자동 전환할 수 있으면 <see langword="true"/>입니다.
    /// </returns>
    public static bool CanSwitch(
        RuntimeClient client,
        RuntimeReply running,
        string desiredVersion)
    {
        // Only a non-service, unprotected runtime from 0.6.0 up to but below the desired version,
        // major at most 1, qualifies. "0.6" parses with Build = -1 and is rejected, while "0.6.5"
        // passes when the desired version is "0.7.0".
        return running.Ok && !client.IsService &&
            !running.ProtectedService && running.ProcessId > 0 &&
            Version.TryParse(running.Version, out var current) &&
            current.Build >= 0 &&
            current >= new Version(0, 6, 0) &&
            Version.TryParse(desiredVersion, out var desired) &&
            current < desired && current.Major <= 1;
    }

    /// <summary>
    /// 이전 실행부가 사라지고 실행부 잠금까지 풀릴 때까지 기다립니다.
    /// </summary>
    /// <param name="client">
    /// 종료 요청을 보낼 실행부 연결입니다.
    /// </param>
    /// <param name="expected">
    /// 일반 모드 변경을 요청한 실행부 응답입니다.
    /// </param>
    /// <param name="desiredVersion">
    /// 이어서 설치할 일반 모드의 앱 버전입니다.
    /// </param>
    /// <param name="cancellation">
    /// 종료 확인을 중단할 취소 토큰입니다.
    /// </param>
    /// <returns>
    /// 이전 실행부가 완전히 정리되면 완료되는 작업입니다.
    /// </returns>
    public static async Task StopAndWaitAsync(
        RuntimeClient client,
        RuntimeReply expected,
        string desiredVersion,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!CanSwitch(client, expected, desiredVersion))
        {
            throw new IOException("이 실행부는 일반 모드 자동 전환 대상이 아닙니다.");
        }
        // Both requests ignore the caller's token, which is checked only before each send, so a
        // sent request is never abandoned halfway.
        var current = await client.SendAsync(new RuntimeRequest
        {
            Command = "status",
        }, 6000, CancellationToken.None).ConfigureAwait(false);
        // The version and process id must still match, so a runtime that was replaced in between
        // is not stopped.
        if (!CanSwitch(client, current, desiredVersion) ||
            current.Version != expected.Version ||
            current.ProcessId != expected.ProcessId)
        {
            throw new IOException(
                "전환 중 실행부가 바뀌었습니다. 앱을 다시 열어 현재 버전을 확인해 주세요.");
        }
        if (!current.SessionValid)
        {
            throw new IOException("이전 실행부의 부모 인증이 필요합니다.");
        }
        cancellation.ThrowIfCancellationRequested();
        var stopped = await client.SendAsync(new RuntimeRequest
        {
            Command = "stop-runtime",
        }, 6000, CancellationToken.None).ConfigureAwait(false);
        if (!stopped.Ok)
        {
            throw new IOException(
                stopped.Error ?? "이전 실행부를 정상 종료하지 못했습니다.");
        }
        client.Token = null;
        using var deadline = CancellationTokenSource
            .CreateLinkedTokenSource(cancellation);
        // The caller's token and a 12-second limit both end the wait.
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        var lockFile = Path.Combine(client.Root, "runtime.lock");
        while (true)
        {
            deadline.Token.ThrowIfCancellationRequested();
            try
            {
                // An exclusive open succeeds only after the old runtime has released its lock. A
                // sharing IOException means the lock is still held, so the loop retries every 100
                // ms.
                using var _ = new FileStream(
                    lockFile,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None);
                return;
            }
            catch (FileNotFoundException)
            {
                // A missing lock file cannot prove the old runtime exited, so it fails instead of
                // counting as released.
                throw new IOException(
                    "이전 실행부의 종료 상태를 확인하지 못했습니다. 앱을 다시 열어 주세요.");
            }
            catch (IOException)
            {
            }
            await Task.Delay(100, deadline.Token).ConfigureAwait(false);
        }
    }
}
