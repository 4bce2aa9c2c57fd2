using Galnolio.Shared;

namespace Bralazo.Runtime;

public readonly record struct UpdateWorkOwnership(bool PreparationRunning, bool PackagePending)
{
    public bool HasWork => PreparationRunning || PackagePending;
}

public static class UpdateReportTransitions
{
    /// <summary>
    /// Any phase other than completed, rolled-back or staged is relevant. A staged job with missing
    /// or unparsable fields is also treated as relevant. Otherwise it matters only when the
    /// connection and runtime match and its target is newer than the installed version: staged
    /// 2.0.0 over installed 2.0.0 gives false.
    /// </summary>
    public static bool HasRelevantPendingPackage(UpdateJob? pending, string connection, string currentRuntime, string installedVersion)
    {
        if (pending is null || pending.Phase is "completed" or "rolled-back") return false;
        if (pending.Phase != "staged") return true;
        if (string.IsNullOrEmpty(pending.Connection)
            || string.IsNullOrEmpty(pending.PreviousRuntime)
            || !ValidVersion(pending.TargetVersion, out var target)
            || !Version.TryParse(installedVersion, out var installed))
            return true;
        return pending.Connection == connection
               && pending.PreviousRuntime.Equals(currentRuntime, StringComparison.OrdinalIgnoreCase)
               && target > installed;
    }

    /// <summary>
    /// Applying and final outcome states are left untouched. Any other state becomes a
    /// clock-confirmation wait, with the error and check time cleared.
    /// </summary>
    public static UpdateReport AwaitControlReadiness(UpdateReport current)
        => current.State == "applying" || IsOutcome(current.State)
            ? current
            : current with
            {
                State = "waiting",
                WaitReason = "clock-confirmation",
                Error = null,
                CheckedAt = null,
            };

    public static UpdateReport? ConfirmInstalledVersion(UpdateReport current, string version, DateTimeOffset now, bool hasPendingPackage = false)
        => ConfirmInstalledVersion(current, version, now, new UpdateWorkOwnership(PreparationRunning: false, PackagePending: hasPendingPackage));

    public static UpdateReport? ConfirmInstalledVersion(UpdateReport current, string version, DateTimeOffset now, UpdateWorkOwnership ownership)
    {
        if (!ValidVersion(version, out var installed)) return null;
        var waitingForClock = current.State == "waiting" && current.WaitReason == "clock-confirmation";
        // While work is owned, the only allowed change is ending a clock wait by stamping the
        // check time; any other case is refused.
        if (ownership.HasWork)
            return waitingForClock ? current with { WaitReason = null, CheckedAt = now } : null;
        // A download or wait whose target is newer than the installed version was cut short, so it
        // is marked failed rather than up-to-date.
        if (IsPreparation(current.State) && IsFutureTarget(current, installed))
            return InterruptedPreparation(current);
        // Only these cases may be promoted: disabled, idle, a clock wait, a failure already met by
        // the installed version, a remaining preparation, or up-to-date with a different version.
        // Up-to-date 1.4.0 confirmed at 1.4.0 returns null, so no rewrite occurs.
        if (current.State is not ("disabled" or "idle")
            && !waitingForClock
            && !SettledFailure(current, version)
            && !(IsPreparation(current.State)
                 || (current.State == "up-to-date" && current.TargetVersion != version)))
            return null;
        return current with { State = "up-to-date", TargetVersion = version, CheckedAt = now, Error = null, WaitReason = null };
    }

    public static UpdateReport? ConfirmVerifiedInstallation(UpdateReport current, string version, bool hasPendingPackage)
        => ConfirmVerifiedInstallation(current, version, new UpdateWorkOwnership(PreparationRunning: false, PackagePending: hasPendingPackage));

    public static UpdateReport? ConfirmVerifiedInstallation(UpdateReport current, string version, UpdateWorkOwnership ownership)
    {
        // Only a failed, downloading or waiting report can be confirmed, and only with no owned
        // work and a valid version.
        if (ownership.HasWork || (current.State is not "failed" and not "downloading" and not "waiting") || !ValidVersion(version, out var target)) return null;
        // A newer target turns a preparation into a failure. A failed report, for example target
        // 2.0.0 with version 1.9.0, is left as is.
        if (IsFutureTarget(current, target)) return IsPreparation(current.State) ? InterruptedPreparation(current) : null;
        return current with
        {
            State = "idle",
            TargetVersion = version,
            CheckedAt = null,
            Error = null,
            WaitReason = null,
        };
    }

    public static bool IsPreparation(string state) => state is "downloading" or "waiting";

    /// <summary>
    /// A missing build is reported as -1 and a missing revision as -1, which the checks reject and
    /// require respectively.
    /// </summary>
    private static bool ValidVersion(string value, out Version version)
        => Version.TryParse(value, out version) && version.Build >= 0 && version.Revision == -1;

    private static bool IsFutureTarget(UpdateReport current, Version installed)
        => ValidVersion(current.TargetVersion, out var target) && target > installed;

    private static UpdateReport InterruptedPreparation(UpdateReport current)
        => current with
        {
            State = "failed",
            Error = "이전 업데이트 준비가 중단되었습니다. 현재 설치 버전은 유지하며 새 확인에서 다시 준비합니다.",
            WaitReason = null,
            CheckedAt = null,
        };

    /// <summary>
    /// A failure is settled when both versions are valid in three parts and the failed target is
    /// not above the installed one, e.g. target 1.5.0 with installed 1.6.0.
    /// </summary>
    private static bool SettledFailure(UpdateReport current, string version)
        => current.State == "failed"
           && Version.TryParse(current.TargetVersion, out var target) && target.Build >= 0 && target.Revision == -1
           && Version.TryParse(version, out var installed) && installed.Build >= 0 && installed.Revision == -1
           && target <= installed;

    private static bool IsOutcome(string state) => state is "completed" or "rolled-back" or "recovery-required";
}
