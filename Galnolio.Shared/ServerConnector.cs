/*
 * Talks to the parent's HTTPS site for one enrolled PC. It validates the address and stored
 * connection, enrolls with a one-time code, checks the connection, and runs schedule, management
 * and command syncs. Every call goes through PostAsync, which posts JSON to
 * index.php?api=<operation> on one shared HttpClient with an 8-second deadline, rejects redirects
 * and error statuses, caps the body size and parses it. Schedule and management syncs each hold
 * their own one-slot gate, send hints from a ConditionalPayload cache keyed by the connection, and
 * resolve the reply's policy or update envelope through that cache. SyncFailureSummary and
 * SyncResponseMessage turn failures into short status text.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Galnolio.Shared;

/// <summary>
/// Connects this PC to the parent's HTTPS website.
/// </summary>
public sealed class ServerConnector
{
    /// <summary>
    /// One process-wide client, so all instances made with the public constructor share its
    /// connection pool; the internal constructor lets another client be supplied instead.
    /// </summary>
    private static readonly HttpClient SharedClient;
    private readonly HttpClient _client;
    /// <summary>
    /// The last resolved policy's hash, profile content hash and base revision. SyncAsync sends
    /// them as hints on the next schedule sync and resets them to null, null and 0 when no policy
    /// comes back.
    /// </summary>
    private string? _profileKey, _profileHash, _profileContentHash;
    private long _profileRevision;
    /// <summary>
    /// Separate gates let a schedule sync and a management sync run at once on one instance, while
    /// two syncs of the same kind never overlap on their cache fields.
    /// </summary>
    private readonly SemaphoreSlim _scheduleGate = new(1, 1);
    private readonly SemaphoreSlim _managementGate = new(1, 1);
    /// <summary>
    /// Caches keyed per connection; each is cleared when a reply of its kind fails to parse.
    /// </summary>
    private readonly ConditionalPayload _updates = new();
    private readonly ConditionalPayload _policies = new();

    public ServerConnector() { _client = SharedClient; }

    internal ServerConnector(HttpClient client) { _client = client; }

    static ServerConnector()
    {
        // Redirects are off, so PostAsync sees a 3xx itself and rejects it; cookies are off, so
        // requests carry only the bearer token and hint headers.
        var client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 4,
            ConnectTimeout = TimeSpan.FromSeconds(8),
        });
        // No client-wide timeout: PostAsync sets an 8-second deadline per request through a linked
        // token instead.
        client.Timeout = Timeout.InfiniteTimeSpan;
        SharedClient = client;
    }

    /// <summary>
    /// An IOException that keeps the HTTP status, so SyncFailureSummary can pick fixed text by
    /// status while Describe shows the detailed message.
    /// </summary>
    internal sealed class ResponseError(HttpStatusCode status, string message = "서버 요청을 완료하지 못했습니다. 사이트 설치 상태와 연결을 확인해 주세요.") : IOException(message) { internal HttpStatusCode Status { get; } = status; }

    // Fixed status messages avoid echoing arbitrary response bodies to parents.
    internal static string? SyncResponseMessage(HttpStatusCode status) => status switch
    {
        HttpStatusCode.BadRequest => "서버가 동기화 요청 형식을 거부했습니다 (HTTP 400)",
        HttpStatusCode.Unauthorized => "서버가 PC 인증을 거부했습니다 (HTTP 401)",
        HttpStatusCode.Forbidden => "서버가 동기화를 허용하지 않았습니다 (HTTP 403)",
        HttpStatusCode.NotFound => "동기화 서버 경로를 찾지 못했습니다 (HTTP 404)",
        HttpStatusCode.Conflict => "서버가 동기화 변경 충돌을 보고했습니다 (HTTP 409)",
        HttpStatusCode.TooManyRequests => "서버 요청 제한에 도달했습니다 (HTTP 429)",
        HttpStatusCode.InternalServerError => "서버 처리 오류입니다 (HTTP 500)",
        HttpStatusCode.BadGateway => "서버 연결 중계 오류입니다 (HTTP 502)",
        HttpStatusCode.ServiceUnavailable => "서버가 일시적으로 응답할 수 없습니다 (HTTP 503)",
        HttpStatusCode.GatewayTimeout => "서버 연결 중계 시간이 초과됐습니다 (HTTP 504)",
        _ => null,
    };

    public static string SyncFailureSummary(Exception error)
    {
        // Exact type comparison, not is-checks: a subclass of these exception types falls through
        // to the generic waiting text, which is why TaskCanceledException is listed explicitly.
        var type = error.GetType();
        string? message = null;
        if (type == typeof(ResponseError))
        {
            message = SyncResponseMessage(((ResponseError)error).Status);
        }
        else if (type == typeof(OperationCanceledException) || type == typeof(TaskCanceledException))
        {
            message = "서버 응답 시간이 초과됐습니다";
        }
        else if (type == typeof(HttpRequestException))
        {
            var httpError = (HttpRequestException)error;
            // A status-bearing HttpRequestException reuses the status table; for example, status
            // 418 has no entry, so message stays null and the fallback text is returned.
            message = httpError.StatusCode is HttpStatusCode status ? SyncResponseMessage(status) : httpError.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => "서버 이름을 찾지 못했습니다 (DNS)",
                HttpRequestError.SecureConnectionError => "서버 보안 연결을 확인하지 못했습니다 (TLS)",
                _ => "서버에 연결하지 못했습니다",
            };
        }
        // Every result ends with the same note that the last local schedule is kept.
        return message is not null ? message + " · 마지막 로컬 일정 유지" : "서버 연결 대기 · 마지막 로컬 일정 유지";
    }

    public static Uri ScheduleAddress(ServerConnection connection)
    {
        ValidateConnection(connection);
        // The relative reference resolves against the slash-terminated base, so a base path /app/
        // yields /app/?page=schedules&device=<escaped id>.
        return new Uri(ValidateAddress(connection.ServerUrl), "?page=schedules&device=" + Uri.EscapeDataString(connection.DeviceId));
    }

    public static Uri ValidateAddress(string value)
    {
        // Length is checked on the untrimmed value, and Trim applies only to what TryCreate
        // parses. Non-HTTPS schemes, user info, any query and any fragment are rejected.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps || parsed.UserInfo.Length > 0
            || parsed.Query.Length > 0 || parsed.Fragment.Length > 0)
        {
            throw new ArgumentException("서버 주소는 계정 정보·쿼리·#이 없는 HTTPS 주소로 입력해 주세요.");
        }
        // Forces exactly one trailing slash: /app becomes /app/, so relative references like
        // index.php resolve to /app/index.php rather than replacing the last segment.
        return new Uri(parsed.AbsoluteUri.TrimEnd('/') + "/");
    }

    public static void ValidateConnection(ServerConnection value)
    {
        ValidateAddress(value.ServerUrl);
        // Format D is the hyphenated 36-character GUID, and the token must be exactly 43
        // characters from the URL-safe set. ServerVersion must be non-null and at most 40
        // characters, though it may be empty here.
        if (!Guid.TryParseExact(value.DeviceId, "D", out _)
            || value.DeviceToken is null || !Regex.IsMatch(value.DeviceToken, "^[A-Za-z0-9_-]{43}$")
            || value.ServerVersion is null || value.ServerVersion.Length > 40)
        {
            throw new ArgumentException("서버 연결 정보가 올바르지 않습니다.");
        }
    }

    private async Task<JsonDocument> PostAsync(Uri address, string operation, object body, string? accessToken, CancellationToken cancellation, IReadOnlyDictionary<string, string>? hints = null)
    {
        // The linked source fires on caller cancellation or after 8 seconds. Both surface as
        // OperationCanceledException, which Describe and SyncFailureSummary report as a timeout.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        cancellation = deadline.Token;
        // The base must end with a slash, which ValidateAddress guarantees, so that index.php
        // stays under the site path.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(address, "index.php?api=" + operation));
        request.Content = new StringContent(JsonSerializer.Serialize(body, WebSchedule.TransportJson), Encoding.UTF8, "application/json");
        // Enrollment passes null and is the only unauthenticated call; every other call sends the
        // device token as a bearer credential.
        if (accessToken is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (hints is not null) foreach (var (name, value) in hints) request.Headers.Add(name, value);
        // ResponseHeadersRead lets the status and Content-Length be checked before any body is
        // read.
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        // Redirects are refused rather than followed. This is a plain IOException, so
        // SyncFailureSummary gives it the generic waiting text.
        if ((int)response.StatusCode is >= 300 and < 400) throw new IOException("서버가 다른 주소로 이동하려고 했습니다. 정확한 HTTPS 주소를 확인해 주세요.");
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new ResponseError(response.StatusCode, "서버에서 장치 인증을 거부했습니다. 웹에서 연결 상태를 확인해 주세요.");
        if (response.StatusCode == HttpStatusCode.Forbidden) throw new ResponseError(response.StatusCode, "등록 코드가 올바르지 않거나 만료되었습니다. 새 코드를 발급해 주세요.");
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new ResponseError(response.StatusCode, "시도가 많습니다. 5분 후 다시 확인해 주세요.");
        if (response.StatusCode == HttpStatusCode.NotFound) throw new ResponseError(response.StatusCode, "이 주소에서 Galnolio 서버를 찾지 못했습니다. 서버 주소와 사이트 설치 상태를 확인해 주세요.");
        // Any 5xx, including ones absent from SyncResponseMessage, becomes a ResponseError that
        // carries the numeric status.
        if ((int)response.StatusCode >= 500) throw new ResponseError(response.StatusCode, "서버가 요청을 처리하지 못했습니다. 잠시 후 다시 시도하고 계속 실패하면 서버 상태를 확인해 주세요. (HTTP " + (int)response.StatusCode + ")");
        if (!response.IsSuccessStatusCode) throw new ResponseError(response.StatusCode, "서버 요청을 완료하지 못했습니다. 사이트 설치 상태와 연결을 확인해 주세요.");
        // Byte caps per operation: 524,288 for management-sync, 65,536 for schedule-sync and
        // 16,384 for every other operation.
        var maximum = operation == "management-sync" ? 524_288 : operation == "schedule-sync" ? 65_536 : 16_384;
        // A missing Content-Length compares as false, so the streaming check below still enforces
        // the cap.
        if (response.Content.Headers.ContentLength > maximum) throw new IOException("서버 응답이 너무 큽니다.");
        using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false);
            if (read == 0) break;
            // Checked before writing: with the 65,536 cap, sixteen full 4,096-byte reads reach
            // exactly 65,536 and pass, while one more byte throws.
            if (memory.Length + read > maximum) throw new IOException("서버 응답이 너무 큽니다.");
            memory.Write(buffer, 0, read);
        }
        try
        {
            // Depth is capped at 16, and the caller owns and disposes the returned document.
            return JsonDocument.Parse(memory.ToArray(), new JsonDocumentOptions { MaxDepth = 16 });
        }
        catch (JsonException)
        {
            // Parse errors become an IOException, so Describe shows this message.
            throw new IOException("Galnolio 서버 응답을 확인할 수 없습니다. 주소와 설치 상태를 확인해 주세요.");
        }
    }

    /// <summary>Registers this PC with a parent-generated one-time code.</summary>
    public async Task<ServerConnection> EnrollAsync(string url, string code, string deviceName, CancellationToken cancellation = default)
    {
        var address = ValidateAddress(url);
        // Hyphens and spaces are removed before the check, so dash-grouped input in either case
        // normalizes to 20 uppercase hex characters.
        code = code.Replace("-", "", StringComparison.Ordinal).Replace(" ", "", StringComparison.Ordinal).Trim().ToUpperInvariant();
        if (!Regex.IsMatch(code, "^[A-F0-9]{20}$"))
            throw new ArgumentException("웹에서 발급한 20자리 등록 코드를 입력해 주세요.");
        if (string.IsNullOrWhiteSpace(deviceName) || deviceName.Length > 80)
            throw new ArgumentException("PC 이름은 1~80자로 입력해 주세요.");

        // No bearer token is sent; the one-time code in the body is the credential.
        using var response = await PostAsync(address, "enroll", new { code, device_name = deviceName, agent_version = ProductInfo.Version }, null, cancellation);
        try
        {
            var value = response.RootElement;
            // The ! operators let a null field through. ValidateConnection then throws
            // ArgumentException, which the catch turns into an IOException. The stored URL is the
            // normalized address, not the raw input.
            var connection = new ServerConnection(
                address.AbsoluteUri,
                value.GetProperty("device_id").GetString()!,
                value.GetProperty("device_token").GetString()!,
                DateTimeOffset.UtcNow,
                value.GetProperty("server_version").GetString());
            ValidateConnection(connection);
            return connection;
        }
        catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException or ArgumentException or NullReferenceException)
        {
            throw new IOException("서버 등록 응답이 올바르지 않습니다. 웹의 등록 상태를 확인한 뒤 다시 시도해 주세요.");
        }
    }

    /// <summary>Authenticates this exact enrolled connection and refreshes its
    /// website version.</summary>
    public async Task<ServerConnection> CheckAsync(
        ServerConnection connection,
        CancellationToken cancellation = default)
    {
        ValidateConnection(connection);
        using var response = await PostAsync(
            ValidateAddress(connection.ServerUrl),
            "check",
            new { agent_version = ProductInfo.Version },
            connection.DeviceToken,
            cancellation);
        try
        {
            var value = response.RootElement;
            // An IOException thrown here is outside the catch filter and reaches the caller
            // unchanged.
            if (value.GetProperty("device_id").GetString() != connection.DeviceId)
            {
                throw new IOException("서버가 다른 장치 정보를 반환했습니다.");
            }

            // Only LastCheckedAt and ServerVersion change; the record is revalidated so that a
            // null or overlong version is rejected.
            var refreshed = connection with
            {
                LastCheckedAt = DateTimeOffset.UtcNow,
                ServerVersion = value.GetProperty("server_version").GetString(),
            };
            ValidateConnection(refreshed);
            return refreshed;
        }
        catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException or ArgumentException or NullReferenceException)
        {
            throw new IOException("서버의 연결 확인 응답이 올바르지 않습니다.");
        }
    }

    /// <summary>
    /// GetString throws InvalidOperationException for a non-string value, and GetBoolean does the
    /// same for a non-boolean; the sync methods' catch filters turn those into IOException.
    /// </summary>
    private static string? OptionalString(JsonElement value, string name)
        => value.TryGetProperty(name, out var item) ? item.GetString() : null;
    private static bool Flag(JsonElement value, string name) => value.TryGetProperty(name, out var item) && item.GetBoolean();

    // This reply is device-authenticated; bind its device and release to ours.
    private static void ReplyIdentity(JsonElement value, ServerConnection connection)
    {
        // Uses camelCase names, unlike the snake_case enroll and check replies, and also rejects
        // an empty version. Its IOException bypasses the sync catch filters, so the caches are not
        // cleared on a mismatch.
        if (value.GetProperty("deviceId").GetString() != connection.DeviceId
            || value.GetProperty("serverVersion").GetString() is not { Length: > 0 and <= 40 })
        {
            throw new IOException("서버 응답의 PC 정보를 확인할 수 없습니다.");
        }
    }

    public async Task<ScheduleSyncResponse> SyncAsync(
        ScheduleSyncSnapshot snapshot,
        CancellationToken cancellation = default)
    {
        var connection = snapshot.Connection;
        ValidateConnection(connection);
        // WaitAsync sits before the try, so a wait cancelled here throws without releasing a slot
        // it never took.
        await _scheduleGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var key = ConditionalPayload.Key(connection);
            // Hints come from the policy state resolved on the previous successful schedule sync.
            var hints = _policies.Hints(key, _profileHash, _profileContentHash, _profileRevision);
            using var response = await PostAsync(ValidateAddress(connection.ServerUrl), "schedule-sync", new { agent_version = ProductInfo.Version, state = snapshot.Report }, connection.DeviceToken, cancellation, hints).ConfigureAwait(false);
            var root = response.RootElement;
            // Identity is checked before deserializing, so a reply for another device is rejected
            // before the cache is consulted.
            ReplyIdentity(root, connection);
            var result = root.Deserialize<ScheduleSyncResponse>(WebSchedule.Json)
                         ?? throw new IOException("서버의 일정 응답이 비어 있습니다.");
            _profileKey ??= key;
            // Resolve receives the body's policy plus the hash, content hash, revision and
            // unchanged flags from the root, and its result replaces the policy in the returned
            // response.
            var policy = _policies.Resolve(key, result.Policy, OptionalString(root, "policyHash"),
                OptionalString(root, "policyContentHash"), OptionalString(root, "policyRevision"),
                Flag(root, "policyUnchanged"), Flag(root, "policyProfileUnchanged"));
            (_profileHash, _profileContentHash, _profileRevision) = policy is null ? (null, null, 0) : (_policies.Known(key), policy.Profile.Hash(), policy.BaseRevision);
            return result with { Policy = policy };
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException or FormatException)
        {
            // A malformed reply clears the policy cache. Cancellation and HTTP errors are outside
            // the filter and leave the cache intact.
            _policies.Clear();
            throw new IOException("서버의 일정 응답을 확인하지 못했습니다.", error);
        }
        finally { _scheduleGate.Release(); }
    }

    public async Task<ManagementResponse> SyncManagementAsync(ManagementSnapshot snapshot, CancellationToken cancellation = default)
    {
        var connection = snapshot.Connection;
        ValidateConnection(connection);
        await _managementGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var key = ConditionalPayload.Key(connection);
            var hints = new Dictionary<string, string>();
            // Only the update hash is sent as a hint, and the header is omitted when nothing is
            // known for this connection.
            if (_updates.Known(key) is { } updateHash) hints["X-Galnolio-Update-Known"] = updateHash;
            using var response = await PostAsync(
                ValidateAddress(connection.ServerUrl), "management-sync",
                new { agent_version = ProductInfo.Version, report = snapshot.Report }, connection.DeviceToken, cancellation, hints)
                .ConfigureAwait(false);
            var root = response.RootElement;
            ReplyIdentity(root, connection);
            var value = root.Deserialize<ManagementResponse>(WebSchedule.Json)
                        ?? throw new IOException("PC 관리 응답이 비어 있습니다.");
            // AcceptedEvents must be present and hold at most 50 entries. This IOException is
            // outside the catch filter, so the update cache survives it.
            if (value.AcceptedEvents is null || value.AcceptedEvents.Length > 50) throw new IOException("PC 관리 응답을 확인하지 못했습니다.");
            var update = _updates.Resolve(key, value.UpdateEnvelope, OptionalString(root, "updateHash"), Flag(root, "updateUnchanged"));
            return value with { UpdateEnvelope = update };
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException or FormatException)
        {
            // A malformed reply clears the update cache before the error is wrapped.
            _updates.Clear();
            throw new IOException("PC 관리 응답을 확인하지 못했습니다.", error);
        }
        finally { _managementGate.Release(); }
    }

    public async Task<CommandSyncResponse> SyncCommandsAsync(
        CommandSyncSnapshot snapshot,
        CancellationToken cancellation = default)
    {
        var connection = snapshot.Connection;
        ValidateConnection(connection);
        // Command sync takes no gate and keeps no cache, so it may run alongside the other syncs.
        using var response = await PostAsync(
            ValidateAddress(connection.ServerUrl),
            "command-sync",
            new { agent_version = ProductInfo.Version, report = snapshot.Report },
            connection.DeviceToken,
            cancellation);
        // There is no catch here, so a JsonException from Deserialize reaches the caller as is.
        var value = response.RootElement.Deserialize<CommandSyncResponse>(WebSchedule.Json)
                    ?? throw new IOException("웹 종료 명령 응답이 비어 있습니다.");
        // The same identity rule as ReplyIdentity, applied to the typed response's fields instead
        // of the raw JSON.
        if (value.DeviceId != connection.DeviceId || string.IsNullOrEmpty(value.ServerVersion) || value.ServerVersion.Length > 40)
        {
            throw new IOException("웹 종료 명령의 PC 정보를 확인하지 못했습니다.");
        }
        return value;
    }
}
