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
    private readonly SemaphoreSlim _mutex=new(1,1);
    private readonly UpdateRetryGate _retry = new(null);
    private Task? _work;
    private readonly string _preparationRoot;
    private readonly string _preparationDataParent;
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
    private static FileStream? TryLease(string parent)
    {try
    { return new(Path.Combine(parent,"auto-update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
    catch(Exception ex)
    when(ex is IOException or UnauthorizedAccessException)
    { return null; }
    }
    public void Offer(ManagementSnapshot snapshot, string? envelope)
    {
        if(!engine.AutoUpdateEnabled||envelope==null
            ||_work is {IsCompleted:false})return;
        _work=Prepare(snapshot,envelope);
    }

    public async Task Finish()
    {
        Task? work=_work;
        if(work!=null)await work;
    }
    internal static void TryReportFailure(Action write)
    {
        try{write();}
        catch(Exception ex)when(UpdateAuxiliaryRecords.IsReadFailure(ex)){}
    }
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
        await UpdateTransferGuard.Run(
            ()=>engine.IsUpdateContextCurrent(connection)&&(manual==null||engine.ManualUpdateAuthorized(
                manual,connection)),token=>PcUpdatePackage.DownloadAsync(
                ServerConnector.ValidateAddress(connection.ServerUrl),
                manifest,archive,token),stop);
    }
    public static async Task<int> ApplyPending()
    {
        using WindowsIdentity identity=WindowsIdentity.GetCurrent();
        if(identity.User?.IsWellKnown(WellKnownSidType.LocalSystemSid)!=true)return 5;
        FileProtection.Validate(ServiceLayout.DataRoot,false,true);
        using FileStream lease=new(Path.Combine(ServiceLayout.DataParent,"auto-update.lock"),
            FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        UpdateJob? job=null;
        if(!TryReadAutomaticState(JobFile,ReportFile,out job,true)||job==null)
            return 5;
        if(job.Phase!="handoff"||!ServiceLayout.IsTrustedRuntimePath(job.PreviousRuntime)||
            !ServiceLayout.IsTrustedRuntimePath(Path.Combine(job.Package,"Bralazo.Runtime.exe")))
            return 5;
        FileProtection.Validate(job.Package,true,true);
        ServiceSnapshot installed=ServiceControl.Query();
        ServiceControl.RequireOwnService(installed);
        if(ServiceLayout.RuntimeFromCommand(installed.BinaryPath)!=job.PreviousRuntime
            ||!installed.Running)return 5;
        using CancellationTokenSource startupTimeout=new(TimeSpan.FromSeconds(8));
        RuntimeReply startup=await ServicePipe.Client().ReadStartupStatusAsync(startupTimeout.Token);
        if(!startup.Ok||!startup.StartupHealthy||!startup.ProtectedService
            ||startup.Version!="1.11.1"
            ||startup.ProcessId!=(long)installed.ProcessId
            ||startup.TimeContext is not {CalendarReady:true})return 5;
        UpdateExecutionClock executionClock=new(startup.TimeContext);
        PcUpdateManifest manifest=PcUpdatePackage.Verify(job.Envelope,executionClock.GetUtcNow(),"1.11.1",true);
        if(manifest.Version!=job.TargetVersion)return 5;
        PcUpdatePackage.ValidateFiles(job.Package,manifest);
        DraftStore store=new(new PathProvider(ServiceLayout.DataRoot));
        SettingsDraft draft=store.Load();
        ServerConnection? connection=new ServerConnectionStore(ServiceLayout.DataRoot,true).Load();
        if(!draft.AutoUpdateEnabled||connection==null
            ||WebSchedule.ConnectionKey(connection)!=job.Connection)return 5;
        UpdateRequest? manual=job.ManualRequest;
        if(manual!=null && !new ManualUpdateInbox(ServiceLayout.DataRoot,executionClock).Authorizes(
            manual,connection,new AuthStore(ServiceLayout.DataRoot).WebCredential(
            connection.DeviceId)?.CredentialId,draft.AutoUpdateEnabled))return 5;
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(60));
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
    internal static bool TryReadAutomaticState(
        string jobFile,string reportFile,out UpdateJob? job,bool requireReport=true)
    {
        job=null;
        try{
            if(requireReport)UpdateAuxiliaryRecords.ReadValidatedReport(reportFile);
            job=UpdateAuxiliaryRecords.ReadJob(jobFile);return job!=null;
        }catch(Exception ex)when(UpdateAuxiliaryRecords.IsReadFailure(ex)){return false;}
    }
    internal static string? SafeReportState(string reportFile) {
        try{return UpdateAuxiliaryRecords.ReadValidatedReport(reportFile).State;}
        catch(Exception ex)when(UpdateAuxiliaryRecords.IsReadFailure(ex)){return null;}}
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
        UpdateAuxiliaryRecords.ReadJob,out bool jobQuarantined);
    UpdateReport?report=UpdateAuxiliaryRecords.InspectForMaintenance(reportFile,
        UpdateAuxiliaryRecords.ReadValidatedReport,out bool reportQuarantined);
    string preservedAttempt=UpdateReportStore.PreviousAttemptPath(reportFile);
    UpdateAuxiliaryRecords.InspectForMaintenance(preservedAttempt,
        UpdateAuxiliaryRecords.ReadReport,out bool attemptQuarantined);
    bool damagedWithoutJob=job is null && report?.State is "applying" or
        "downloading" or "waiting" or "failed" or "recovery-required";
    if(job!=null||jobQuarantined||reportQuarantined||damagedWithoutJob)removeTasks(job);
    if(jobQuarantined)UpdateAuxiliaryRecords.Quarantine(jobFile);
    else if(job!=null) File.Delete(jobFile);
    if(reportQuarantined) UpdateAuxiliaryRecords.Quarantine(reportFile);
    if(attemptQuarantined) UpdateAuxiliaryRecords.Quarantine(preservedAttempt);
    if(job!=null|jobQuarantined||reportQuarantined||attemptQuarantined
        ||damagedWithoutJob)
        UpdateReportStore.Write(reportFile,(report??new(
            "disabled",null,null,null,null,null,null,null))with{
            State="idle",TargetVersion=null,Error=null,WaitReason=null,
            RequestId=null});
    }
}
