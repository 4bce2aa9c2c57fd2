/*
 * Reads the update status report and the update job journal, checks them, and merges them into the
 * status shown on the management screen or sent by upload. ReadOptionalReport checks the state
 * vocabulary and field lengths. ValidFields adds format checks on versions, request ids and wait
 * reasons. ReadJob rejects job records that lack required parts. ForManagement reads the job
 * before the report, so a later read failure still yields PendingRecovery carrying that job's
 * version. Quarantine moves a bad record aside under a unique name, and InspectForMaintenance
 * turns format failures into a corrupt flag.
 */
using Galnolio.Platform;
using Galnolio.Shared;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bralazo.Runtime;

internal static partial class UpdateAuxiliaryRecords
{
    /// <summary>
    /// ForManagement catches exactly these exceptions and returns a recovery report instead of
    /// failing.
    /// </summary>
    internal static bool IsReadFailure(Exception error) =>
        error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException;

    /// <summary>
    /// A null read becomes a "disabled" report with every other field null, so callers never
    /// receive null.
    /// </summary>
    internal static UpdateReport ReadReport(string file) =>
        ReadOptionalReport(file) ?? new("disabled", null, null, null, null);

    private static UpdateReport? ReadOptionalReport(string file)
    {
        var report = JsonJournal.Read<UpdateReport>(file, maximumBytes: 8192);
        if (report is null) return null;
        // A state outside this list invalidates the whole record rather than being mapped to
        // another state.
        bool knownState = report.State is "disabled" or "applying" or "idle" or "downloading" or
            "rolled-back" or "waiting" or "up-to-date" or "failed" or "completed" or "recovery-required";
        // Each of the four label fields is capped at 512 characters and Error at 2048; a
        // 600-character WaitReason throws here, before any format check.
        if (!knownState || new[] { report.TargetVersion, report.SuccessfulVersion, report.RequestId, report.WaitReason }
            .Any(v => v?.Length > 512) || report.Error?.Length > 2048)
            throw new InvalidDataException("업데이트 상태 기록의 내용을 확인할 수 없습니다.");
        return report;
    }

    internal static UpdateReport ReadValidatedReport(string file)
    {
        var report = ReadReport(file);
        if (!ValidFields(report))
            throw new InvalidDataException("업데이트 상태 기록의 버전·요청·안내 내용을 확인할 수 없습니다.");
        return report;
    }

    /// <summary>
    /// Null passes; otherwise three dot-separated groups of 1–4 digits, so "1.2.30" passes while
    /// "1.2" and "v1.2.3" fail, and \z rejects a trailing newline.
    /// </summary>
    private static bool VersionLabel(string? value) =>
        value is null || Regex.IsMatch(value, @"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}\z");
    /// <summary>
    /// Unlike VersionLabel, null fails here; only lowercase hex in 8-4-4-4-12 layout passes, the
    /// all-zero id is excluded, and uppercase hex fails.
    /// </summary>
    private static bool RequestIdLabel(string? value) =>
        value is not null && Regex.IsMatch(value, @"\A[a-f0-9]{8}-(?:[a-f0-9]{4}-){3}[a-f0-9]{12}\z") &&
        value != "00000000-0000-0000-0000-000000000000";

    private static bool ValidFields(UpdateReport report) =>
        VersionLabel(report.TargetVersion) && VersionLabel(report.SuccessfulVersion) &&
        (report.RequestId is null || RequestIdLabel(report.RequestId)) &&
        report.WaitReason is null or "control-recovery" or "shutdown-history-unknown" or "clock-confirmation" or
            "shutdown-pending" or "parent-settings" or "schedule";

    internal static UpdateJob? ReadJob(string file)
    {
        var job = JsonJournal.Read<UpdateJob>(file, maximumBytes: 1048576);
        // A null Connection gives null != 64 and is rejected as well; TargetVersion must be
        // present and version-shaped.
        if (job is not null && (job.Envelope is null || job.Package is null || job.PreviousRuntime is null ||
            job.Connection?.Length != 64 || job.TargetVersion is null || !VersionLabel(job.TargetVersion) ||
            job.Phase is not ("staged" or "handoff" or "applying" or "completed" or "rolled-back" or "recovery-required")))
            throw new InvalidDataException("업데이트 작업 기록의 내용을 확인할 수 없습니다.");
        return job;
    }

    /// <summary>
    /// Returns the manual request's Id only when every check matches this job, otherwise null;
    /// ForManagement treats null as a mismatched checkpoint.
    /// </summary>
    internal static string? CheckpointRequestId(UpdateJob job)
    {
        var request = job.ManualRequest;
        // Revision must fall in 1..9007199254740991, and EnvelopeHash must equal the hash of this
        // job's Envelope, which ties the request to the staged envelope.
        return request is not null && RequestIdLabel(request.Id) &&
            request.Revision is >= 1 and <= 9007199254740991 &&
            request.TargetVersion == job.TargetVersion && VersionLabel(request.TargetVersion) &&
            request.CredentialId is not null && Regex.IsMatch(request.CredentialId, @"\A[a-f0-9]{64}\z") &&
            request.EnvelopeHash is not null && Regex.IsMatch(request.EnvelopeHash, @"\A[a-f0-9]{64}\z") &&
            request.EnvelopeHash == ManualUpdateInbox.Hash(job.Envelope)
                ? request.Id
                : null;
    }

    private static UpdateReport Unavailable() => new(
        "recovery-required", null, null, null,
        "업데이트 보조 기록을 읽지 못했습니다. 부모 인증 후 설치 파일에서 복구를 실행해 주세요. 설정과 시간 제한은 유지됩니다.");

    private static UpdateReport PendingRecovery(UpdateJob job) => new(
        "recovery-required", VersionLabel(job.TargetVersion) ? job.TargetVersion : null, null, null,
        "업데이트 작업은 남아 있지만 진행 상태를 확인하지 못했습니다. 부모 인증 후 복구를 실행해 주세요. 설정과 시간 제한은 유지됩니다.");

    /// <summary>
    /// A null job gives false; in these phases the job takes precedence over whatever the report
    /// claims.
    /// </summary>
    internal static bool OwnsUnresolvedRecovery(UpdateJob? job) => job?.Phase is "handoff" or "applying" or "recovery-required";

    // 관리 화면 캐시가 실행 상태를 추측하지 않도록, 실제로 전송하는 순간에만 확인한다.
    internal static UpdateReport ForUpload(UpdateReport report, string runningVersion)
    {
        if (!ValidFields(report)) return Unavailable();
        // && binds tighter than ||, so the report passes unchanged unless it is "completed"
        // without matching the running version on both fields with CompletedAt set; completed for
        // "1.2.3" while running "1.2.2" is reset to idle.
        if (report.State != "completed" || report.TargetVersion == runningVersion &&
            report.SuccessfulVersion == runningVersion && report.CompletedAt is not null) return report;
        // SuccessfulVersion and the timestamps are kept; only the in-flight fields are cleared.
        return report with
        {
            State = "idle", TargetVersion = null, RequestId = null, WaitReason = null, Error = null
        };
    }

    internal static UpdateReport ForManagement(string root, UpdateReport fallback, bool? automaticEnabled = null)
    {
        // Declared outside the try so the catch can still use a job that was read before the
        // failure.
        UpdateJob? job = null;
        try
        {
            job = ReadJob(Path.Combine(root, "auto-update-job.json"));
            var report = ReadOptionalReport(Path.Combine(root, "auto-update-report.json"));
            // With no report and no job, "idle" appears only when automaticEnabled is explicitly
            // true; null or false both give "disabled".
            if (report is null)
                return job is null ? new(automaticEnabled == true ? "idle" : "disabled", null, null, null, null) : PendingRecovery(job);
            if (!ValidFields(report))
                return job is null ? Unavailable() : PendingRecovery(job);
            // 실제 확인 창에서 남은 이전 작업으로 현재 재부팅 한도를 가리지 않는다.
            bool ownsRecovery = OwnsUnresolvedRecovery(job);
            // The report must match the owning job's target version and request id (both null also
            // matches) and be in one of three states; any mismatch shows pending recovery.
            if (ownsRecovery && (report.TargetVersion != job.TargetVersion ||
                (job.ManualRequest is not null && CheckpointRequestId(job) is null) ||
                report.RequestId != job.ManualRequest?.Id ||
                report.State is not ("waiting" or "applying" or "recovery-required")))
                return PendingRecovery(job);
            if (ownsRecovery && job.Phase == "recovery-required" && report.State != "recovery-required")
                return PendingRecovery(job);
            // After handoff, a "waiting" report is shown as "applying" and its wait reason is
            // dropped.
            if (ownsRecovery && job.Phase is "handoff" or "applying" && report.State == "waiting")
                return report with { State = "applying", WaitReason = null };
            // A null job gives a null Phase, which also fails this pattern and leads to
            // Unavailable.
            if (report.State == "applying" && job?.Phase is not ("handoff" or "applying"))
                return Unavailable();
            if (job?.Phase is "completed" or "rolled-back" && report.TargetVersion == job.TargetVersion &&
                UpdateReportTransitions.IsPreparation(report.State))
                return Unavailable();
            // Only "disabled" and "idle" follow the current automatic setting; other states pass
            // through.
            if (automaticEnabled is { } enabled && report.State is "disabled" or "idle")
                report = report with { State = enabled ? "idle" : "disabled" };
            return report;
        }
        catch (Exception error) when (IsReadFailure(error)) { return job is null ? Unavailable() : PendingRecovery(job); }
    }

    internal static string Quarantine(string file)
    {
        ServiceLayout.RejectReparsePoints(file);
        // The name becomes the original path plus ".quarantine-", 32 hex digits and ".json", so
        // repeated quarantines of the same file do not collide.
        var quarantine = file + ".quarantine-" + Guid.NewGuid().ToString("N") + ".json";
        ServiceLayout.RejectReparsePoints(quarantine);
        try
        {
            File.Move(file, quarantine);
            return quarantine;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The path is added to the message and the original error is kept as the inner
            // exception.
            throw new IOException("손상된 업데이트 기록을 보존할 수 없어 복구를 중단했습니다. 파일 사용·권한을 확인한 뒤 다시 시도해 주세요: " + file, error);
        }
    }

    /// <summary>
    /// Only JsonException and InvalidDataException set corrupt; IO and access errors still
    /// propagate, unlike IsReadFailure.
    /// </summary>
    internal static T? InspectForMaintenance<T>(string file, Func<string, T?> read, out bool corrupt)
        where T : class
    {
        corrupt = false;
        try { return read(file); }
        catch (Exception error) when (error is JsonException or InvalidDataException)
        {
            corrupt = true;
            return null;
        }
    }
}
