/*
 * Keeps the parent credential in auth.json through LastApprovedFile and rejects loaded content
 * that fails Valid. Each commit derives two PBKDF2-SHA256 hashes under fresh salts: Hash for local
 * checks and WebProof, which is handed to the web through WebCredential. The replaced web salt and
 * proof go into Rotations, capped at eight, so the server can be shown authorizations from an
 * older credential it may still hold; AcknowledgeCredential trims them as the server accepts.
 * Verify and VerifyRecoveryCode pass through Attempt, which counts failures and sets LockedUntil,
 * and RebaseClock shifts that lock after a calendar correction.
 */
using System.Security.Cryptography;
using System.Text;
using Galnolio.Shared;
using KidTimeGuard.Win.Storage;

namespace Bralazo.Runtime;

/// The web credential a password change replaced, kept until the server accepts its successor.
public sealed record AuthRotation(string WebSalt, string WebProof);

/// <summary>
/// Valid requires Version 1, and requires Hash and WebProof to be 64 hex characters, the 32-byte
/// PBKDF2 output. Iterations is stored per state so verification always uses the count that hashed
/// it.
/// </summary>
public sealed record AuthState(
    int Version,
    int Iterations,
    string Salt,
    string Hash,
    string WebSalt,
    string WebProof,
    bool AllowEmptyPassword,
    bool RecoveryEnabled,
    string? RecoverySalt = null,
    string? RecoveryHash = null,
    int FailedAttempts = 0,
    DateTimeOffset? LockedUntil = null,
    AuthRotation[]? Rotations = null,
    string? AppliedCalendarCorrectionId = null);

/// <summary>
/// The parent password in auth.json. The password, its web proof and the recovery code are kept
/// only as salted PBKDF2-SHA256 hashes; failed attempts lock authentication for a while.
/// </summary>
public sealed class AuthStore
{
    /// <summary>
    /// MaximumRotations bounds both the list Commit builds and the length Valid accepts.
    /// </summary>
    private const int Iterations = 100_000, MaximumRotations = 8;
    private readonly string _file;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Called after each successful password commit, once the new state is on disk.
    /// </summary>
    private readonly Action? _credentialCommitted;

    public AuthStore(string root, TimeProvider? clock = null, Action? credentialCommitted = null)
    {
        _file = Path.Combine(root, "auth.json");
        _clock = clock ?? TimeProvider.System;
        _credentialCommitted = credentialCommitted;
        // Reads at most 64 KiB. A null State means no password is registered, so Verify fails and
        // WebCredential returns null.
        State = LastApprovedFile.Read<AuthState>(_file, 64 * 1024, Valid, out var recovered);
        Recovered = recovered;
    }

    public AuthState? State { get; private set; }
    public bool Recovered { get; }
    /// <summary>
    /// With no state or no LockedUntil, the lifted comparison is false, so the store is not locked.
    /// </summary>
    public bool IsLocked => State?.LockedUntil > _clock.GetUtcNow();
    public int PendingRotations => State?.Rotations?.Length ?? 0;

    /// Registers or replaces the password and its policy; returns the new recovery code, if enabled.
    public string? SetPassword(string password, bool allowEmpty, bool recovery)
    {
        // && binds tighter than ||, so this rejects a null password, or an empty one when empty
        // passwords aren't allowed.
        if (password is null || password.Length == 0 && !allowEmpty)
            throw new ArgumentException("빈 비밀번호를 사용하려면 ‘빈 비밀번호 허용’을 선택해 주세요.");
        string? code = null, recoverySalt = null, recoveryHash = null;
        if (recovery)
        {
            // Four dash-joined groups of five characters drawn from an alphabet without I, O, 0
            // and 1. Only the hash of the dash-free upper-case form is kept.
            code = string.Join('-', Enumerable.Range(0, 4).Select(_ =>
                RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 5)));
            recoverySalt = NewSalt();
            recoveryHash = Derive(NormalizeCode(code), recoverySalt, Iterations);
        }
        Commit(password, allowEmpty, recovery, recoverySalt, recoveryHash);
        return code;
    }

    /// A password change received from the web keeps the stored policy and recovery code.
    internal void ReplacePassword(string password)
    {
        // Keeps the stored policy and recovery hash, but Commit still issues new salts and a new
        // web proof and records a rotation.
        var state = State ?? throw new InvalidOperationException("부모 비밀번호가 등록되어 있지 않습니다.");
        if (password.Length == 0 && !state.AllowEmptyPassword)
            throw new ArgumentException("빈 비밀번호는 허용되어 있지 않습니다.");
        Commit(password, state.AllowEmptyPassword, state.RecoveryEnabled, state.RecoverySalt, state.RecoveryHash);
    }

    /// Windows Hello sign-in is not offered, so the password is always checked.
    public bool Verify(string? password, bool useWindowsHello, int failedAttempts, int lockoutMinutes)
        => State is { } state && !IsLocked &&
           Attempt(state, Matches(password ?? "", state.Salt, state.Hash, state.Iterations), failedAttempts, lockoutMinutes);

    /// <summary>
    /// Recovery needs both a salt and a hash. Normalization makes dashes, spaces and letter case
    /// irrelevant, so "abcde fghjk..." matches "ABCDE-FGHJK-...".
    /// </summary>
    public bool VerifyRecoveryCode(string? code, int failedAttempts, int lockoutMinutes)
        => State is { RecoveryEnabled: true, RecoverySalt: { } salt, RecoveryHash: { } hash } state && !IsLocked &&
           Attempt(state, Matches(NormalizeCode(code ?? ""), salt, hash, state.Iterations), failedAttempts, lockoutMinutes);

    /// The salted proof the web checks the parent password against, and its id for this device.
    public WebParentCredential? WebCredential(string deviceId)
        => State is { } state
            ? new(state.WebSalt, state.Iterations, state.WebProof, CredentialId(deviceId, state.WebSalt, state.WebProof),
                state.AllowEmptyPassword)
            : null;

    /// The oldest credential the server may still hold authorizes the current one.
    public WebCredentialAuthorization? RotationAuthorization(string deviceId)
        => State?.Rotations is [var first, ..] ? Authorization(deviceId, first) : null;

    /// <summary>
    /// Returns one authorization per pending rotation, oldest first, or null when none are pending.
    /// </summary>
    public WebCredentialAuthorization[]? RotationAuthorizations(string deviceId)
        => State?.Rotations is { Length: > 0 } rotations
            ? rotations.Select(rotation => Authorization(deviceId, rotation)).ToArray() : null;

    /// The server accepted a credential: rotations older than it are no longer needed.
    public void AcknowledgeCredential(string deviceId, string? acceptedId)
    {
        if (acceptedId is null || State is not { Rotations: { Length: > 0 } rotations } state) return;
        // When the server accepted the current credential, every older one is dropped at once.
        if (WebCredential(deviceId)!.CredentialId == acceptedId) { Save(state with { Rotations = null }); return; }
        var index = Array.FindIndex(rotations, rotation =>
            CredentialId(deviceId, rotation.WebSalt, rotation.WebProof) == acceptedId);
        // Example: rotations [A, B, C] with B accepted become [B, C]. A match at index 0, or no
        // match at all, leaves the list unchanged.
        if (index > 0) Save(state with { Rotations = rotations[index..] });
    }

    /// Moves the lockout with a corrected calendar, once per correction.
    public void RebaseClock(DateTimeOffset before, DateTimeOffset after, string correctionId)
    {
        // Repeating the same correction id does nothing, so the shift is applied once.
        if (State is not { } state || state.AppliedCalendarCorrectionId == correctionId) return;
        // Example: a correction moving the calendar forward one hour moves a lock ending at 10:00
        // to 11:00. A null lock stays null.
        Save(state with { LockedUntil = state.LockedUntil?.Add(after - before), AppliedCalendarCorrectionId = correctionId });
    }

    private void Commit(string password, bool allowEmpty, bool recovery, string? recoverySalt, string? recoveryHash)
    {
        var previous = State;
        // Fresh salts mean the same password still yields a new Hash, WebProof and web credential
        // id.
        string salt = NewSalt(), webSalt = NewSalt();
        // The first registration has no rotations. Later commits append the outgoing web pair and
        // keep only the last eight, so a ninth entry pushes out the oldest.
        AuthRotation[]? rotations = previous is null ? null
            : [.. (previous.Rotations ?? []).Append(new(previous.WebSalt, previous.WebProof)).TakeLast(MaximumRotations)];
        // A commit clears failures and any lock. The applied correction id carries over so an old
        // correction isn't applied twice.
        Save(new(1, Iterations, salt, Derive(password, salt, Iterations), webSalt, Derive(password, webSalt, Iterations),
            allowEmpty, recovery, recoverySalt, recoveryHash, 0, null, rotations, previous?.AppliedCalendarCorrectionId));
        _credentialCommitted?.Invoke();
    }

    /// <summary>
    /// A success resets the counters, writing only if they were set. A failure increments the
    /// count. Example with failedAttempts 5: a stored count of 4 plus one reaches 5, so the store
    /// locks for lockoutMinutes and the count restarts at 0.
    /// </summary>
    private bool Attempt(AuthState state, bool matched, int failedAttempts, int lockoutMinutes)
    {
        if (matched)
        {
            if (state.FailedAttempts != 0 || state.LockedUntil is not null)
                Save(state with { FailedAttempts = 0, LockedUntil = null });
            return true;
        }
        var failures = state.FailedAttempts + 1;
        Save(failures >= failedAttempts
            ? state with { FailedAttempts = 0, LockedUntil = _clock.GetUtcNow().AddMinutes(lockoutMinutes) }
            : state with { FailedAttempts = failures });
        return false;
    }

    /// <summary>
    /// The file is written before memory changes, so a failed write leaves State as it was.
    /// </summary>
    private void Save(AuthState state)
    {
        LastApprovedFile.Write(_file, state);
        State = state;
    }

    private static WebCredentialAuthorization Authorization(string deviceId, AuthRotation rotation)
        => new(CredentialId(deviceId, rotation.WebSalt, rotation.WebProof), rotation.WebProof);

    /// <summary>
    /// Binds the id to the device, salt and proof, and returns 64 lowercase hex characters.
    /// </summary>
    private static string CredentialId(string deviceId, string salt, string proof)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId + "|" + salt + "|" + proof))).ToLowerInvariant();

    private static string NewSalt() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    private static string NormalizeCode(string code) => code.Replace("-", "").Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Salts are base64, as NewSalt makes them. The 32-byte output becomes 64 lowercase hex
    /// characters, the length Valid checks.
    /// </summary>
    private static string Derive(string secret, string salt, int iterations)
        => Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), Convert.FromBase64String(salt),
            iterations, HashAlgorithmName.SHA256, 32)).ToLowerInvariant();

    /// <summary>
    /// The comparison takes the same time wherever the hex strings differ, and the stored hash is
    /// compared in its stored case.
    /// </summary>
    private static bool Matches(string secret, string salt, string hash, int iterations)
        => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Derive(secret, salt, iterations)),
            Encoding.ASCII.GetBytes(hash));

    /// <summary>
    /// A recovery hash requires a salt, the failure count can't be negative, and the iteration
    /// count must fall between 10,000 and 10,000,000.
    /// </summary>
    private static bool Valid(AuthState state)
        => state.Version == 1 && state.Iterations is >= 10_000 and <= 10_000_000 &&
           state.Salt is { Length: > 0 } && state.Hash is { Length: 64 } &&
           state.WebSalt is { Length: > 0 } && state.WebProof is { Length: 64 } &&
           (state.RecoveryHash is null || state.RecoverySalt is not null) &&
           state.FailedAttempts >= 0 && (state.Rotations?.Length ?? 0) <= MaximumRotations;
}
