using System.Diagnostics.CodeAnalysis;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galnolio.Shared.Activity;

namespace Bralazo.Runtime;

public sealed record CalendarCorrection(
    string Id, DateTimeOffset Before, DateTimeOffset After,
    UsageJournal? UsageCheckpoint = null, string? BootId = null);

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
