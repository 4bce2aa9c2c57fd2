/*
 * Immutable result of evaluating schedules at one local time, with upcoming change and
 * warning-window details.
 */
using System;
using KidTimeGuard.Win.Models;
namespace KidTimeGuard.Win.Core.Scheduling;
public sealed record ScheduleEvaluation(ScheduleState State, DateTime LocalTime, DateTime ScheduleDate, DateTime? NextChange, bool? AllowedAfterChange, DateTime? WarningStartsAt, bool InWarningWindow, string? Error=null);
