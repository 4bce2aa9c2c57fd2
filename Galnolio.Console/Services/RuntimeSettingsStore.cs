/*
 * Implements the settings, activity and history stores by sending named commands to the runtime
 * through one client. Load records the migration flag and notice from the reply. Save copies
 * server-assigned fields back into the caller's draft and records usage feedback for display.
 */
using System.Collections.Generic;
using System.IO;
using KidTimeGuard.Win.Models;
using KidTimeGuard.Win.Storage;
using Galnolio.Shared;

namespace KidTimeGuard.Win.Services;

internal sealed class RuntimeSettingsStore(RuntimeClient client)
    : ISettingsStore, IActivityStore, IHistoryStore, ISettingsSaveFeedback
{
    private RuntimeClient client = client;

    public bool WasMigrated { get; private set; }
    public string? LoadNotice { get; private set; }
    public UsageSnapshot? LastSavedUsage { get; private set; }

    public string? SaveNotice { get; private set; }

    public SettingsDraft Load()
    {
        var reply = client.Require(new RuntimeRequest { Command = "get-settings" });
        WasMigrated = reply.WasMigrated;
        LoadNotice = reply.Notice;
        return reply.Draft ?? throw new InvalidDataException("실행부가 설정을 반환하지 않았습니다.");
    }

    public void Save(SettingsDraft draft)
    {
        // These are cleared first so a failed save leaves no feedback from an earlier save.
        LastSavedUsage = null;
        SaveNotice = null;
        var reply = client.Require(new RuntimeRequest { Command = "save-settings", Draft = draft });
        if (reply.Draft is not null)
        {
            // Only revision, change history, schema version and accounting epoch are taken from
            // the reply; the rest of the caller's draft stays as sent.
            draft.Revision = reply.Draft.Revision;
            draft.ChangeHistory = reply.Draft.ChangeHistory;
            draft.SchemaVersion = reply.Draft.SchemaVersion;
            draft.AccountingEpoch = reply.Draft.AccountingEpoch;
        }
        LastSavedUsage = reply.Usage;
        SaveNotice = KidTimeGuard.Win.UI.CarryoverPresentation.SaveResult(reply.Usage);
        WasMigrated = false;
    }

    /// <summary>
    /// A reply without events yields an empty list rather than null, and the history read below
    /// does the same.
    /// </summary>
    public IReadOnlyList<ActivityEvent> ReadLogs()
        => client.Require(new RuntimeRequest { Command = "get-events" }).Events ?? [];

    /// <inheritdoc />
    public IReadOnlyList<SettingsChange> ReadHistory()
        => client.Require(new RuntimeRequest { Command = "get-history" }).History ?? [];
}
