/*
 * Five schedule states plus aliases that reuse their values, so an alias always equals its base
 * state.
 */
using System.Text.Json.Serialization;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Core.Scheduling;

public enum ScheduleState
{
    Disabled, NeedsSetup, Invalid, Allowed, Blocked,
    Active = Allowed, ShutdownDue = Blocked, Unconfigured = NeedsSetup, Empty = NeedsSetup, Unlimited = Disabled, Unrestricted = Disabled
}
