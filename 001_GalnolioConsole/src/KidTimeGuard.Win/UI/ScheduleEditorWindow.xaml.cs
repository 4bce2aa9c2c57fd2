namespace KidTimeGuard.Win.UI;

internal enum ScheduleEntryKind
{
    Whitelist,
    Blacklist,
    DailyLimit
}
