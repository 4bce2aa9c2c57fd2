/*
 * Defines shared control-state types: a shutdown delivery state enum with its JSON wire names,
 * immutable snapshot records for readiness, recovery, time and emergency-pause status, and an
 * IOException for unreadable parent authentication storage. The records only carry data, and their
 * one piece of logic is the derived readiness properties, which treat a null block reason as
 * permission.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galnolio.Shared;

/// <summary>
/// Serialized as the string names given below rather than as a number.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ShutdownDeliveryState>))]
public enum ShutdownDeliveryState
{
    [JsonStringEnumMemberName("none")] None,
    [JsonStringEnumMemberName("reserved")] Reserved,
    [JsonStringEnumMemberName("delivery_attempted_final")] DeliveryAttemptedFinal,
    [JsonStringEnumMemberName("delivery_rejected_final")] DeliveryRejectedFinal,
    [JsonStringEnumMemberName("delivery_unknown")] DeliveryUnknown,
    [JsonStringEnumMemberName("harvested")] Harvested,
    [JsonStringEnumMemberName("closed")] Closed,
    /// <summary>
    /// From here on the members are aliases: each takes the numeric value of a canonical member
    /// above and repeats its wire name, so any alias holds the same value as its canonical member.
    /// </summary>
    [JsonStringEnumMemberName("delivery_attempted_final")] Confirmed = DeliveryAttemptedFinal,
    [JsonStringEnumMemberName("delivery_attempted_final")] Sent = Confirmed,
    [JsonStringEnumMemberName("delivery_attempted_final")] RequestDelivered = Confirmed,
    [JsonStringEnumMemberName("delivery_attempted_final")] DeliveredCannotCancel = Confirmed,
    [JsonStringEnumMemberName("delivery_attempted_final")] ShutdownAccepted = Confirmed,
    [JsonStringEnumMemberName("delivery_attempted_final")] RequestedMachineStateUnknown = Confirmed,
    [JsonStringEnumMemberName("delivery_attempted_final")] ConfirmedShutdownMayBeSuspended = Confirmed,
    [JsonStringEnumMemberName("delivery_unknown")] Uncertain = DeliveryUnknown,
    [JsonStringEnumMemberName("delivery_unknown")] InDoubt = Uncertain,
    [JsonStringEnumMemberName("delivery_unknown")] Unknown = Uncertain,
    [JsonStringEnumMemberName("delivery_unknown")] RequestedNotConfirmedByConsole = Uncertain,
    [JsonStringEnumMemberName("delivery_unknown")] CancellationRequested = Uncertain,
    [JsonStringEnumMemberName("delivery_rejected_final")] Failed = DeliveryRejectedFinal
}

public sealed record ControlReadinessSnapshot(
    bool BootKnown,
    bool NativeRequestIssued,
    bool ShutdownHistoryUncertain,
    ShutdownDeliveryState DeliveryState,
    string? GrantExtraTimeBlockReason,
    string? GrantExtraTimeBlockMessage,
    string? CancelExtraTimeBlockReason,
    string? CancelExtraTimeBlockMessage)
{
    /// <summary>
    /// Permission is derived, not stored: a null reason means allowed, and the message fields only
    /// explain a block.
    /// </summary>
    public bool CanGrantExtraTime => GrantExtraTimeBlockReason is null;
    public bool CanCancelExtraTime => CancelExtraTimeBlockReason is null;
    public bool UsageConfirmationReadinessKnown { get; init; }
    public string? ConfirmUsageBlockReason { get; init; }
    public string? ConfirmUsageBlockMessage { get; init; }
    /// <summary>
    /// Unlike the extra-time checks, this also needs UsageConfirmationReadinessKnown, which is
    /// false unless set in an initializer, so such a snapshot never allows confirmation.
    /// </summary>
    public bool CanConfirmUsage => UsageConfirmationReadinessKnown && ConfirmUsageBlockReason is null;
}

public sealed record ControlRecoverySnapshot(bool Required, string? RecoveryId, string[] Stores, bool CanRepair, string? Message);

public sealed class AuthenticationStorageException : IOException
{
    public AuthenticationStorageException(Exception inner)
        : base("부모 인증 저장 정보를 확인할 수 없어 관리 서비스를 시작하거나 부모 인증으로 복구할 수 없습니다. 제한이 계속 적용된다고 보장할 수 없습니다. 현재 파일을 보존하고 Windows 관리자에게 인증 자료 복구를 요청해 주세요.", inner) { }
    /// <summary>
    /// A fixed machine-readable code reported alongside the base message.
    /// </summary>
    public string Code => "AUTH_STORAGE_UNAVAILABLE";
}

public sealed record ControlTimeContext(bool CalendarReady, DateTimeOffset UtcNow, string BootId, string? LocalTimeLabel = null, string? TimeZoneId = null);

public sealed record EmergencyPauseSnapshot(string State, bool BootKnown, bool UsedThisBoot, int HoldRemainingSeconds, bool NativeRequestAlreadyIssued);
