/*
 * Holds a JSON snapshot of a child's time state, plus a per-connection cache that lets a client
 * skip re-downloading an unchanged schedule. ConditionalPayload keeps the last payload text, its
 * lowercase hex SHA-256 hash, and the connection key it arrived under. Hints turns a known hash
 * into request headers. Resolve either returns the cached text or checks and stores fresh text,
 * clearing the cache and throwing IOException on any mismatch.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnolio.Shared;

public sealed record ChildTimeInfo(
    DateTimeOffset CheckedAtUtc,
    string State,
    string Message,
    string LogicalDay,
    string DayBoundary,
    bool ScheduleEnabled,
    bool DailyLimitEnabled,
    int DailyLimitMinutes,
    long UsedSeconds,
    long RemainingDailySeconds,
    long? RemainingContinuousSeconds,
    DateTimeOffset? NextAllowedAtUtc,
    DateTimeOffset? NextBlockedAtUtc,
    string NextAllowedLabel,
    string NextBlockedLabel,
    ChildTimeWindow[] TodayWindows,
    string ServerState,
    DateTimeOffset? ServerCheckedAtUtc,
    DateTimeOffset? ScheduleUpdatedAtUtc,
    string? ServerCheckedLabel = null,
    string? ScheduleUpdatedLabel = null,
    string? ControlState = null,
    string? ControlMessage = null,
    long? HoldRemainingSeconds = null,
    DateTimeOffset? NextDayBoundaryAtUtc = null,
    string? NextDayBoundaryLabel = null,
    string? CheckedAtLabel = null,
    bool UsageRequiresConfirmation = false,
    long? CarriedSeconds = null,
    DateTimeOffset? CarryResetAtUtc = null,
    string? CarryResetLabel = null,
    string? CarryState = null) {
    /// <summary>
    /// These properties redeclare the positional parameters so the attribute applies; a null value
    /// is left out of written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? CarriedSeconds { get; init; } = CarriedSeconds;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? CarryResetAtUtc { get; init; } = CarryResetAtUtc;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CarryResetLabel { get; init; } = CarryResetLabel;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CarryState { get; init; } = CarryState;
}

internal sealed class ConditionalPayload {
    /// <summary>
    /// The three fields are set together on success and cleared together, so the cache is either
    /// complete or empty.
    /// </summary>
    private string? _key;
    private string? _hash;
    private string? _payload;

    internal static string Key(ServerConnection connection) =>
        Hash(ServerConnector.ValidateAddress(connection.ServerUrl).AbsoluteUri + "|" +
            connection.DeviceId + "|" + connection.DeviceToken);

    internal static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).
            ToLowerInvariant();

    internal string? Known(string key) => key == _key ? _hash : null;

    internal void Clear() => _key = _hash = _payload = null;

    /// <summary>
    /// Returns null, meaning no conditional headers, unless hash equals the hash cached for this
    /// same key; a null contentHash is sent as an empty value.
    /// </summary>
    internal IReadOnlyDictionary<string, string>? Hints(string key, string? hash, string? contentHash, long revision) =>
        hash is null || Known(key) != hash ? null : new Dictionary<string, string> {
            ["X-Galnolio-Policy-Known"] = hash,
            ["X-Galnolio-Policy-Content-Known"] = contentHash ?? "",
            ["X-Galnolio-Policy-Revision"] = revision.ToString(CultureInfo.InvariantCulture) };

    internal RemoteSchedule? Resolve(string key, RemoteSchedule? policy, string? hash, string? contentHash, string? revision, bool unchanged, bool profileUnchanged) {
        // When either flag is set, the cached text is returned instead of the serialized policy.
        var payload = Resolve(key, policy is null ? null : JsonSerializer.Serialize(policy, WebSchedule.TransportJson), hash, unchanged || profileUnchanged);
        return payload is null ? null : JsonSerializer.Deserialize<RemoteSchedule>(payload, WebSchedule.Json);
    }

    internal string? Resolve(string key, string? payload, string? hash, bool unchanged) {
        if (unchanged) {
            // An unchanged reply must have no body and match the cached key and hash, else the
            // cache is dropped.
            if (payload is not null || key != _key || hash is null || hash != _hash || _payload is null) {
                Clear();
                throw new IOException("서버 캐시 확인이 일치하지 않습니다. 다음 연결에서 전체 정보를 다시 받습니다.");
            }
            return _payload;
        }
        if (payload is null) {
            Clear();
            // A hash without a body is an error; with neither, null is returned.
            if (hash is not null)
                throw new IOException("서버의 변경 정보가 누락되었습니다.");
            return null;
        }
        // The stored hash is always computed locally, so the cache fills even when the server
        // sends no hash.
        string actual = Hash(payload);
        if (hash is not null && hash != actual) {
            Clear();
            throw new IOException("서버 변경 정보의 해시가 일치하지 않습니다.");
        }
        _key = key;
        _hash = actual;
        _payload = payload;
        return payload;
    }
}
