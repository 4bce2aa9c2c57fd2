/*
 * Immutable records for a report and the response to it, carried as JSON through System.Text.Json,
 * with a snapshot that pairs a report with a ServerConnection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
#pragma warning disable CA1812
namespace Galnolio.Shared;

public sealed record PasswordReceipt(long Revision, string Id, string State, string? CredentialId = null);

/// <summary>
/// The four trailing members marked WhenWritingNull are left out of the JSON when null. Other
/// nullable members, such as ParentKey or Usage, are still written as explicit nulls under default
/// options.
/// </summary>
public sealed record ManagementReport(
    bool Service, string SyncMode, bool AutoUpdate, bool UploadLogs,
    string? ParentKey, string? ParentKeyId, PasswordReceipt PasswordReceipt, UpdateReport Update, int PendingLogs, PcEvent[] Events,
    UpdateReceipt? UpdateReceipt = null,
    UsageSnapshot? Usage = null, ProtectionSnapshot? Protection = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PublicControlReport? TimeInfo = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? RemoteShutdownRecoveryGeneration = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ExtraRecoveryGeneration = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? UpdateRecoveryGeneration = null);
public sealed record ManagementSnapshot(ServerConnection Connection, ManagementReport Report);
/// <summary>
/// UpdateRequest and ServerUtc default to null, so positional construction can omit them.
/// </summary>
public sealed record ManagementResponse(string DeviceId, string ServerVersion, string[] AcceptedEvents, PasswordChange PasswordChange, string UpdateEnvelope,
    UpdateRequest? UpdateRequest = null,
    DateTimeOffset? ServerUtc = null);
