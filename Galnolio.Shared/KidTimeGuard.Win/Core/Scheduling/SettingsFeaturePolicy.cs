/*
 * Chooses the schema version for saving a draft: the lowest one its optional features need, never
 * below its current version.
 */
using System;
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Core.Scheduling;

public static class SettingsFeaturePolicy
{
    /// <summary>
    /// Carryover or epoch needs 5, daily limits need 4, else 3.
    /// </summary>
    public static int RequiredSchema(SettingsDraft draft)
        => draft.WeeklyCarryover is not null || draft.AccountingEpoch is not null ? 5 :
           draft.DailyLimits is not null ? 4 :
           3;

    public static int ForSave(SettingsDraft draft, int minimumSchema = 0) => Math.Max(RequiredSchema(draft), Math.Max(draft.SchemaVersion, minimumSchema));
}
