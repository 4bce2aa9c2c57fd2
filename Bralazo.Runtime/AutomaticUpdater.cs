/*
 * Prepares automatic updates from a signed envelope and hands the actual switch to a separate
 * SYSTEM process, and also holds that process's apply step and a maintenance reset. Offer starts
 * at most one Prepare at a time. Prepare runs under a semaphore and an exclusive lock file. It
 * verifies the manifest, stages or reuses a package, journals the job as "staged" and then
 * "handoff", and launches the installed runtime with --recover-pending-update. ApplyPending runs
 * in that launched process and checks everything again before it applies. The job and report JSON
 * files are the only state shared between the two processes.
 */
using Galnolio.Platform;
using KidTimeGuard.Win.Models;
using KidTimeGuard.Win.Storage;
using System.Security.Principal;
using Galnolio.Shared;
using System.Text.Json;

namespace Bralazo.Runtime;
public sealed partial class AutomaticUpdater
{
    private readonly RuntimeEngine engine;
    private readonly CancellationToken stop;
    /// <summary>
    /// Serialises Prepare runs inside this process; the auto-update.lock file serialises them
    /// against other processes, including ApplyPending.
    /// </summary>
    private readonly SemaphoreSlim _mutex=new(1,1);
    private readonly UpdateRetryGate _retry = new(null);
    /// <summary>
    /// Most recent Prepare task. Offer skips while it is unfinished, and Finish awaits it.
    /// </summary>
    private Task? _work;
    /// <summary>
    /// Preparation paths come from the constructor, so they can differ from ServiceLayout. The
    /// static JobFile and ReportFile used by ApplyPending and CancelForMaintenance always resolve
    /// against ServiceLayout.DataRoot.
    /// </summary>
    private readonly string _preparationRoot;
    private readonly string _preparationDataParent;
    /// <summary>
    /// Limits synchronization requests to one per run of consecutive report read failures; the next
    /// successful read clears it.
    /// </summary>
    private bool _auxiliaryFailureReported;
    public AutomaticUpdater(RuntimeEngine engine, CancellationToken stop)
        : this(engine, stop, ServiceLayout.DataRoot, ServiceLayout.DataParent){}
    internal AutomaticUpdater(
        RuntimeEngine engine, CancellationToken stop, string root, string parent)
    {
        this.engine=engine;
        this.stop=stop;
        _preparationRoot=root;
        _preparationDataParent=parent;
    }
    private static string JobFile => Path.Combine(ServiceLayout.DataRoot,"auto-update-job.json");
    private static string ReportFile => Path.Combine(ServiceLayout.DataRoot,"auto-update-report.json");
    private static UpdateReport Report() =>
        UpdateAuxiliaryRecords.ReadValidatedReport(ReportFile);
    private static void Report(UpdateReport report) => UpdateReportStore.Write(ReportFile,report);
    private string PreparationJobFile =>
        Path.Combine(_preparationRoot,"auto-update-job.json");
    private UpdateReport ReadPreparationReport() =>
        UpdateAuxiliaryRecords.ReadValidatedReport(
            Path.Combine(_preparationRoot,"auto-update-report.json"));
    private void WritePreparationReport(UpdateReport report) =>
        UpdateReportStore.Write(Path.Combine(_preparationRoot,"auto-update-report.json"),report);
    public static UpdateReport CurrentVersionReport(
        UpdateReport current,string version,DateTimeOffset now)
        => UpdateReportTransitions.ConfirmInstalledVersion(
            current,version,now,false);
    public static UpdateReport CurrentVersionReport(
        UpdateReport current,string version,DateTimeOffset now,
        bool hasPendingPackage)
        => UpdateReportTransitions.ConfirmInstalledVersion(
            current,version,now,hasPendingPackage);
    /// <summary>
    /// FileShare.None makes a second holder fail with IOException, which returns null. Prepare
    /// treats null as "someone else is working" and returns without a report. The lock file is
    /// created if missing and never deleted.
    /// </summary>
    private static FileStream? TryLease(string parent)
    {try
    { return new(Path.Combine(parent,"auto-update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
    catch(Exception ex)
    when(ex is IOException or UnauthorizedAccessException)
    { return null; }
    }
    /// <summary>
    /// Fire-and-forget: does nothing if auto-update is off, there is no envelope, or a prior
    /// Prepare is still running.
    /// </summary>
    public void Offer(ManagementSnapshot snapshot, string? envelope)
    {
        if(!engine.AutoUpdateEnabled||envelope==null
            ||_work is {IsCompleted:false})return;
        _work=Prepare(snapshot,envelope);
    }

    /// Download → stage → handoff. The package is verified against the offered manifest and staged in a new
    /// owned package folder; the switch itself runs in a separate SYSTEM process (ApplyPending), because it
    /// stops and restarts this service. Failures stay in the report; the installed version keeps running.
    private async Task Prepare(ManagementSnapshot snapshot, string envelope)
    {
        // Declared outside the try so the failure report can name the target once it is known; it
        // stays null for failures before that point.
        string? target = null;
        try
        {
            // Cancelling stop throws here; the matching catch below swallows it without writing a
            // failure report.
            await _mutex.WaitAsync(stop);
            try
            {
                using var lease = TryLease(_preparationDataParent);
                if (lease is null) return;
                UpdateReport current;
                try { current = ReadPreparationReport(); _auxiliaryFailureReported = false; }
                catch (Exception ex) when (UpdateAuxiliaryRecords.IsReadFailure(ex))
                {
                    // A broken report is not overwritten; the engine is asked to synchronize and
                    // the run ends.
                    if (!_auxiliaryFailureReported) { _auxiliaryFailureReported = true; engine.RequestSynchronization(); }
                    return;
                }
                // Without a usable update time, nothing is verified; the report moves to a waiting
                // state instead.
                if (!engine.TryGetUpdateTime(out var now)) { AwaitReadiness(current); return; }
                var manifest = PcUpdatePackage.Verify(envelope, now, ProductInfo.Version, false);
                var pending = UpdateAuxiliaryRecords.ReadJob(PreparationJobFile);
                if (Version.Parse(manifest.Version) == Version.Parse(ProductInfo.Version))
                {
                    // Offered version equals the installed one, so this only confirms it. A
                    // package counts as pending while a job exists whose phase is neither
                    // "completed" nor "rolled-back".
                    if (CurrentVersionReport(current, ProductInfo.Version, now, pending is not null && pending.Phase is not ("completed" or "rolled-back")) is { } confirmed)
                        WritePreparationReport(confirmed);
                    return;
                }
                if (UpdateAuxiliaryRecords.OwnsUnresolvedRecovery(pending)) return;
                var manual = engine.StartManualUpdate(snapshot.Connection, envelope);
                // The retry gate can defer only automatic attempts; a manual request proceeds
                // regardless.
                if (manual is null && _retry.IsDeferred(current, now, manifest.Version)) return;
                target = manifest.Version;
                // Throws while a previous job is mid-transaction. The outer catch turns that into
                // a "failed" report.
                ClearObsoleteRecoveryTasks(pending, UpdateRecoveryTask.RemoveForMaintenance);
                var installed = ServiceControl.Query();
                ServiceControl.RequireOwnService(installed);
                // The runtime currently registered with the service becomes both the recorded
                // previous runtime and the executable launched for the handoff.
                var previousRuntime = ServiceLayout.RuntimeFromCommand(installed.BinaryPath);
                var connection = WebSchedule.ConnectionKey(snapshot.Connection);
                var package = UpdateStaging.TryReuse(pending, envelope, previousRuntime, connection, manifest, ServiceLayout.PackagesRoot);
                if (package is null)
                {
                    // Report shows "downloading" only when nothing reusable was found and a fresh
                    // download starts.
                    WritePreparationReport(current with { State = "downloading", TargetVersion = target, RequestId = manual?.Id,
                        CheckedAt = now, Error = null, WaitReason = null });
                    package = await Stage(snapshot.Connection, manual, manifest);
                }
                var job = new UpdateJob(envelope, package, previousRuntime, installed.StartType == 2, connection, target, "staged", manual);
                // Journaled as "staged" before the re-check below, so a later offer can reuse this
                // package via TryReuse if the handoff is refused now.
                JsonJournal.Write(PreparationJobFile, job);
                // Conditions are checked again because time, connection or manual authorization
                // can change during a long download.
                if (!engine.TryGetUpdateTime(out now) || !engine.IsUpdateContextCurrent(snapshot.Connection) ||
                    manual is not null && !engine.ManualUpdateAuthorized(manual, snapshot.Connection))
                {
                    // Re-read because the report on disk may have been rewritten as "downloading"
                    // above.
                    AwaitReadiness(ReadPreparationReport());
                    return;
                }
                WritePreparationReport(ReadPreparationReport() with { State = "waiting", TargetVersion = target, RequestId = manual?.Id,
                    CheckedAt = now, Error = null, WaitReason = null });
                // ApplyPending accepts only this phase.
                JsonJournal.Write(PreparationJobFile, job with { Phase = "handoff" });
                // Released before launching because ApplyPending opens the same lock with
                // FileShare.None and would fail while this process held it.
                lease.Dispose();
                // Only the package folder name is passed. The child process is not awaited; its
                // outcome reaches the report through checkpoints.
                using var handoff = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(previousRuntime)
                {
                    ArgumentList = { "--recover-pending-update", Path.GetFileName(package) }, UseShellExecute = false
                });
            }
            finally { _mutex.Release(); }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception)
        {
            // Any other exception ends as "failed" with the target if known. TryReportFailure
            // absorbs a report read failure inside this catch.
            TryReportFailure(() => WritePreparationReport(ReadPreparationReport() with
            {
                State = "failed", TargetVersion = target, CheckedAt = engine.TryGetUpdateTime(out var at) ? at : null,
                Error = "업데이트를 준비하지 못했습니다. 설치된 버전을 유지하며 다음 확인에서 다시 시도합니다.", WaitReason = null
            }));
        }
    }

    private void AwaitReadiness(UpdateReport current)
    {
        // The report is written only when the transition actually changed it, which avoids
        // repeated identical writes.
        var waiting = UpdateReportTransitions.AwaitControlReadiness(current);
        if (waiting != current) WritePreparationReport(waiting with { WaitReason = engine.UpdateWaitReason });
    }

    /// Downloads the archive while the connection (and any parent request) stays authorized, then writes
    /// exactly the manifest's files, each checked, into a new owned package folder.
    private async Task<string> Stage(ServerConnection connection, UpdateRequest? manual, PcUpdateManifest manifest)
    {
        // Unique temporary archive under the preparation root; the finally block deletes it on
        // success and on failure.
        var archive = Path.Combine(_preparationRoot, "auto-update-" + Guid.NewGuid().ToString("N") + ".download");
        try
        {
            await DownloadWhileAuthorized(connection, manual, manifest, archive);
            // Ordinal keys make Add throw if the manifest lists the same name twice.
            var payload = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            using (var zip = System.IO.Compression.ZipFile.OpenRead(archive))
                foreach (var file in manifest.Files)
                {
                    var entry = zip.GetEntry(file.Name);
                    // Length is compared before allocating, so the buffer size always equals the
                    // manifest length.
                    if (entry is null || entry.Length != file.Length)
                        throw new InvalidDataException("업데이트 파일이 압축 파일에 없거나 크기가 다릅니다: " + file.Name);
                    var bytes = new byte[file.Length];
                    using (var input = entry.Open()) input.ReadExactly(bytes);
                    // Hex comparison ignores case, so an upper- or lower-case manifest hash both
                    // match.
                    if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("업데이트 파일이 손상되었습니다: " + file.Name);
                    payload.Add(file.Name, bytes);
                }
            RuntimePayload.Validate(payload);
            // Folder name is the version plus 16 uppercase GUID hex digits, e.g.
            // "2.1.0-3F2A9C01D4E5B6A7", so repeated stagings of one version never collide.
            var package = Path.Combine(ServiceLayout.PackagesRoot,
                manifest.Version + "-" + Guid.NewGuid().ToString("N")[..16].ToUpperInvariant());
            FileProtection.CreateTrustedDirectory(package, recursive: true);
            InstalledPackageFiles.Write(package, payload, file => FileProtection.ProtectFile(file, true), null, stop);
            // Written files are checked against the manifest and package integrity again after
            // writing.
            PcUpdatePackage.ValidateFiles(package, manifest);
            PackageIntegrity.Validate(package);
            return package;
        }
        finally { if (File.Exists(archive)) File.Delete(archive); }
    }

    public async Task Finish()
    {
        Task? work=_work;
        if(work!=null)await work;
    }
    /// <summary>
    /// Only read failures are swallowed; other exceptions still propagate to the caller.
    /// </summary>
    internal static void TryReportFailure(Action write)
    {
        try{write();}
        catch(Exception ex)when(UpdateAuxiliaryRecords.IsReadFailure(ex)){}
    }
    /// <summary>
    /// A null job or a "staged", "completed" or "rolled-back" job passes and remove is called, even
    /// with null. Any other phase, e.g. "handoff", throws first.
    /// </summary>
    internal static void ClearObsoleteRecoveryTasks(
        UpdateJob? pending,Action<UpdateJob?>remove)
    {if(pending!=null&&pending.Phase is not("staged" or "completed"
        or "rolled-back"))throw new IOException(
        "업데이트 복구를 먼저 완료해 주세요. 부모 인증 후 복구를 실행해 주세요.");
    remove(pending); }
    private async Task DownloadWhileAuthorized(
        ServerConnection connection,UpdateRequest? manual,
        PcUpdateManifest manifest,string archive)
    {
        // The predicate requires the connection context to be current and, for a manual update,
        // still authorized.
        await UpdateTransferGuard.Run(
            ()=>engine.IsUpdateContextCurrent(connection)&&(manual==null||engine.ManualUpdateAuthorized(
                manual,connection)),token=>PcUpdatePackage.DownloadAsync(
                ServerConnector.ValidateAddress(connection.ServerUrl),
                manifest,archive,token),stop);
    }
    /// <summary>
    /// Returns 0 after a successful apply, 1 when the transaction throws, and 5 when any
    /// precondition is refused.
    /// </summary>
    public static async Task<int> ApplyPending()
    {
        using WindowsIdentity identity=WindowsIdentity.GetCurrent();
        if(identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid)!=true)return 5;
        // Data-root protection is checked before any record under it is read.
        FileProtection.Validate(ServiceLayout.DataRoot,false,true);
        using FileStream lease=new(Path.Combine(ServiceLayout.DataParent,"auto-update.lock"),
            FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        UpdateJob? job=null;
        // The report must also read as valid; otherwise this process refuses.
        if(!TryReadAutomaticState(JobFile,ReportFile,out job,true)||job==null)
            return 5;
        // Only a handed-off job whose previous runtime and new executable lie on trusted runtime
        // paths is accepted.
        if(job.Phase!="handoff"||!ServiceLayout.IsTrustedRuntimePath(job.PreviousRuntime)||
            !ServiceLayout.IsTrustedRuntimePath(Path.Combine(job.Package,"Bralazo.Runtime.exe")))
            return 5;
        FileProtection.Validate(job.Package,true,true);
        ServiceSnapshot installed=ServiceControl.Query();
        ServiceControl.RequireOwnService(installed);
        // The service must still run the exact runtime recorded at handoff.
        if(ServiceLayout.RuntimeFromCommand(installed.BinaryPath)!=job.PreviousRuntime
            ||!installed.Running)return 5;
        using CancellationTokenSource startupTimeout=new(TimeSpan.FromSeconds(8));
        // Startup status from the running service over its pipe, waited for at most 8 seconds.
        RuntimeReply startup=await ServicePipe.Client().ReadStartupStatusAsync(startupTimeout.Token);
        // The running service must be healthy, protected, this same version and the same process,
        // and must offer a calendar-ready time context.
        if(!startup.Ok||!startup.StartupHealthy||!startup.ProtectedService
            ||startup.Version!=ProductInfo.Version
            ||startup.ProcessId!=installed.ProcessId
            ||startup.TimeContext is not {CalendarReady:true})return 5;
        // One clock from the service's time context drives verification and every checkpoint time.
        UpdateExecutionClock executionClock=new(startup.TimeContext);
        PcUpdateManifest manifest=PcUpdatePackage.Verify(job.Envelope,executionClock.GetUtcNow(),ProductInfo.Version,true);
        // The envelope must still verify and name exactly the journaled target.
        if(manifest.Version!=job.TargetVersion)return 5;
        PcUpdatePackage.ValidateFiles(job.Package,manifest);
        DraftStore store=new(new PathProvider(ServiceLayout.DataRoot));
        SettingsDraft draft=store.Load();
        ServerConnection? connection=new ServerConnectionStore(ServiceLayout.DataRoot,true).Load();
        // Settings and connection are re-read from disk, so turning auto-update off or changing
        // server after handoff refuses the apply.
        if(!draft.AutoUpdateEnabled||connection==null
            ||WebSchedule.ConnectionKey(connection)!=job.Connection)return 5;
        UpdateRequest? manual=job.ManualRequest;
        if(manual!=null && !new ManualUpdateInbox(ServiceLayout.DataRoot,executionClock).Authorizes(
            manual,connection,new AuthStore(ServiceLayout.DataRoot).WebCredential(
            connection.DeviceId)?.CredentialId,draft.AutoUpdateEnabled))return 5;
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // Registered before Apply. It is removed on success, or after a failure only if the report
        // reads "rolled-back".
        UpdateRecoveryTask.Register(job);
        try
        {
            await UpdateTransaction.Apply(job,new WindowsUpdateService(),state=>
                WriteCheckpoint(JobFile,ReportFile,job,state,executionClock.GetUtcNow()),
                timeout.Token);
            UpdateRecoveryTask.Remove(job);
            PackageRetention.CleanupInstalled();
            return 0;
        }catch{
            try
            { if(SafeReportState(ReportFile)=="rolled-back") UpdateRecoveryTask.Remove(job); }
            catch(Exception){}
            return 1;
        }
    }
    /// <summary>
    /// Returns false on any read failure or when no job exists. The report is read only to validate
    /// it.
    /// </summary>
    internal static bool TryReadAutomaticState(
        string jobFile,string reportFile,out UpdateJob? job,bool requireReport=true)
    {
        job=null;
        try{
            if(requireReport)UpdateAuxiliaryRecords.ReadValidatedReport(reportFile);
            job=UpdateAuxiliaryRecords.ReadJob(jobFile);return job!=null;
        }catch(Exception ex)when(UpdateAuxiliaryRecords.IsReadFailure(ex)){return false;}
    }
    /// <summary>
    /// Null means the report could not be read or failed validation.
    /// </summary>
    internal static string? SafeReportState(string reportFile) {
        try{return UpdateAuxiliaryRecords.ReadValidatedReport(reportFile).State;}
        catch(Exception ex)when(UpdateAuxiliaryRecords.IsReadFailure(ex)){return null;}}
    /// <summary>
    /// The journal write sits outside TryReportFailure, so its failures propagate; the report
    /// update is best-effort. "completed" with a null time becomes "idle". "completed" also sets
    /// CompletedAt and SuccessfulVersion. Default errors are supplied for "rolled-back" and
    /// "recovery-required".
    /// </summary>
    internal static void WriteCheckpoint(string jobFile,string reportFile,
        UpdateJob job,string state,DateTimeOffset? at,string? error=null)
    {JsonJournal.Write(jobFile,job with{Phase=state});
    TryReportFailure(()=>{
        UpdateReport current=UpdateAuxiliaryRecords.ReadValidatedReport(reportFile);
        UpdateReportStore.Write(reportFile,current with{
            State=state=="completed"&&at==null?"idle":state,CheckedAt=at,WaitReason=null,
            CompletedAt=state=="completed"?at:current.CompletedAt,
            SuccessfulVersion=state=="completed"?job.TargetVersion
                :current.SuccessfulVersion,
            TargetVersion=job.TargetVersion,
            RequestId=UpdateAuxiliaryRecords.CheckpointRequestId(job),Error=error
                ??(state=="rolled-back"?"새 서비스 확인 실패 · 이전 버전으로 복구"
                :state=="recovery-required"?"서비스 복구 필요":null)});});}
    public static void CancelForMaintenance()=>
        CancelForMaintenance(JobFile,ReportFile);
    internal static void CancelForMaintenance(string jobFile,string reportFile)=>
        CancelForMaintenance(jobFile,reportFile,UpdateRecoveryTask.RemoveForMaintenance);
    internal static void CancelForMaintenance(
        string jobFile,string reportFile,Action<UpdateJob?>removeTasks)
    {UpdateJob?job=UpdateAuxiliaryRecords.InspectForMaintenance(jobFile,
        UpdateAuxiliaryRecords.ReadJob,out bool jobCorrupt);
    UpdateReport?report=UpdateAuxiliaryRecords.InspectForMaintenance(reportFile,
        UpdateAuxiliaryRecords.ReadValidatedReport,out bool reportCorrupt);
    // The preserved previous-attempt report is only inspected for corruption, never rewritten
    // here.
    string preservedAttempt=UpdateReportStore.PreviousAttemptPath(reportFile);
    UpdateAuxiliaryRecords.InspectForMaintenance(preservedAttempt,
        UpdateAuxiliaryRecords.ReadReport,out bool attemptCorrupt);
    // A report left in an in-progress or failed state with no job still counts as something to
    // clean up.
    bool damagedWithoutJob=job is null && report?.State is "applying" or
        "downloading" or "waiting" or "failed" or "recovery-required";
    // Recovery tasks are removed when anything remains to clean up, including corrupt files where
    // the job is unknown.
    if(job!=null||jobCorrupt||reportCorrupt||damagedWithoutJob)removeTasks(job);
    if(jobCorrupt)UpdateAuxiliaryRecords.Quarantine(jobFile);
    else if(job!=null) File.Delete(jobFile);
    if(reportCorrupt) UpdateAuxiliaryRecords.Quarantine(reportFile);
    if(attemptCorrupt) UpdateAuxiliaryRecords.Quarantine(preservedAttempt);
    // The report becomes idle with target, error, wait reason and request cleared and other fields
    // kept. A missing or corrupt report starts from a blank "disabled" record that is then set to
    // idle.
    if(job!=null|jobCorrupt||reportCorrupt||attemptCorrupt
        ||damagedWithoutJob)
        UpdateReportStore.Write(reportFile,(report??new(
            "disabled",null,null,null,null,null,null,null))with{
            State="idle",TargetVersion=null,Error=null,WaitReason=null,
            RequestId=null});
    }
}
