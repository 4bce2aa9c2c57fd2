/*
 * Persists one manual update request and its receipt as a JSON journal guarded by a recovery
 * fence, and decides whether that request may run. Receive validates an incoming request and
 * journals it with an initial receipt state. Refresh and Start move a "received" receipt to a
 * final state as the connection, credential, enablement, reports or running version change. Start
 * persists Attempted before handing the request out, and Authorizes rechecks every gate at the
 * moment of use. If the runtime open cannot read the journal, the entry points go inert until
 * RepairForRecovery resets it.
 */
using System.Security.Cryptography;
using System.Text;
using Galnolio.Shared;
using KidTimeGuard.Win.Storage;
namespace Bralazo.Runtime;

public sealed class ManualUpdateInbox {
  readonly string _file; readonly TimeProvider _clock;
  readonly AncillaryReplayFence _fence;
  /// <summary>
  /// Set only by the runtime open on a storage error; while it is true the in-memory state is empty
  /// and Receive, Start, Refresh and InvalidateConnection return early.
  /// </summary>
  internal bool RecoveryRequired {get;private set;}
  /// <summary>
  /// Handed to PreserveRecoveryOriginals so the journal's approved copies and the fence's files are
  /// kept before the journal is reset.
  /// </summary>
  internal IEnumerable<string> RecoveryFiles=>ControlRecoveryRead.ApprovedFiles(_file).Concat(_fence.Files);
  internal string RecoveryGeneration=>_fence.Generation;
  public ManualUpdateInbox(string root,TimeProvider clock):this(root,clock,false){}
  /// <summary>
  /// Runtime opening turns storage errors into RecoveryRequired, while the public constructor lets
  /// them reach the caller.
  /// </summary>
  internal static ManualUpdateInbox OpenForRuntime(string root,TimeProvider clock)=>new(root,clock,true);
  ManualUpdateState _state = new(null,null,null,false);
  ManualUpdateInbox(string root,TimeProvider clock,bool isolate){
    _file=Path.Combine(root,"manual-update.json"); _clock=clock;
    _fence=new AncillaryReplayFence(_file+".recovery-fence");
    // A fence that still needs recovery or is mid-reset is treated like unreadable storage, so the
    // journal is not loaded until RepairForRecovery completes.
    try{if(_fence.RecoveryRequired||_fence.ResetPending)throw new InvalidDataException(
        "Manual update recovery fence is unavailable or pending.");
      // Reads at most 8192 bytes of an approved copy that passes Valid; a null result becomes the
      // empty state.
      _state=LastApprovedFile.Read<ManualUpdateState>(_file,8192,Valid,out _)??new(null,null,null,false);
    }catch(Exception ex)when(isolate&&ControlRecoveryRead.StorageError(ex)){
      RecoveryRequired=true;_state=new(null,null,null,false);}
  }
  static void Validate(ManualUpdateState state) {
    if (state.Connection is not null && state.Connection.Length != 64 ||
        state.Request is null && (state.Receipt is not null || state.Attempted || state.Connection is not null) ||
        state.Request is { } request && (!Guid.TryParseExact(request.Id, "D", out var requestId) ||
        requestId == Guid.Empty || request.Revision is < 1 or > 9007199254740991 ||
        state.Connection?.Length != 64 || request.CredentialId?.Length != 64 ||
        request.EnvelopeHash?.Length != 64 || !Version.TryParse(request.TargetVersion, out var version) ||
        version.Build < 0 || version.Revision != -1 || state.Receipt is null ||
        state.Receipt.Id != request.Id || state.Receipt.Revision != request.Revision) ||
        state.Receipt is { } receipt && ((receipt.State is not ("received" or "disabled" or "expired" or "auth-changed" or "package-changed" or "connection-changed" or "completed" or "failed" or "rolled-back" or "recovery-required" or "up-to-date") || !Guid.TryParseExact(receipt.Id, "D", out _) || receipt.Revision is < 1 or > 9007199254740991)))
      throw new InvalidDataException("Invalid manual update journal.");
  }
  static bool Valid(ManualUpdateState state){try{Validate(state);return true;}catch(InvalidDataException){return false;}}
  /// <summary>
  /// Order matters: originals are preserved and the fence is armed before the empty journal is
  /// written, and the reset is completed only after that write, so a failure midway leaves the
  /// reset pending for the next runtime open.
  /// </summary>
  internal void RepairForRecovery(DateTimeOffset now,bool calendarReady,string bootId){
    if(!RecoveryRequired)return;
    LastApprovedFile.PreserveRecoveryOriginals(RecoveryFiles.ToArray());_fence.Arm();
    Save(new(null,null,null,false));_fence.CompleteReset();RecoveryRequired=false;}
  public UpdateReceipt? Receipt => _state.Receipt;
  public static string ConnectionIdentity(ServerConnection connection) =>
      Hash(WebSchedule.ConnectionKey(connection) + "|" + connection.DeviceToken);
  public long RevisionFor(ServerConnection c)=>RecoveryRequired||_state.Connection!=ConnectionIdentity(c)?0:Receipt?.Revision ?? 0;
  void Save(ManualUpdateState state) { LastApprovedFile.Write(_file, state); _state = state; }
  /// <summary>
  /// Rewrites only the receipt state; because it is no longer "received", Start and Authorizes
  /// refuse the kept request afterwards.
  /// </summary>
  void Finish(string state) { if(Receipt is not null)Save(_state with {Receipt=Receipt with{State=state}}); }
  internal void InvalidateConnection() {
    if(!RecoveryRequired&&Receipt?.State=="received")Finish("connection-changed");
  }
  public void Receive(UpdateRequest request,ServerConnection connection,string credential,bool enabled,string envelope) {
    if(RecoveryRequired)return;
    // Malformed requests throw instead of being journaled, and ExpiresAt may lie at most 16
    // minutes ahead of now.
    if(request.Revision is < 1 or > 9007199254740991 || !Guid.TryParseExact(request.Id,"D",out var requestId) ||
       requestId==Guid.Empty || !Version.TryParse(request.TargetVersion,out var target) ||
       target.Build<0 || target.Revision!=-1 ||
       request.CredentialId?.Length!=64 || request.EnvelopeHash?.Length!=64 ||
       request.ExpiresAt>_clock.GetUtcNow().AddMinutes(16))
      throw new InvalidDataException("Invalid update request.");
    if(!_fence.Accepts(request.RecoveryGeneration))return;
    var identity=ConnectionIdentity(connection);
    // Replays on the same connection are dropped: with 5 stored, revision 5 or 4 returns while 6
    // replaces it. A new connection identity accepts any valid revision.
    if(_state.Connection==identity&&request.Revision<=(Receipt?.Revision??0))return;
    // The first failing check wins, in this order: expiry, credential, enablement, envelope hash.
    // Saving also resets Attempted to false.
    var state=request.ExpiresAt<=_clock.GetUtcNow()?"expired":
      credential!=request.CredentialId?"auth-changed":
      !enabled?"disabled":
      envelope is null||Hash(envelope)!=request.EnvelopeHash?"package-changed":"received";
    Save(new(identity,request,new(request.Revision,request.Id,state),false));
  }
  public static string Hash(string envelope) =>
      Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(envelope))).ToLowerInvariant();
  public UpdateRequest? Start(ServerConnection connection,string credential,bool enabled,string envelope) {
    if(RecoveryRequired)return null;
    // The synthetic report carries no request Id and there is no running version, so only the
    // connection, credential, enablement and expiry checks can apply.
    Refresh(connection,credential,enabled,new("disabled",null,null,null,null,null,null,null),null);
    var request=_state.Request;
    if(Receipt?.State!="received"||_state.Attempted||request is null||!_fence.Accepts(request.RecoveryGeneration))return null;
    if(Hash(envelope)!=request.EnvelopeHash){Finish("package-changed");return null;}
    // Attempted is journaled before the request is returned, so a later Start on this record
    // returns null.
    Save(_state with {Attempted=true});return request;
  }
  public void Refresh(ServerConnection connection,string credential,bool enabled,UpdateReport report,string? runningVersion) {
    if(RecoveryRequired)return;
    if(Receipt?.State!="received"||_state.Request is null)return;var request=_state.Request;
    if(_state.Connection!=ConnectionIdentity(connection)){Finish("connection-changed");return;}
    if(credential!=request.CredentialId){Finish("auth-changed");return;}
    // A report ends the receipt only when it names this request.
    if(report.RequestId==request.Id&&report.State is "completed" or "failed" or "rolled-back" or "recovery-required") {
      Finish(report.State);return;
    }
    // Version.Parse throws on a malformed running version.
    if(runningVersion is not null&&Version.Parse(runningVersion)>=Version.Parse(request.TargetVersion))
      {Finish("up-to-date");return;}
    if(!enabled){Finish("disabled");return;}
    // Expiry is skipped while the report names this request, so an update in progress is not
    // marked expired.
    if(request.ExpiresAt<=_clock.GetUtcNow()&&report.RequestId!=request.Id)Finish("expired");
  }
  public bool Authorizes(UpdateRequest request,ServerConnection connection,string credential,bool enabled)=>
      !RecoveryRequired&&_fence.Accepts(request.RecoveryGeneration)&&enabled&&_state.Request==request&&_state.Connection==ConnectionIdentity(connection)&&credential==request.CredentialId&&
      Receipt?.State=="received"&&request.ExpiresAt>_clock.GetUtcNow();
}
/// Elapsed-time cadence measured on the monotonic clock.
internal sealed class MonotonicCadence {
  TimeProvider _clock;TimeSpan _period;long? _last;
  public MonotonicCadence(TimeProvider clock,TimeSpan period){_clock=clock;_period=period;}
  /// <summary>
  /// Due until the first Mark. Elapsed time comes from GetTimestamp, so wall-clock changes do not
  /// shift the cadence.
  /// </summary>
  public bool IsDue=>_last is null||_clock.GetElapsedTime(_last.Value) >= _period;
  public void Mark()=>_last=_clock.GetTimestamp();
}
