/*
 * Registers and removes a Windows Task Scheduler entry that runs as SYSTEM and starts the job's
 * previous runtime with a recover-pending-update argument. Register creates one task per package
 * file name with a fixed security descriptor. Remove deletes that task only after ReadTask and
 * IsOwned confirm it still has that shape and points at the job's previous runtime.
 * RemoveForMaintenance reads every prefixed root task into an OwnedTask and passes them, with
 * scheduler-backed delegates, to RemoveOwnedForMaintenance. That method disables, stops, waits for
 * and deletes each task, and writes back the original enabled states if any step fails. Each
 * scheduler COM object is released in a finally block.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Galnolio.Platform;
namespace Bralazo.Runtime;
internal static class UpdateRecoveryTask
{
    /// <summary>
    /// Snapshot of a scheduled task as ReadTask extracts it; Runtime holds the single action's
    /// path, and Enabled is the state written back if maintenance removal fails.
    /// </summary>
    internal sealed record OwnedTask(string Name,string Runtime,string Arguments,string WorkingDirectory,string UserId,int LogonType,int RunLevel,int ActionCount,int ActionType,string SecurityDescriptor,bool Enabled=true);
    /// <summary>
    /// Delegates that RemoveOwnedForMaintenance calls instead of using the scheduler directly;
    /// RemoveForMaintenance binds them to the root folder, a 100 ms sleep and a running-task scan.
    /// </summary>
    internal sealed record MaintenanceOperations(Action<string,bool>SetEnabled,Action<string>Stop,Func<string,int>Instances,Action<string>Delete,Action Delay,Func<bool>AnyRecoveryInstance);
    /// <summary>
    /// The suffix is the package file name, so IsOwned accepts the task only when that file name
    /// matches its version-and-hex pattern.
    /// </summary>
    static string Name(UpdateJob job)=>"Galnolio.UpdateRecovery."+Path.GetFileName(job.Package);
    /// <summary>
    /// A null expected package matches any job; otherwise the comparison is ordinal and uses only
    /// the package's file name, not its full path.
    /// </summary>
    internal static bool MatchesTransaction(UpdateJob job,string? expectedPackage)=>expectedPackage is null||string.Equals(expectedPackage,Path.GetFileName(job.Package),StringComparison.Ordinal);
    internal static bool IsOwned(OwnedTask task)
    {
        // The cheap structural checks run first. Because && binds tighter than ||, the UserId
        // clause fails only when the value is none of the three SYSTEM spellings. The prefix is 24
        // characters, so Name[24..] is the suffix: 1.2.3-0123456789ABCDEF passes, and lowercase
        // hex fails. Arguments must be either the bare flag or the flag followed by that same
        // suffix.
        if(string.IsNullOrEmpty(task.Name)||string.IsNullOrEmpty(task.UserId)||!task.Name.StartsWith("Galnolio.UpdateRecovery.",StringComparison.Ordinal)||!Regex.IsMatch(task.Name[24..],@"^\d+\.\d+\.\d+-[A-F0-9]{16}$")||!task.UserId.Equals("SYSTEM",StringComparison.OrdinalIgnoreCase)&&!task.UserId.Equals(@"NT AUTHORITY\SYSTEM",StringComparison.OrdinalIgnoreCase)&&task.UserId!="S-1-5-18"||task.LogonType!=5||task.RunLevel!=1||task.ActionCount!=1||task.ActionType!=0||task.Arguments!="--recover-pending-update"&&task.Arguments!="--recover-pending-update "+task.Name[24..])return false;
        try
        {
            // The working directory must equal the runtime's own directory after full-path
            // normalisation, compared case-insensitively.
            if(!ServiceLayout.IsTrustedRuntimePath(task.Runtime)||!Path.GetFullPath(task.WorkingDirectory).Equals(Path.GetDirectoryName(Path.GetFullPath(task.Runtime)),StringComparison.OrdinalIgnoreCase))return false;
            // Called only for its exceptions; any of the caught types below turns into a false
            // result instead of escaping.
            ServiceLayout.RejectReparsePoints(task.Runtime);
            var security=new RawSecurityDescriptor(task.SecurityDescriptor);
            // The DACL must carry the protected flag, and the owner must be LocalSystem or
            // Administrators; a malformed descriptor string ends in the catch below.
            if((security.ControlFlags&ControlFlags.DiscretionaryAclProtected)==0||security.DiscretionaryAcl is null||security.Owner is null||!security.Owner.IsWellKnown(WellKnownSidType.LocalSystemSid)&&!security.Owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))return false;
            bool system=false,administrators=false;
            // Any entry that is not an access-allowed CommonAce, or that names a SID other than
            // LocalSystem or Administrators, rejects the task outright.
            foreach(var item in security.DiscretionaryAcl)
                if(item is not CommonAce ace||ace.AceQualifier!=AceQualifier.AccessAllowed)return false;
                else
                {
                    bool isSystem=ace.SecurityIdentifier.IsWellKnown(WellKnownSidType.LocalSystemSid);
                    bool isAdministrators=ace.SecurityIdentifier.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
                    if(!isSystem&&!isAdministrators)return false;
                    // An entry counts as full when bit 0x1000_0000 is set or every bit of
                    // 0x001F01FF is present; a partial mask is tolerated but satisfies nothing.
                    bool complete=(ace.AccessMask&0x1000_0000)!=0||(ace.AccessMask&0x001F01ff)==0x001F01ff;
                    system|=isSystem&&complete;
                    administrators|=isAdministrators&&complete;
                }
            // Both principals need at least one full entry, so full SYSTEM plus read-only
            // Administrators returns false. Register's descriptor, which grants GA to SY and BA,
            // meets this.
            return system&&administrators;
        }
        catch(Exception ex)when(ex is ArgumentException or IOException or UnauthorizedAccessException){return false;}
    }
    internal static void RemoveOwnedForMaintenance(IEnumerable<OwnedTask> tasks,MaintenanceOperations operations)
    {
        var owned=tasks.Where(t=>t.Name.StartsWith("Galnolio.UpdateRecovery.",StringComparison.Ordinal)).ToArray();
        // Checked before anything changes, so a single unrecognised prefixed task aborts the whole
        // run. With an empty list, control goes straight to the final running check.
        if(owned.Any(task=>!IsOwned(task)))throw new IOException("소유 정보를 확인할 수 없는 업데이트 복구 예약이 있어 정리를 중단했습니다. Windows 작업 스케줄러의 Galnolio.UpdateRecovery 예약을 관리자에게 확인해 주세요.");
        var disabled=new List<OwnedTask>();
        try
        {
            foreach(var task in owned)
            {
                // Recorded before SetEnabled so that a task whose disable call throws still gets
                // its original state written back.
                disabled.Add(task);
                operations.SetEnabled(task.Name,false);
                try{operations.Stop(task.Name);}
                catch(COMException ex)when(ex.HResult==unchecked((int)0x8004130B))
                {/* 이미 실행 중인 작업이 없으면 정리를 계속합니다. */}
                // Starts at -1 so that leaving the loop without ever reading zero counts as still
                // running.
                int count=-1;
                // Up to 31 polls with a Delay between each pair, 30 delays in all; with the 100 ms
                // delay that is about three seconds. A negative count means the state can't be
                // read and is not treated as zero.
                for(int i=0;i<31;i++)
                {
                    count=operations.Instances(task.Name);
                    if(count==0)break;
                    if(count<0)throw new IOException("업데이트 복구 예약의 실행 상태를 확인할 수 없습니다.");
                    if(i<30)operations.Delay();
                }
                if(count!=0)throw new IOException("이전 업데이트 복구 실행이 끝나지 않아 정리를 중단했습니다. 잠시 후 다시 시도해 주세요.");
                // Deletes only after the instance count reached zero; a task that is already
                // missing is accepted.
                DeleteIfPresent(()=>operations.Delete(task.Name));
            }
            // After all deletions, a running instance of any prefixed task, including tasks not in
            // the list, still counts as failure and triggers restoration.
            if(operations.AnyRecoveryInstance())throw new IOException("실행 중인 업데이트 복구 작업이 남아 있습니다. 종료될 때까지 기다린 뒤 다시 시도해 주세요.");
        }
        catch(Exception first)
        {
            var restoreErrors=new List<Exception>();
            // Restores in reverse order of disabling and tries every task even when some fail. A
            // task that was already deleted raises not-found, which DeleteIfPresent skips.
            foreach(var task in disabled.AsEnumerable().Reverse())
            {
                try{DeleteIfPresent(()=>operations.SetEnabled(task.Name,task.Enabled));}
                catch(Exception ex){restoreErrors.Add(ex);}
            }
            // Only the first restore error goes into the message; the original failure becomes the
            // inner exception.
            if(restoreErrors.Count>0)throw new IOException("업데이트 복구 예약 정리에 실패했고 일부 예약의 원래 활성 상태도 복원하지 못했습니다. Windows 작업 스케줄러를 확인해 주세요. 원래 오류: "+first.Message+" · 활성 상태 복원 오류: "+restoreErrors[0].Message,first);
            // When every state was written back, the original exception propagates with its stack
            // intact.
            throw;
        }
    }
    /// <summary>
    /// Reads only root-folder tasks whose names carry the recovery prefix; other tasks are neither
    /// read nor changed.
    /// </summary>
    internal static void RemoveForMaintenance(UpdateJob job)
    {
        var type=Type.GetTypeFromProgID("Schedule.Service")!;
        dynamic scheduler=Activator.CreateInstance(type)!,folder=null!,tasks=null!;
        var owned=new List<OwnedTask>();
        try
        {
            scheduler.Connect();
            folder=scheduler.GetFolder("\\");
            tasks=folder.GetTasks(1);
            int count=(int)tasks.Count;
            // A listing above 10000 tasks is refused rather than scanned.
            if(count>10000)throw new IOException("복구 예약 목록이 너무 많아 안전하게 확인하지 못했습니다.");
            // The collection is indexed from 1 through Count, and each candidate is released
            // whether or not it was read.
            for(int i=1;i<=count;i++)
            {
                dynamic? candidate=null;
                try{candidate=tasks[i];if(((string)candidate.Name).StartsWith("Galnolio.UpdateRecovery.",StringComparison.Ordinal))owned.Add(ReadTask(candidate));}
                finally{if(candidate is not null)Marshal.FinalReleaseComObject(candidate);}
            }
            // Delete is not wrapped here; RemoveOwnedForMaintenance wraps that call in
            // DeleteIfPresent.
            RemoveOwnedForMaintenance(owned,new MaintenanceOperations(
                (name,enabled)=>WithTask<int>((object)folder,name,task=>{task.Enabled=enabled;return 0;}),
                name=>WithTask<int>((object)folder,name,task=>{task.Stop(0);return 0;}),
                name=>WithTask((object)folder,name,task=>{dynamic? running=null;try{running=task.GetInstances(0);return (int)running.Count;}finally{if(running is not null)Marshal.FinalReleaseComObject(running);}}),
                name=>folder.DeleteTask(name,0),
                ()=>Thread.Sleep(100),
                ()=>HasRunningRecoveryTask((object)scheduler)));
        }
        finally{foreach(var value in new object?[]{tasks,folder,scheduler})if(value is not null)Marshal.FinalReleaseComObject(value);}
    }
    /// <summary>
    /// Fetches the named task, passes it to use and releases it even when use throws; a missing
    /// task surfaces as GetTask's exception.
    /// </summary>
    static T WithTask<T>(dynamic folder,string name,Func<dynamic,T> use)
    {dynamic? task=null;try{task=folder.GetTask(name);return use(task);}finally{if(task is not null)Marshal.FinalReleaseComObject(task);}}
    /// <summary>
    /// Returns true at the first running task whose name has the recovery prefix, with the same
    /// 10000 limit as the listing.
    /// </summary>
    static bool HasRunningRecoveryTask(dynamic scheduler)
    {
        dynamic? running=null;
        try
        {
            running=scheduler.GetRunningTasks(1);
            int count=(int)running.Count;
            if(count>10000)throw new IOException("실행 중인 예약 작업 목록을 안전하게 확인하지 못했습니다.");
            for(int i=1;i<=count;i++)
            {
                dynamic? candidate=null;
                try{candidate=running[i];if(((string)candidate.Name).StartsWith("Galnolio.UpdateRecovery.",StringComparison.Ordinal))return true;}
                finally{if(candidate is not null)Marshal.FinalReleaseComObject(candidate);}
            }
            return false;
        }
        finally{if(running is not null)Marshal.FinalReleaseComObject(running);}
    }
    /// <summary>
    /// Path, arguments and working directory stay empty and actionType stays -1 unless there is
    /// exactly one action of type 0, so IsOwned then rejects the snapshot.
    /// </summary>
    static OwnedTask ReadTask(dynamic task)
    {dynamic? definition=null,actions=null,principal=null,argumentAction=null;try{string name=(string)task.Name;definition=task.Definition;actions=definition.Actions;int count=(int)actions.Count;principal=definition.Principal;string path="",arguments="",working="";int actionType=-1;
        if(count==1){argumentAction=actions[1];actionType=(int)argumentAction.Type;if(actionType==0){path=(string)argumentAction.Path;arguments=(string)argumentAction.Arguments;working=(string)argumentAction.WorkingDirectory;}}
        return new OwnedTask(name,path,arguments,working,(string)principal.UserId,(int)principal.LogonType,(int)principal.RunLevel,count,actionType,(string)task.GetSecurityDescriptor(5),(bool)task.Enabled);
    }finally{foreach(var value in new object?[]{principal,argumentAction,actions,definition})if(value is not null)Marshal.FinalReleaseComObject(value);}}
    /// <summary>
    /// Creates or replaces the job's task with a SYSTEM principal and a five-minute execution
    /// limit. It gets two triggers: one with a 60-second delay and one timed three minutes from
    /// now. Its single action runs PreviousRuntime from that runtime's own directory.
    /// </summary>
    public static void Register(UpdateJob job)
    {
        dynamic scheduler=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")??throw new IOException("업데이트 복구 예약을 만들 수 없습니다."))!;
        dynamic? folder=null,task=null;
        try
        {
            scheduler.Connect();
            folder=scheduler.GetFolder(@"\");
            task=scheduler.NewTask(0);task.RegistrationInfo.Description="Windows Galnolio 자동 업데이트 중단 시 이전 서비스 복구. 업데이트 완료 후 제거됩니다.";task.Principal.UserId="SYSTEM";task.Principal.LogonType=5;task.Principal.RunLevel=1;
            task.Settings.Enabled=true;task.Settings.StartWhenAvailable=true;task.Settings.DisallowStartIfOnBatteries=false;task.Settings.StopIfGoingOnBatteries=false;task.Settings.ExecutionTimeLimit="PT5M";task.Settings.MultipleInstances=2;
            // StartBoundary is written as local ISO 8601 time with its UTC offset.
            dynamic trigger=task.Triggers.Create(8);trigger.Delay="PT60S";dynamic boot=task.Triggers.Create(1);boot.StartBoundary=DateTimeOffset.Now.AddMinutes(3).ToString("yyyy-MM-dd'T'HH:mm:sszzz");
            // The arguments carry the package file name, the second form that IsOwned accepts.
            dynamic action=task.Actions.Create(0);action.Path=job.PreviousRuntime;action.Arguments="--recover-pending-update "+Path.GetFileName(job.Package);action.WorkingDirectory=Path.GetDirectoryName(job.PreviousRuntime);
            // The descriptor sets owner and group to SYSTEM and a protected DACL granting
            // generic-all to SYSTEM and Administrators, the shape IsOwned requires.
            folder.RegisterTaskDefinition(Name(job),task,2,"SYSTEM",null,5,"O:SYG:SYD:P(A;;GA;;;SY)(A;;GA;;;BA)");
        }finally{if(task is not null)Marshal.FinalReleaseComObject(task);if(folder is not null)Marshal.FinalReleaseComObject(folder);Marshal.FinalReleaseComObject(scheduler);}
    }
    /// <summary>
    /// A missing task is ignored. If the task no longer reads as owned, or its action path differs
    /// from PreviousRuntime case-insensitively, the IOException passes through DeleteIfPresent
    /// uncaught.
    /// </summary>
    public static void Remove(UpdateJob job)
    {
        dynamic scheduler=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service")!)!;dynamic folder=null!,task=null;
        try
        {
            scheduler.Connect();folder=scheduler.GetFolder(@"\");
            // task is assigned inside the lambda so that the outer finally can release it.
            DeleteIfPresent(()=>{task=folder.GetTask(Name(job));var owned=ReadTask(task);if(!IsOwned(owned)||!owned.Runtime.Equals(job.PreviousRuntime,StringComparison.OrdinalIgnoreCase))throw new IOException("업데이트 복구 예약의 소유 정보를 확인할 수 없습니다.");folder.DeleteTask(Name(job),0);});
        }finally{if(task is not null)Marshal.FinalReleaseComObject(task);if(folder is not null)Marshal.FinalReleaseComObject(folder);Marshal.FinalReleaseComObject(scheduler);}
    }
    /// <summary>
    /// Swallows only a COMException or FileNotFoundException with HResult 0x80070002; every other
    /// failure propagates.
    /// </summary>
    internal static void DeleteIfPresent(Action delete){try{delete();}catch(Exception ex)when((ex is COMException or FileNotFoundException)&&ex.HResult==unchecked((int)0x80070002)){/* 이미 없으면 정상입니다. */}}
}
