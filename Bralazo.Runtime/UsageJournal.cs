/*
 * Positional records holding usage accounting state, shaped for System.Text.Json serialization,
 * with UsageJournal nesting the smaller reference and fault records below. Every UsageJournal
 * parameter has a default, so callers supply only the values that differ.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Bralazo.Runtime;

/// <summary>
/// MemoryDistribution carries an unconditional JsonIgnore, so it never reaches JSON and comes back
/// null after a round trip. WeeklyCarryover is left out of the output only when it is null.
/// </summary>
public sealed record UsageJournal(
    int Version = 1,
    string Day = "",
    double UsedSeconds = 0,
    DateTimeOffset? ExtraUntilUtc = null,
    string? BootId = null,
    long Counter = 0,
    long Frequency = 0,
    bool LoggedIn = false,
    RemoteExtraJournal? RemoteExtra = null,
    long ExtraRevision = 0,
    ProvisionalUsageBackup? CalendarBackup = null,
    string? AppliedCalendarCorrectionId = null,
    double? CurrentBootUsedSeconds = null,
    ObservedUsageSpan[]? CurrentBootUsageSpans = null,
    double UnconfirmedPreviousBootSeconds = 0,
    bool UnconfirmedCalendarObserved = false,
    double CurrentBootUntrackedSeconds = 0,
    DateTimeOffset? CurrentBootUntrackedUntilUtc = null,
    UsageDistributionReference? Distribution = null,
    UsageAccountingFault? AccountingFault = null,
    long ObservedUsageTicks = 0,
    double ConfirmedBaselineSeconds = 0,
    DateTimeOffset? DayStartedAtUtc = null,
    DateTimeOffset? DayEndsAtUtc = null,
    UsageBaselineBound? BaselineBound = null,
    [property: System.Text.Json.Serialization.JsonIgnore]
    ObservedUsageSpan[]? MemoryDistribution = null,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    WeeklyCarryoverJournal? WeeklyCarryover = null);

/// <summary>
/// Record equality compares Slot, Revision and Sha256 by value, and nothing here checks their
/// format.
/// </summary>
public sealed record UsageDistributionReference(
    int Slot,
    string Revision,
    string Sha256);

/// <summary>
/// Id and Reason are plain unvalidated strings.
/// </summary>
public sealed record UsageAccountingFault(
    string Id,
    string Reason);
