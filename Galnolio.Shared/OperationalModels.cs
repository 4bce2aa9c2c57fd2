/*
 * Immutable records with value equality describing PC events, update status, update requests and
 * receipts, and password changes.
 */
namespace Galnolio.Shared;

public sealed record PcEvent(string Id, DateTimeOffset At, string Category, string Name, string Level);

/// <summary>
/// With no arguments, a report has State "disabled" and every other field null.
/// </summary>
public sealed record UpdateReport(
    string State = "disabled",
    string? TargetVersion = null,
    DateTimeOffset? CheckedAt = null,
    DateTimeOffset? CompletedAt = null,
    string? Error = null,
    string? SuccessfulVersion = null,
    string? RequestId = null,
    string? WaitReason = null);

/// <summary>
/// RecoveryGeneration is optional and defaults to null, so callers can omit it.
/// </summary>
public sealed record UpdateRequest(long Revision, string Id, string CredentialId, string TargetVersion, string EnvelopeHash, DateTimeOffset ExpiresAt, string? RecoveryGeneration = null);
public sealed record UpdateReceipt(long Revision, string Id, string State);
public sealed record PasswordChange(long Revision, string Id, string CredentialId, string KeyId, string Ciphertext, DateTimeOffset ExpiresAt);
