using System.Security.Cryptography;
using System.Text;
using Galnolio.Shared;
using KidTimeGuard.Win.Storage;
namespace Bralazo.Runtime;

public sealed record ParentChangeState(string? PrivateKey = null, string? Connection = null, PasswordReceipt? Receipt = null);

/// <summary>
/// Receives parent password changes made on the web. The web encrypts the new password to this
/// PC's key (RSA-OAEP-SHA256 to PublicKey, a base64 SubjectPublicKeyInfo; KeyId is its SHA-256) and
/// the change applies only under the parent credential the PC currently holds.
/// </summary>
public sealed class ParentChangeInbox {
  readonly string _file; readonly TimeProvider _clock;
  ParentChangeState _state=new();
  internal bool RecoveryRequired {get;private set;}
  internal IEnumerable<string> RecoveryFiles=>ControlRecoveryRead.ApprovedFiles(_file);
  public ParentChangeInbox(string root,TimeProvider clock):this(root,clock,false){}
  internal static ParentChangeInbox OpenForRuntime(string root,TimeProvider clock)=>new(root,clock,true);
  ParentChangeInbox(string root,TimeProvider clock,bool isolate){
    _file=Path.Combine(root,"parent-change.json"); _clock=clock;
    try{_state=LastApprovedFile.Read<ParentChangeState>(_file,16384,Valid,out _)??new();}
    catch(Exception ex)when(isolate&&ControlRecoveryRead.StorageError(ex)){RecoveryRequired=true;_state=new();}
  }
  /// <summary>
  /// A receipt requires a connection, a non-empty Guid format id, and a revision from 1 to 2^53−1.
  /// </summary>
  static bool Valid(ParentChangeState state)=>(state.Connection is null||state.Connection.Length==64)&&
    (state.Receipt is null||state.Connection is not null&&Guid.TryParseExact(state.Receipt.Id,"D",out _)&&
     state.Receipt.Revision is >= 1 and <= 9007199254740991);
  public PasswordReceipt? Receipt=>_state.Receipt;
  /// The key is made when the web first needs it, so opening the inbox never waits on key generation.
  public string PublicKey=>Convert.ToBase64String(PublicBytes());
  public string KeyId=>Convert.ToHexString(SHA256.HashData(PublicBytes())).ToLowerInvariant();
  byte[] PublicBytes(){using var key=Key();return key.ExportSubjectPublicKeyInfo();}
  RSA Key(){
    // The new private key is saved before use, so PublicKey and KeyId stay the same across
    // restarts. Callers dispose the returned key.
    if(_state.PrivateKey is null){var created=RSA.Create(2048);Save(_state with{PrivateKey=Convert.ToBase64String(created.ExportPkcs8PrivateKey())});return created;}
    var key=RSA.Create();key.ImportPkcs8PrivateKey(Convert.FromBase64String(_state.PrivateKey),out _);return key;
  }
  void Save(ParentChangeState state){LastApprovedFile.Write(_file,state);_state=state;}
  /// Repair replaces the key, so an encrypted change sent before the repair can never apply again.
  internal void RepairForRecovery(DateTimeOffset now,bool calendarReady,string bootId){
    if(!RecoveryRequired)return;
    LastApprovedFile.PreserveRecoveryOriginals(RecoveryFiles.ToArray());
    // The empty state has no private key, so the next PublicKey generates one.
    Save(new());RecoveryRequired=false;}
  public bool Receive(PasswordChange change,AuthStore auth,ServerConnection connection){
    if(RecoveryRequired)return false;
    if(change.Revision is < 1 or > 9007199254740991||!Guid.TryParseExact(change.Id,"D",out var id)||id==Guid.Empty||
       change.CredentialId?.Length!=64||change.KeyId?.Length!=64||change.Ciphertext is null)
      throw new InvalidDataException("Invalid parent password change.");
    var identity=WebSchedule.ConnectionKey(connection);
    // Duplicate rule as in the manual inbox, but keyed by the unhashed connection key.
    if(_state.Connection==identity&&change.Revision<=(Receipt?.Revision??0))return false;
    string? password=null;
    // Decrypt runs only when expiry, credential and key checks all pass.
    var state=change.ExpiresAt<=_clock.GetUtcNow()?"expired":
      change.CredentialId!=auth.WebCredential(connection.DeviceId)?.CredentialId?"auth-changed":
      _state.PrivateKey is null||change.KeyId!=KeyId?"key-changed":
      (password=Decrypt(change.Ciphertext)) is null?"rejected":"applied";
    if(password is not null){
      // A password ReplacePassword refuses is recorded as "rejected"; the receipt is still saved.
      try{auth.ReplacePassword(password);}
      catch(ArgumentException){state="rejected";}
    }
    // The credential id is read after the change, so the receipt holds the one in effect now.
    Save(_state with{Connection=identity,Receipt=new(change.Revision,change.Id,state,
      auth.WebCredential(connection.DeviceId)?.CredentialId)});
    return state=="applied";
  }
  string? Decrypt(string ciphertext){
    // Bad base64 or a ciphertext for another key yields null, which is recorded as "rejected".
    try{using var key=Key();return Encoding.UTF8.GetString(key.Decrypt(Convert.FromBase64String(ciphertext),RSAEncryptionPadding.OaepSHA256));}
    catch(Exception ex)when(ex is CryptographicException or FormatException){return null;}
  }
}
