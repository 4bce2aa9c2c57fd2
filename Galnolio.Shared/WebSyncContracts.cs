/*
 * Sync records: a status summary, a report of local, applied and result schedule state, a server
 * response with a device id, version and policy, and a snapshot pairing a connection with a
 * report.
 */
using KidTimeGuard.Win.Models;
using System.Text.Json.Serialization;

namespace Galnolio.Shared;

public sealed record WebSyncStatus(
    bool Enabled,
    string State,
    DateTimeOffset? LastSuccess,
    long AppliedVersion,
    long LocalRevision);

/// <summary>
/// Unlike ParentCredential, both authorization properties carry their own rule to be left out of
/// JSON when null.
/// </summary>
public sealed record ScheduleSyncReport(
    bool Enabled,
    long LocalRevision,
    string LocalHash,
    WebSchedule Profile,
    long AppliedVersion,
    string AppliedHash,
    long ResultVersion,
    string Result,
    string TimeZone,
    bool ShutdownEnabled,
    bool BootBypassed,
    WebParentCredential? ParentCredential = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    WebCredentialAuthorization? ParentCredentialAuthorization = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    WebCredentialAuthorization[]? ParentCredentialAuthorizations = null);

public sealed record ScheduleSyncResponse(
    string DeviceId,
    string ServerVersion,
    RemoteSchedule Policy,
    string? CredentialAcceptedId = null,
    DateTimeOffset? ServerUtc = null);

public sealed record ScheduleSyncSnapshot(
    ServerConnection Connection,
    ScheduleSyncReport Report);
