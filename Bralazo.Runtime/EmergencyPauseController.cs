/*
 * Tracks a single emergency hold of HoldSeconds per boot id and keeps it in a JSON journal written
 * through LastApprovedFile. The journal records the boot, when the hold started as a monotonic
 * timestamp with its frequency, whether a native request was issued, whether the hold ended, and
 * an optional deferred reservation id. State changes go through TryCommit, which updates the
 * in-memory journal only after the write succeeds. A storage error marks the controller
 * unavailable; if the error is retryable, the failed write is kept and RemainingSeconds retries it
 * through TryResumeStorage before answering.
 */
namespace Bralazo.Runtime {
using System;
using System.IO;
using System.Text.Json;
using Galnolio.Platform;
using Galnolio.Shared;
using KidTimeGuard.Win.Storage;

public sealed class EmergencyPauseController {
 /// <summary>
 /// The default journal has version 1, no boot, is unused and has no flags set.
 /// </summary>
 public const int HoldSeconds = 120; readonly string _file; readonly TimeProvider _clock; EmergencyPauseJournal _state = new(1,null,false,null,null,false,false,null);
 /// <summary>
 /// Recovery is required only when storage failed with an error that ControlStorageRetry does not
 /// treat as retryable.
 /// </summary>
 bool _unavailable;bool _storagePending;EmergencyPauseJournal? _pendingWrite;internal bool RecoveryRequired=>_unavailable&&!_storagePending;internal bool StoragePending=>_storagePending;
 string[] Files=>[_file,_file+".approved",_file+".configured"];
 internal void ConsumeForRecovery(string bootId) {
  // Writes a journal that is already used and ended for this boot, keeping the native-request flag
  // only if the stored boot matches. Write exceptions are not caught, so the flags stay unchanged
  // on failure.
  var repaired = new EmergencyPauseJournal(1,bootId,true,_clock.GetTimestamp(),_clock.TimestampFrequency,_state.BootId==bootId && _state.NativeRequestIssued,true,null);
  LastApprovedFile.Write(_file,repaired);_state=repaired;_pendingWrite=null;_unavailable=_storagePending=false;
 }
 public EmergencyPauseController(string root,TimeProvider clock) {_file=Path.Combine(root,"emergency-pause.json");_clock=clock;Load();}
 void Load() {
  try {
   // Reads at most 4096 bytes and uses Valid as the check; a null result falls back to the unused
   // default.
   var result=LastApprovedFile.Read<EmergencyPauseJournal>(_file,4096,Valid,out _);
   _state=result??new EmergencyPauseJournal(1,null,false,null,null,false,false,null);
   _pendingWrite=null;_storagePending=_unavailable=false;
  } catch (Exception error) when (StorageError(error)) {
   Unavailable(error);
  }
 }
 void Unavailable(Exception error,EmergencyPauseJournal? pendingWrite=null) {
  // Keeps the failed journal so that a later retry can write it again instead of reloading.
  _unavailable=true;_storagePending=ControlStorageRetry.IsRetryable(error,Files);_pendingWrite=pendingWrite;
 }
 internal void TryResumeStorage() {
  if(!_storagePending)return;
  // An uncertain exact swap is not equivalent to its destination: the new final
  // can remain at its aside path, or an aside from an earlier commit can still
  // own the final file. Resume through the generation-safe recovery step.
  var candidate=_pendingWrite;
  // With no pending journal the failure came from Load, so the load is retried.
  if(candidate==null){Load();return;}
  TryCommit(candidate);
 }
 bool TryCommit(EmergencyPauseJournal candidate) {
  try {LastApprovedFile.Write(_file,candidate);_state=candidate;_pendingWrite=null;_storagePending=_unavailable=false;return true;}
  catch (Exception error) when (StorageError(error)){Unavailable(error,candidate);return false;}
 }
 public int RemainingSeconds(string? bootId) {
  TryResumeStorage();
  // The result is zero whenever storage is unavailable, the boot differs, or the hold is unused or
  // already ended.
  if(_unavailable||bootId==null||_state.BootId!=bootId||!_state.Used||_state.Ended)return 0;
  // A missing start, a changed timestamp frequency, or a clock now earlier than the start cannot
  // be measured, so the hold is ended.
  long now=_clock.GetTimestamp();if(_state.StartedTimestamp is not {} started||_state.TimestampFrequency!=_clock.TimestampFrequency||now<started){End();return 0;}
  double elapsed=_clock.GetElapsedTime(started,now).TotalSeconds;if(elapsed>=HoldSeconds){End();return 0;}
  // Rounds up, so 0.2 s elapsed gives 120 and 119.1 s elapsed gives 1.
  return (int)Math.Clamp(Math.Ceiling(HoldSeconds-elapsed),0,HoldSeconds);
 }
 internal bool NativeRequestIssuedForBoot(string bootId) =>bootId!=null&&_state.BootId==bootId&&_state.NativeRequestIssued;
 public EmergencyPauseSnapshot Snapshot(string? bootId,bool service,bool nativeIssued) {
  int remaining=RemainingSeconds(bootId);
  bool bootKnown=bootId!=null&&bootId.Length==64,used=bootKnown&&_state.BootId==bootId&&_state.Used;
  bool issued=nativeIssued||bootKnown&&_state.BootId==bootId&&_state.NativeRequestIssued;
  // Checks run in a fixed order of precedence; for example, with service false the result is
  // "service-required" even when a hold is running.
  string state=!service?"service-required":!bootKnown?"boot-unknown":_unavailable?"storage-unavailable":issued?"already-requested":remaining>0?"holding":used?"used":"available";
  return new(state,bootKnown,used,remaining,issued);
 }
 public EmergencyPauseSnapshot TryStart(string? bootId,bool service,bool nativeIssued)=>TryStart(bootId,service,nativeIssued,null);
 internal EmergencyPauseSnapshot TryStart(string? bootId,bool service,bool nativeIssued,string? deferredReservationId) {
  var snapshot=Snapshot(bootId,service,nativeIssued);
  // Only "available" starts a hold; any other state returns the current snapshot unchanged.
  if(snapshot.State!="available")return snapshot;
  var next=new EmergencyPauseJournal(1,bootId,true,_clock.GetTimestamp(),_clock.TimestampFrequency,false,false,ValidReservationId(deferredReservationId)?deferredReservationId:null);
  // The commit result is ignored: the fresh snapshot reports "storage-unavailable" if the write
  // failed.
  TryCommit(next);
  return Snapshot(bootId,service,nativeIssued);
 }
 internal bool DefersReservation(string? bootId,string? reservationId)=>bootId!=null&&reservationId!=null&&_state.BootId==bootId&&_state.Used&&_state.DeferredReservationId==reservationId;
 internal DateTimeOffset? ReservationDeadline(string? bootId,string? reservationId,DateTimeOffset now) {
  if(_unavailable||!DefersReservation(bootId,reservationId)||_state.StartedTimestamp is not {} started||_state.TimestampFrequency!=_clock.TimestampFrequency)return null;
  long current=_clock.GetTimestamp();if(current<started)return null;
  // The deadline is not clamped, so 30 s elapsed gives now + 90 s and 150 s elapsed gives now − 30
  // s.
  return now.AddSeconds(HoldSeconds-_clock.GetElapsedTime(started,current).TotalSeconds);
 }
 internal void DeferReservation(string? bootId,string? reservationId) {
  // Calling RemainingSeconds may itself end an expired hold before the check.
  if(!ValidReservationId(reservationId)||DefersReservation(bootId,reservationId)||RemainingSeconds(bootId)<=0)return;
  TryCommit(_state with{DeferredReservationId=reservationId});
 }
 internal void MarkNativeRequestIssued(string? bootId) {
  if(_unavailable||bootId==null||bootId.Length!=64)return;
  var next=_state.BootId==bootId?_state with{NativeRequestIssued=true}:
   new(1,bootId,false,null,null,true,false,null);
  // Record equality skips the write when the flag is already set for this boot.
  if(next==_state)return;
  TryCommit(next);
 }
 void End() {TryCommit(_state with{Ended=true});}
 /// <summary>
 /// Only these exception types count as storage failures; any other exception propagates.
 /// </summary>
 static bool StorageError(Exception error)=>error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException;
 static bool ValidReservationId(string? id)=>Guid.TryParseExact(id,"D",out var value)&&value!=Guid.Empty;
 static bool Valid(EmergencyPauseJournal state) {
  return state.Version==1&&(state.BootId==null||state.BootId.Length==64)&&
   (state.Used?state.BootId!=null&&state.StartedTimestamp is >=0&&state.TimestampFrequency is >0:state.StartedTimestamp==null&&state.TimestampFrequency==null)&&
   (!state.NativeRequestIssued||state.BootId!=null)&&(!state.Ended||state.Used)&&
   (state.DeferredReservationId==null||state.Used&&ValidReservationId(state.DeferredReservationId));
 }
}
}
