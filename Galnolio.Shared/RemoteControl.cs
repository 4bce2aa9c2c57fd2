/*
 * Data records for remote shutdown exchanges: a sync response may carry a command, a report wraps
 * a receipt with boot, grace and credential details, and a snapshot pairs a report with its server
 * connection.
 */
using System;
using System.Text.Json.Serialization;

namespace Galnolio.Shared;

public sealed record RemoteShutdownCommand(
    long Revision,
    string Id,
    string Action,
    string BootId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string ParentCredentialId,
    DateTimeOffset? ScheduledAt = null,
    string? RecoveryGeneration = null);

public sealed record RemoteShutdownReceipt(
    long Revision,
    string Id,
    string State,
    DateTimeOffset? DeadlineUtc,
    int? ErrorCode = null);

/// <summary>
/// A null ExtraReceipt is left out of the serialized JSON, so reports without one carry no such
/// property.
/// </summary>
public sealed record CommandReport(
    bool Service,
    string BootId,
    int GraceSeconds,
    string CredentialId,
    RemoteShutdownReceipt Receipt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    RemoteExtraReceipt? ExtraReceipt = null);

public sealed record CommandSyncSnapshot(ServerConnection Connection, CommandReport Report);

public sealed record CommandSyncResponse(
    string DeviceId,
    string ServerVersion,
    RemoteShutdownCommand? Command,
    long UpdateRevision = 0,
    RemoteExtraCommand? ExtraCommand = null);
