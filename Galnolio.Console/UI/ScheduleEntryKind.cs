/*
 * Kinds of schedule entry; Allow shares Whitelist's value, so the two compare equal.
 */
namespace KidTimeGuard.Win.UI;

internal enum ScheduleEntryKind
{
    Whitelist,
    Allow = Whitelist,
    Blacklist,
    DailyLimit
}
