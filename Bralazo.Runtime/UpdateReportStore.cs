/*
 * Persists update reports as JSON journals, and keeps the prior report in a previous-attempt file
 * when it is being replaced. ConfirmVerifiedInstallation loads the report and any pending job
 * under the install root, asks UpdateReportTransitions for the next report, and stores it through
 * Write.
 */
using Galnolio.Platform;
using Galnolio.Shared;

namespace Bralazo.Runtime;

public static class UpdateReportStore
{
    public static string PreviousAttemptPath(string reportFile) => reportFile + ".previous-attempt.json";

    public static void Write(string reportFile, UpdateReport report)
    {
        var current = UpdateAuxiliaryRecords.ReadReport(reportFile);
        // The old report is archived only when it was failed, rolled-back, recovery-required,
        // applying, downloading or waiting and the new report changes state or target version; for
        // example, failed 2.0.0 replaced by idle 2.0.0 is archived.
        if ((current.State is "failed" or "rolled-back" or "recovery-required" or "applying" || UpdateReportTransitions.IsPreparation(current.State))
            && (current.State != report.State || current.TargetVersion != report.TargetVersion))
            JsonJournal.Write(PreviousAttemptPath(reportFile), current);
        JsonJournal.Write(reportFile, report);
    }

    public static bool ConfirmVerifiedInstallation(string root, string version)
    {
        var reportFile = Path.Combine(root, "auto-update-report.json");
        var current = UpdateAuxiliaryRecords.ReadReport(reportFile);
        var pending = JsonJournal.Read<UpdateJob>(Path.Combine(root, "auto-update-job.json"));
        var updated = UpdateReportTransitions.ConfirmVerifiedInstallation(current, version,
            new UpdateWorkOwnership(PreparationRunning: false, PackagePending: pending is not null && pending.Phase is not ("completed" or "rolled-back")));
        // Null means the transition was refused, so nothing is written.
        if (updated is null) return false;
        Write(reportFile, updated);
        return true;
    }
}
