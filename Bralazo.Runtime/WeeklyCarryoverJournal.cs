/*
 * Weekly carryover state kept as a record: the required period and zone fields, plus optional
 * settlement fields that default to a ready state with zero day usage.
 */
using System.Text.Json;
using Galnolio.Platform;

namespace Bralazo.Runtime;

public sealed record WeeklyCarryoverJournal(
    string Epoch,
    string Signature,
    string Day,
    string PeriodStart,
    double OpeningSeconds,
    string Zone,
    int ResetWeekday,
    string State = "ready",
    string? CreditFloor = null,
    double DayUsedSeconds = 0,
    string? AwaitingBootId = null,
    bool DeferredSettlement = false);
