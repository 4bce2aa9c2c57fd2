/*
 * Contracts for loading and saving settings drafts, with migration and notice reporting, and for
 * reading settings history and activity logs.
 */
using KidTimeGuard.Win.Models;

namespace KidTimeGuard.Win.Storage;

public interface ISettingsStore
{
    SettingsDraft Load();
    void Save(SettingsDraft draft);
    bool WasMigrated { get; }
    string? LoadNotice { get; }
}

public interface ISettingsSaveFeedback
{
    string? SaveNotice { get; }
}

public interface IHistoryStore
{
    IReadOnlyList<SettingsChange> ReadHistory();
}

public interface IActivityStore
{
    IReadOnlyList<ActivityEvent> ReadLogs();
}
