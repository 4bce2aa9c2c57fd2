/*
 * Maps a connection exception to a fixed Korean message for parents, choosing by exception type
 * and, for HTTP failures, by the HttpRequestError kind.
 */
using System;
using System.IO;
using System.Net.Http;

namespace Galnolio.Shared;

/// <summary>Parent-facing copy for connection failures.</summary>
public static class ServerConnectionErrors
{
    /// <summary>
    /// TaskCanceledException derives from OperationCanceledException, so timeouts land in the first
    /// arm; IOException covers ResponseError, whose message is already chosen per status, and
    /// ArgumentException carries the validation text.
    /// </summary>
    public static string Describe(Exception error) => error switch
    {
        OperationCanceledException => "서버가 제한 시간 안에 응답하지 않았습니다. 인터넷 연결과 서버 상태를 확인한 뒤 다시 시도해 주세요. 로컬 일정은 유지됩니다.",
        HttpRequestException http => http.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError => "서버 주소를 찾지 못했습니다. HTTPS 주소의 철자와 인터넷 연결을 확인해 주세요.",
            HttpRequestError.SecureConnectionError => "서버의 HTTPS 보안 연결을 확인하지 못했습니다. PC 날짜·시각과 서버 인증서를 확인해 주세요.",
            _ => "서버에 연결하지 못했습니다. 인터넷 연결과 서버 주소를 확인한 뒤 다시 시도해 주세요. 로컬 일정은 유지됩니다."
        },
        UnauthorizedAccessException => "이 PC에 연결 정보를 저장할 권한이 없습니다. 서비스 상태를 확인한 뒤 다시 시도해 주세요.",
        IOException or ArgumentException => error.Message,
        _ => "서버 연결을 완료하지 못했습니다. 연결 상태를 확인하고 다시 시도해 주세요.",
    };
}
