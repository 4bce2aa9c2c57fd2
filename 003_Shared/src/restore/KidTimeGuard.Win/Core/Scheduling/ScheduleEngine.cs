using System.Text.Json.Serialization;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Core.Scheduling;

public enum ScheduleState { Disabled, NeedsSetup, Invalid, Allowed, Blocked }
