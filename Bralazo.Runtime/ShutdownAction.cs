/*
 * Defines how a shutdown is requested and reported, and the immutable records that hold shutdown
 * state. A caller invokes IShutdownAction.Request and reads the returned ShutdownResult. Because
 * these are records, their fields are changed by creating copies with `with` expressions.
 */
using System.Diagnostics.CodeAnalysis;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bralazo.Runtime;

/// ErrorCode 258 (WAIT_TIMEOUT) means the native request's delivery is uncertain.
public sealed record ShutdownResult(bool Accepted, int? ErrorCode = null);

public interface IShutdownAction
{
    ShutdownResult Request();
}

/// <summary>
/// The force flag is set through a separate call from Request, so code typed only as
/// IShutdownAction cannot change it.
/// </summary>
public interface IConfigurableShutdownAction : IShutdownAction
{
    void SetForceShutdown(bool force);
}

/// <summary>
/// Records a change from Before to After under an Id; the usage checkpoint and boot id are optional
/// and default to null.
/// </summary>
public sealed record CalendarCorrection(
    string Id, DateTimeOffset Before, DateTimeOffset After,
    UsageJournal? UsageCheckpoint = null, string? BootId = null);

/// <summary>
/// Every parameter has a default, so `new ShutdownJournal()` gives Version 1, Enabled false,
/// Outcome "none" and zero Attempts.
/// </summary>
public sealed record ShutdownJournal(
    int Version = 1,
    bool Enabled = false,
    DateTimeOffset? ActivationDeadline = null,
    bool Attempted = false,
    string Outcome = "none",
    int? ErrorCode = null,
    bool ClockPaused = false,
    DateTimeOffset? LastObservedUtc = null,
    string? ZoneKey = null,
    string? BootId = null,
    TrustedClockAnchor? TrustedClock = null,
    bool TimeWarning = false,
    int Attempts = 0,
    DateTimeOffset? LastAttemptUtc = null,
    bool AwaitingFirstPolicy = false,
    string? StartupGraceBootId = null,
    bool NativeRequestIssued = false,
    CalendarCorrection? PendingCalendarCorrection = null,
    DateTimeOffset? LegacyVerificationGraceUntilUtc = null,
    string? LegacyVerificationGraceBootId = null,
    bool NativeDeliveryConfirmed = false,
    string? NativeDeliveryBootId = null,
    bool NativeDeliveryEvidenceBound = false);

/// <summary>
/// Unlike ShutdownJournal, the first nine parameters have no defaults and must be supplied on every
/// construction.
/// </summary>
public sealed record RemoteShutdownJournal(
    int Format,
    string? Connection,
    string? BootId,
    string? CredentialId,
    Galnolio.Shared.RemoteShutdownReceipt? Receipt,
    DateTimeOffset? LastObservedUtc,
    TrustedClockAnchor? TrustedClock,
    bool TimeWarning,
    int Attempts,
    DateTimeOffset? LastAttemptUtc = null,
    DateTimeOffset? ScheduledAt = null,
    string? NativeIssuedBootId = null,
    string? ConfirmedNativeBootId = null,
    bool NewBootNeedsTime = false);
