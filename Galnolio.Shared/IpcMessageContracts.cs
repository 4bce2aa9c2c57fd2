/*
 * Immutable records describing usage, accounting, protection, notice and shutdown state, shaped
 * for System.Text.Json serialization, where the usage record also computes its effective limit
 * from its own fields.
 */
using System.Text.Json.Serialization;

namespace Galnolio.Shared;

/// <summary>
/// The three carry fields default to null, and null values are left out of the written JSON.
/// </summary>
public sealed record UsageSnapshot(
    bool Enabled,
    int LimitMinutes,
    long UsedSeconds,
    long RemainingSeconds,
    DateTimeOffset? ExtraUntilUtc,
    string State,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? CarriedSeconds = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? CarryResetAtUtc = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CarryState = null)
{
    /// <summary>
    /// Computed and not serialized. For example, LimitMinutes 90 with CarriedSeconds 600 gives 5400
    /// + 600 = 6000 seconds. A null or negative carry adds nothing.
    /// </summary>
    [JsonIgnore]
    public long EffectiveLimitSeconds => LimitMinutes * 60L + Math.Max(0L, CarriedSeconds ?? 0L);
}
public sealed record UsageAccountingSnapshot(bool RequiresConfirmation, string ConfirmationId, string Message, long ObservedUsageTicks, bool CanConfirm);
public sealed record ProtectionSnapshot(bool TimeIntegrityWarning, bool SettingsRecovered, bool PolicyUnavailable, string[] Warnings);
public sealed record NoticeSnapshot(string Id, string Phase, DateTimeOffset? DeadlineUtc, bool Demo = false, bool RealShutdown = false, bool Remote = false, bool ForceShutdown = false);
public sealed record ShutdownSnapshot(bool Enabled, string Phase, DateTimeOffset? DeadlineUtc, int? ErrorCode = null);
